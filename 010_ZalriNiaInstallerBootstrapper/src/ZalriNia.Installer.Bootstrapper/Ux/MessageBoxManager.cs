using System;
using System.Runtime.InteropServices;

namespace ZalriNia.Installer.Bootstrapper.Ux
{
	/// <summary>
	/// Gives the Yes and No buttons of the message boxes shown on this thread the texts set here, between
	/// <see cref="Register"/> and <see cref="Unregister"/> (a window-procedure hook renames them when the box opens).
	/// </summary>
	public static class MessageBoxManager
	{
		private const int WH_CALLWNDPROCRET = 12;
		private const int WM_INITDIALOG = 0x0110;
		private const int IDYES = 6;
		private const int IDNO = 7;

		private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

		[StructLayout(LayoutKind.Sequential)]
		private struct CWPRETSTRUCT
		{
			public IntPtr lResult;
			public IntPtr lParam;
			public IntPtr wParam;
			public uint message;
			public IntPtr hwnd;
		}

		[DllImport("user32.dll")]
		private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hInstance, int threadId);

		[DllImport("user32.dll")]
		private static extern bool UnhookWindowsHookEx(IntPtr idHook);

		[DllImport("user32.dll")]
		private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SetDlgItemText(IntPtr hDlg, int nIDDlgItem, string lpString);

		[DllImport("kernel32.dll")]
		private static extern int GetCurrentThreadId();

		// kept in a field so that the delegate outlives the hook
		private static readonly HookProc Hook = OnCallWndProcRet;

		[ThreadStatic]
		private static IntPtr _hook;

		public static string Yes = "&Yes";
		public static string No = "&No";

		public static void Register()
		{
			if (_hook == IntPtr.Zero)
			{
				_hook = SetWindowsHookEx(WH_CALLWNDPROCRET, Hook, IntPtr.Zero, GetCurrentThreadId());
			}
		}

		public static void Unregister()
		{
			if (_hook != IntPtr.Zero)
			{
				UnhookWindowsHookEx(_hook);
				_hook = IntPtr.Zero;
			}
		}

		private static IntPtr OnCallWndProcRet(int nCode, IntPtr wParam, IntPtr lParam)
		{
			if (nCode >= 0)
			{
				var msg = (CWPRETSTRUCT)Marshal.PtrToStructure(lParam, typeof(CWPRETSTRUCT));
				if (msg.message == WM_INITDIALOG)
				{
					SetDlgItemText(msg.hwnd, IDYES, Yes);
					SetDlgItemText(msg.hwnd, IDNO, No);
				}
			}

			return CallNextHookEx(_hook, nCode, wParam, lParam);
		}
	}
}
