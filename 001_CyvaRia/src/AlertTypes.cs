/*
 * Alert kinds, and a message-box signature that AlertMsgBox.Show matches.
 */
namespace CyvaRia
{
	public enum AlertTypes { INFO, WARNING, ERROR, DEBUG, QUESTION }

	public delegate bool MsgBoxDelegate(string text, string caption, AlertTypes type);
}
