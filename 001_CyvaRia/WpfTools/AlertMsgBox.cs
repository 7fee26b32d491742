using System.Windows;

namespace CyvaRia
{
	/// <summary>
	/// Alerts' message box: QUESTION asks yes or no, the other types only tell.
	/// </summary>
	public static class AlertMsgBox
	{
		public static bool Show(string text, string caption, AlertTypes type)
		{
			switch (type)
			{
				case AlertTypes.QUESTION:
					return MessageBox.Show(text, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
				case AlertTypes.WARNING:
					MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
					break;
				case AlertTypes.ERROR:
					MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Error);
					break;
				default:
					MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Information);
					break;
			}
			return true;
		}
	}
}
