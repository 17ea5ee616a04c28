/*
 * Replaces the player window's Windows window procedure so files dropped onto the window are
 * forwarded as the DropFiles message and closing is deferred. Start finds the window by a title
 * equal to the executable name, installs wndProc with SetWindowLong or SetWindowLongPtr depending
 * on pointer size, and enables drag-and-drop. wndProc swallows WM_CLOSE by setting closeRequest.
 * When not in full screen, Update puts the old procedure back and sends WM_CLOSE again, so the
 * original handler receives it.
 */
using System;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Text;

public class WindowProc : MonoBehaviour
{
	[DllImport("user32.dll")]
	static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);
	
	[DllImport("user32.dll", SetLastError = true)]
	static extern IntPtr FindWindow(
		string lpClassName,
		string lpWindowName);
	[DllImport("user32.dll", EntryPoint = "SetWindowLongA")]
	static extern IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
	[DllImport("user32.dll", EntryPoint = "SetWindowLongA")]
	static extern int SetWindowLong(IntPtr hWnd, int nIndex, WndProcDelegate dwNewLong);
	
	[DllImport("user32.dll")]
	static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
	[DllImport("user32.dll")]
	static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, WndProcDelegate dwNewLong);
	
	[DllImport("user32.dll", EntryPoint = "CallWindowProcA")]
	static extern IntPtr CallWindowProc(
		IntPtr lpPrevWndFunc,
		IntPtr hWnd,
		uint Msg,
		IntPtr wParam,
		IntPtr lParam);
	
	[DllImport("user32.dll")]
	private static extern int GetWindowText(
		IntPtr		hWnd,
		StringBuilder 	lpWindowText,
		int			nMaxCount);
	
	[DllImport("user32", SetLastError = true)]
	public static extern int SendMessage(
		IntPtr		hWnd,
		int			Msg,
		int			wParam,
		IntPtr		lParam);
	
	private const uint WM_CLOSE = 0x0010;
	private const uint WM_DROPFILES = 0x233;
	private const uint WM_DESTROY = 0x0002;
	
	private IntPtr hMainWindow;
	/// <summary>
	/// Previous window procedure, needed both to forward unhandled messages and to restore it
	/// before closing.
	/// </summary>
	private IntPtr oldWndProcPtr;
	private IntPtr newWndProcPtr;
	
	private int HIWORD(int value)
	{
		return (value >> 16);
	}
	
	private int LOWORD(int value)
	{
		return (value & 0xffff);
	}
	
	/// <summary>
	/// Held in a field so the delegate stays alive while native code holds its function pointer.
	/// </summary>
	private WndProcDelegate newWndProc;
	
	/// <summary>
	/// Returns zero for WM_CLOSE and WM_DESTROY without calling the old procedure; drop messages
	/// are handled here and then also passed on.
	/// </summary>
	private IntPtr wndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
	{
		if (msg == WM_DROPFILES)
		{
			DropFilesProc(wParam);
		}
		else if (msg == WM_CLOSE)
		{
			closeRequest = true;
			return IntPtr.Zero;
		}
		else if (msg == WM_DESTROY)
		{
			Debug.Log("call");
			return IntPtr.Zero;
		}
		return CallWindowProc(oldWndProcPtr, hWnd, msg, wParam, lParam);
	}
	
	[DllImport("shell32.dll")]
	private static extern void DragAcceptFiles(
		IntPtr hWnd,
		int fAccept);
	[DllImport("shell32.dll")]
	private static extern void DragFinish(
		IntPtr HDROP);
	[DllImport("shell32.dll", CharSet = CharSet.Auto)]
	private static extern int DragQueryFile(
		IntPtr hDrop,
		int iFile,
		StringBuilder lpszFile,
		int cch);
	private void DropFilesProc(IntPtr hDropFile)
	{
		try
		{
			// Index -1 makes DragQueryFile return the file count; each name is then read into a
			// 512-character buffer and cut at the first null character.
			int cFilePass = DragQueryFile(hDropFile, -1, null, 0);
			string[] arrText = new string[cFilePass];
			for (int i = 0; i <= cFilePass-1; i++)
			{
				StringBuilder PressPass = new StringBuilder(512);
				DragQueryFile(hDropFile, i, PressPass, 512);
				arrText[i] = PressPass.ToString();
				
				int terminatorPos = arrText[i].IndexOf('\0');
				if (terminatorPos >= 0)
				{
					arrText[i] = arrText[i].Substring(0, terminatorPos);
				}
			}
			
			// This resolves to Unity's string overload, not the Win32 import, and delivers the
			// paths to DropFiles on components of this GameObject.
			SendMessage("DropFiles", arrText);
			
			DragFinish(hDropFile);
		}
		catch
		{
		}
	}
	
	void Start ()
	{
		// [16.3.0 win64build対応の為]
		string title;

		// The title searched for is the executable's file name without extension; if no window
		// matches, hMainWindow is zero and drag-and-drop is not enabled.
		title = System.IO.Path.GetFileNameWithoutExtension(System.Environment.GetCommandLineArgs()[0]);
		
		Debug.Log(title);
		
		hMainWindow = FindWindow(null, title);
		
		// Index -4 selects the window procedure; the 32-bit call passes the function pointer, the
		// 64-bit call the delegate, and both return the previous procedure.
		newWndProc = new WndProcDelegate(wndProc);
		newWndProcPtr = Marshal.GetFunctionPointerForDelegate(newWndProc);
		
		// SetWindowLong関数は32bit用のため、
		// 64bitではSetWindowLongPtrを使う.
		if (IntPtr.Size == 4) {
	     //Win32のとき
			oldWndProcPtr = SetWindowLong(hMainWindow, -4, newWndProcPtr);
			} else if (IntPtr.Size == 8) {
	     //x64のとき
		    oldWndProcPtr = SetWindowLongPtr(hMainWindow, -4, newWndProc);
		    }

		if (hMainWindow.ToInt32() != 0)
		{
			DragAcceptFiles(hMainWindow, 1);
		}
	}
	
	/// <summary>
	/// Set by wndProc when WM_CLOSE arrives; Update acts on it.
	/// </summary>
	private bool closeRequest;
	
	/// <summary>
	/// In full screen, Escape only leaves full screen; a pending close is carried out only in
	/// windowed mode.
	/// </summary>
	void Update ()
	{
		if (Screen.fullScreen)
		{
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				Screen.fullScreen = false;
			}
		}
		else
		{
			if (closeRequest)
			{
				// return collector
				if (hMainWindow != IntPtr.Zero)
				{
					if (IntPtr.Size == 4) {
				     //Win32のとき
						SetWindowLong(hMainWindow, -4, oldWndProcPtr);
					} else if (IntPtr.Size == 8) {
				     //x64のとき
						SetWindowLongPtr(hMainWindow, -4, oldWndProcPtr);
					}
				}
				
				SendMessage(hMainWindow, (int)WM_CLOSE, 0, (IntPtr)0);
			}
		}
	}
	
	public void OnApplicationQuit()
	{
	}
}
