/*
 * Turns starting at logon on or off for the current user through the Run registry key, storing the
 * executable's path under a value named after the executable.
 */
using Microsoft.Win32;

namespace CyvaRia
{
	public static class AutoStart
	{
		private const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

		public static bool Enabled
		{
			get
			{
				using (var key = Registry.CurrentUser.OpenSubKey(RegKey))
				{
					// Reports enabled only when the stored path matches this executable's path
					// ignoring case, so an entry left by a copy in another location reads as
					// disabled.
					if (!((key?.GetValue(Misc.ExeName)) is string reg)) return false;
					return string.Equals(reg, Misc.ExePath, System.StringComparison.InvariantCultureIgnoreCase);
				}
			}
			set
			{
				if (value)
				{
					using (var key = Registry.CurrentUser.CreateSubKey(RegKey))
					{
						if (key == null) throw new CyvaRiaException("Can not create registry entry");
						key.SetValue(Misc.ExeName, Misc.ExePath);
					}
				}
				else using (var key = Registry.CurrentUser.OpenSubKey(RegKey,true)) key?.DeleteValue(Misc.ExeName, false);
			}
		}
	}
}
