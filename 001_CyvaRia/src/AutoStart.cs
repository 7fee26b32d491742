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
				if (!((Registry.CurrentUser.OpenSubKey(RegKey)?.GetValue(Misc.ExeName)) is string reg)) return false;
				return string.Equals(reg, Misc.ExePath, System.StringComparison.InvariantCultureIgnoreCase);
			}
			set
			{
				if (value)
				{
					var key = Registry.CurrentUser.CreateSubKey(RegKey);
					if (key == null) throw new CyvaRiaException("Can not create registry entry");
					key.SetValue(Misc.ExeName, Misc.ExePath);
				}
				else Registry.CurrentUser.OpenSubKey(RegKey,true)?.DeleteValue(Misc.ExeName, false);
			}
		}
	}
}
