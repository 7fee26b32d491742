using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace CyvaRia
{
	public static class Wrappers
	{
		private const int SW_RESTORE = 9;

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Restores and brings to the front the main window of another running copy of this program;
		/// false when there is none.
		/// </summary>
		public static bool FindAndActivatePrevious()
		{
			var current = Process.GetCurrentProcess();
			var previous = Process.GetProcessesByName(current.ProcessName)
				.FirstOrDefault(p => p.Id != current.Id && p.MainWindowHandle != IntPtr.Zero);
			if (previous == null) return false;
			if (IsIconic(previous.MainWindowHandle)) ShowWindow(previous.MainWindowHandle, SW_RESTORE);
			SetForegroundWindow(previous.MainWindowHandle);
			return true;
		}
	}
}
