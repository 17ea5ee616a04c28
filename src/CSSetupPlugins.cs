/*
 * Sets up the application at startup. Awake moves the working directory to the folder of the
 * program path, and Start registers a full-screen view on the main camera and starts a coroutine
 * that fills CSApplication.PluginList. Plugins come first from DLLs in the Plugins folder, then
 * from this assembly, and afterwards CreateMenuNode is sent to this GameObject. Dropped files are
 * offered to import plugins in that list order.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using CSInterface;

public class CSSetupPlugins : MonoBehaviour
{
    string debugLog = string.Empty;

    void DisposePlugins()
    {
        CSApplication.PluginList.Clear();
    }

    void Awake()
    {
        string path = System.Environment.GetCommandLineArgs()[0];

        Debug.Log("from " + System.Environment.CurrentDirectory);
        // The relative "Plugins" folder used in ImportPlugins is resolved against this directory.
        System.Environment.CurrentDirectory = Path.GetDirectoryName(path);
        Debug.Log("to " + System.Environment.CurrentDirectory);
    }

    void Start()
    {

        CSView vm = new CSView();
        vm.IsFullScreen = true;
        vm.ViewCamera = Camera.main;
        CSApplication.ViewList.Add(vm);
        StartCoroutine(ImportPlugins());
    }

    void Update()
    {
    }


    /// <summary>
    /// Expects a string[] of paths; any other object is ignored.
    /// </summary>
    void DropFiles(object o)
    {
        var fileList = o as string[];
        if (fileList != null)
        {
            foreach (var fl in fileList)
            {
                debugLog += fl + System.Environment.NewLine;
            }
            var plugs = CSApplication.PluginList;
            foreach (var filename in fileList)
            {
                var count = plugs.Count;
                // Extensions are compared after lowercasing, so "Model.FBX" gives ".fbx".
                var ext = Path.GetExtension(filename).ToLower();
                for (int i = 0; i < count; i++)
                {
                    var p = plugs[i];
                    if (p.PluginType == CSPluginType.Import)
                    {
                        bool imported = false;
                        foreach (var e in p.Extensions)
                        {
                            if (e != null && ext == e.Extension)
                            {
                                var importPlugin = p.Instance as CSPlugin.CSImportPlugin;
                                // The first plugin whose Import returns true ends the search for
                                // that file; a false result lets later extension entries and later
                                // plugins try.
                                if (importPlugin.Import(filename))
                                {
                                    imported = true;
                                    break;
                                }
                            }
                        }
                        if (imported)
                        {
                            break;
                        }
                    }
                }
            }
        }
    }

    IEnumerator ImportPlugins()
    {
        DisposePlugins();

        var listPluginInfo = CSApplication.PluginList;

        string dirPlugins = "Plugins";
        if (Directory.Exists(dirPlugins))
        {
            // Yielding once here and again after each file spreads the loading over several
            // frames.
            var dllPaths = Directory.GetFiles(dirPlugins);
            yield return 0;
            foreach (var dllPath in dllPaths)
            {
                // Only the exact lowercase ".dll" suffix is loaded.
                if (Path.GetExtension(dllPath) == ".dll")
                {
                    // Any exception abandons the rest of that DLL; entries it already added stay
                    // in the list.
                    try
                    {
                        Assembly asm = System.Reflection.Assembly.LoadFrom(dllPath);
                        foreach (Type t in asm.GetTypes())
                        {
                            if (t.IsClass && t.IsPublic && !t.IsAbstract)
                            {
                                if (t.GetInterface("CSPluginBase") != null)
                                {
                                    var pi = new CSPlugin.CSPluginInfo(t);
                                    listPluginInfo.Add(pi);
                                }
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
                yield return 0;
            }
        }
        // Native Plugins
        try
        {
            // Built-in plugins are added after the external ones, so the DLL plugins get the first
            // chance at dropped files.
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (Type t in asm.GetTypes())
            {
                if (t.IsClass && t.IsPublic && !t.IsAbstract)
                {
                    if (t.GetInterface("CSPluginBase") != null)
                    {
                        var pi = new CSPlugin.CSPluginInfo(t);
                        listPluginInfo.Add(pi);
                    }
                }
            }
        }
        catch (System.Exception)
        {
        }
        yield return 0;
        // SendMessage without options needs a receiver on this GameObject; otherwise Unity logs an
        // error.
        this.SendMessage("CreateMenuNode");
    }
}
