/*
 * Adds or removes a per-user Windows association for ".cscu" files under HKEY_CURRENT_USER
 * Software\Classes, and shows whichever of two buttons fits the current state. Start hides both
 * buttons, then modifyButton reads the registry to enable one of them. ApplyAssociate and
 * ReleaseAssociate each change the registry first and then call modifyButton, so the buttons
 * reflect the new state.
 */
using System;
using UnityEngine;
using Microsoft.Win32;

public class AssociateCSCU : MonoBehaviour
{
    public GameObject buttonApply;
    public GameObject buttonRelease;
    /// <summary>
    /// Name of the handler key. The extension key points to it, and check and release look only
    /// under the current value.
    /// </summary>
    public string productName = "CSViewerForAction";

    private void Start()
    {
        buttonApply.SetActive(false);
        buttonRelease.SetActive(false);
        modifyButton();
    }

    private void Update () {
    
    }

    private void modifyButton()
    {
        // The association counts as present only when both the extension key and the handler key
        // exist.
        if (checkAssociate(".cscu")) {
            buttonApply.SetActive(false);
            buttonRelease.SetActive(true);
        }else{
            buttonApply.SetActive(true);
            buttonRelease.SetActive(false);
        }
    }

    public void ApplyAssociate()
    {
        applyExtension(".cscu");
        modifyButton();
    }

    public void ReleaseAssociate()
    {
        releaseExtension(".cscu");
        modifyButton();
    }

    void applyExtension(string extension)
    {
        string app = Application.dataPath;
        // MacOSX release path
        if (Application.platform == RuntimePlatform.OSXPlayer) {
            app += "/../../";
            // Win64/Win32 release path
        } else if (Application.platform == RuntimePlatform.WindowsPlayer) {
            app += "/../";
            // Editor path
        } else {
            app += "/";
        }
        // GetFullPath resolves the ".." segments added above, and a fixed executable name is then
        // appended.
        app = System.IO.Path.GetFullPath (app) + "CSViewerForAction.exe";

        const string regRoot = @"Software\Classes\";
        // The quoted path keeps paths with spaces intact, and %1 passes the opened file to the
        // program as its first argument.
        string shell = "\"" + app + "\" %1";
        string asc = productName;
        string type = "CSCU File";
        string verb = "open";
        string verbBanner = productName + " Opens(&O)";
        string iconFile = app;
        int iconNo = 0;

        RegistryKey regKey = Registry.CurrentUser.CreateSubKey(regRoot + extension);
        // The extension key's default value names the handler key; this is the link between
        // extension and handler.
        regKey.SetValue(string.Empty, asc);
        regKey.Close();

        regKey = Registry.CurrentUser.CreateSubKey(regRoot + asc);
        regKey.SetValue(string.Empty, type);

        // Nests shell\open\command under the handler key; regKey is reassigned at each level.
        regKey = regKey.CreateSubKey(@"shell\" + verb);
        regKey.SetValue(string.Empty, verbBanner);
        regKey = regKey.CreateSubKey("command");
        regKey.SetValue(string.Empty, shell);
        regKey.Close();

        RegistryKey regIcon = Registry.CurrentUser.CreateSubKey(regRoot + asc + @"\DefaultIcon");
        // The "path,0" form selects the first icon resource in the executable.
        regIcon.SetValue(string.Empty, iconFile + "," + iconNo.ToString());
        regIcon.Close();
    }

    void releaseExtension(string extension)
    {
        try
        {
            string regRoot = @"Software\Classes\";
            string asc = productName;
            // DeleteSubKeyTree throws if a key is absent; the catch then skips the second deletion
            // and only prints the message.
            Registry.CurrentUser.DeleteSubKeyTree(regRoot + extension);
            Registry.CurrentUser.DeleteSubKeyTree(regRoot + asc);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    bool checkAssociate(string extension)
    {
        try
        {
            string regRoot = @"Software\Classes\";
            string asc = productName;
            // OpenSubKey returns null for a missing key.
            if (Registry.CurrentUser.OpenSubKey(regRoot + extension) == null) return false;
            if (Registry.CurrentUser.OpenSubKey(regRoot + asc) == null) return false;
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }
}
