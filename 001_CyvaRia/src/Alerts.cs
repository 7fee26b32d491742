/*
 * Routes application messages to an optional message-box callback and to a log file that rotates
 * by size, both controlled by static settings. Info, Warning, Error and Debug each record
 * LastMessage and show a box when the session is interactive and MsgBox is set. They then append
 * to the log if LogLevel allows; because the LogLevels values are ordered, the ">=" checks are
 * cumulative. LogDir and LogFile both compute and prepare the log path, and the static constructor
 * picks the user location before any message is written. Failures while logging are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CyvaRia
{
	public static class Alerts
	{
		/// <summary>
		/// CUSTOM is reached only through the LogFile setter; assigning it to LogDir throws.
		/// </summary>
		public enum LogDirectory { APPLICATION, USER, TMP, CUSTOM }
		/// <summary>
		/// The order is relied on: checks such as LogLevel &gt;= WARNING assume NONE &lt; ERROR
		/// &lt; WARNING &lt; ALL, so ALL enables every entry and NONE turns file logging off.
		/// </summary>
		public enum LogLevels { NONE, ERROR, WARNING, ALL }

		private static LogDirectory logDir;
		private static string logFile;

		public static LogDirectory LogDir
		{
			get { return logDir; }
			set
			{
				logDir = value;
				// Each mode produces a full path; its directory is then checked and created so
				// that later writes in Log do not fail on a missing folder.
				switch (LogDir)
				{
					case LogDirectory.USER: logFile = Misc.GetUserPath("log"); break;
					case LogDirectory.APPLICATION: logFile = Path.ChangeExtension(Misc.ExePath, ".log"); break;
					case LogDirectory.TMP: logFile = $"{Path.GetTempPath()}{Path.DirectorySeparatorChar}{Misc.ExeName}.log"; break;
					case LogDirectory.CUSTOM: throw new CyvaRiaException("Custom directory can be set only setting LogFile");
				}
				// A bare file name gives an empty directory, which is rejected instead of being
				// resolved against the working directory.
				string d = Path.GetDirectoryName(logFile);
				if (string.IsNullOrEmpty(d))
					throw new CyvaRiaException("Full path must be given: " + logFile);
				if (!Directory.Exists(d))
					Directory.CreateDirectory(d);
			}
		}

		public static string LogFile
		{
			get { return logFile; }
			set
			{
				logFile = value;
				string d = Path.GetDirectoryName(logFile);
				if (string.IsNullOrEmpty(d))
					throw new CyvaRiaException("Full path must be given: " + logFile);
				if (!Directory.Exists(d))
					Directory.CreateDirectory(d);
				// Any explicit path marks the location as CUSTOM, so LogDir reports where the file
				// really is.
				logDir = LogDirectory.CUSTOM;
			}
		}

		public static string LastMessage { get; private set; }

		public static bool DebugMode { get; set; } = false;
		public static LogLevels LogLevel { get; set; } = LogLevels.ERROR;
		public static string AppName { get; set; } = Misc.ProductName;
		/// <summary>
		/// Once the log grows past this size, it is renamed aside before the next entry is
		/// appended.
		/// </summary>
		public static int MaxFileSize { get; set; } = 10*1024*1024; // 10 MB

		/// <summary>
		/// Receives text, caption and alert type; only Ask uses its boolean result.
		/// </summary>
		public static MsgBoxDelegate MsgBox = null;

		/// <summary>
		/// Running the LogDir setter here makes sure logFile holds a prepared user path before the
		/// first message.
		/// </summary>
		static Alerts() => LogDir = LogDirectory.USER;

		// ----------------------------------------------------------

		private static readonly object lockObj = new object();

		private static void Log(string msgType, string msg)
		{
			// Also returns when no path is set, so the message is simply dropped.
			if (LogLevel == LogLevels.NONE || string.IsNullOrEmpty(LogFile)) return;
			try
			{
				// The lock keeps the size check, rename and append together across threads in this
				// process, so two writers cannot both rotate the same file.
				lock (lockObj)
				{
					var finfo = new FileInfo(LogFile);
					// Rotation appends a 14-digit yyyyMMddHHmmss stamp to the full name. If a file
					// with that exact name already exists (two rotations within one second), it is
					// deleted first so File.Move does not throw.
					if (finfo.Exists && finfo.Length > MaxFileSize)
					{
						string dt = DateTime.Now.ToString("yyyyMMddHHmmss");
						if (File.Exists(LogFile + dt)) File.Delete(LogFile + dt);
						File.Move(LogFile, LogFile + dt);
					}
					// Append mode creates the file if it is missing. Each entry is a blank line,
					// then the date, time and msgType, then the message indented by a tab.
					using (StreamWriter sw = new StreamWriter(LogFile, true))
						sw.WriteLine($"{Environment.NewLine}{DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()} {msgType}{Environment.NewLine}\t{msg ?? ""}");
				}
			}
			catch (Exception xcp)
			{
				// Logging errors never reach the caller; they appear only as a debug box when
				// DebugMode is on and a user can see it.
				if (DebugMode && Environment.UserInteractive) MsgBox?.Invoke(xcp.ToString(), AppName, AlertTypes.DEBUG);
			}
		}

		public static void Info(string text)
		{
			LastMessage = text;
			if (Environment.UserInteractive) MsgBox?.Invoke(text ?? "", AppName, AlertTypes.INFO);
			// Info goes to the log only at the ALL level, with an empty type label.
			if (LogLevel == LogLevels.ALL) Log("", text);
		}

		public static void Warning(Exception xcp) => Warning(Exc2Str(xcp));
		public static void Warning(string text)
		{
			LastMessage = text;
			if (Environment.UserInteractive) MsgBox?.Invoke(text ?? "", AppName, AlertTypes.WARNING);
			if (LogLevel >= LogLevels.WARNING) Log("Warning", text);
		}

		/// <summary>
		/// Outside DebugMode, the full exception text with its stack trace is logged first, while
		/// the box and the second log entry get only the message chain. In DebugMode, Exc2Str
		/// already returns the full text, so the extra entry is skipped.
		/// </summary>
		public static void Error(Exception xcp)
		{
			if (!DebugMode) Log("Exception", xcp?.ToString());
			Error(Exc2Str(xcp));
		}
		public static void Error(string text)
		{
			LastMessage = text;
			if (Environment.UserInteractive) MsgBox?.Invoke(text ?? "", AppName, AlertTypes.ERROR);
			if (LogLevel >= LogLevels.ERROR) Log("ERROR", text);
		}

		public static void Debug(Exception xcp) => Debug(xcp.ToString());
		public static void Debug(string text)
		{
			LastMessage = text;
			// Debug boxes require DebugMode, but the log entry is written at every level except
			// NONE.
			if (DebugMode && Environment.UserInteractive) MsgBox?.Invoke(text ?? "", AppName, AlertTypes.DEBUG);
			if (LogLevel != LogLevels.NONE) Log("DEBUG MESSAGE", text);
		}

		/// <summary>
		/// Public Log calls skip the level threshold (apart from NONE) and never show a box.
		/// </summary>
		public static void Log(string text) => Log("", text);
		public static void Log(Exception xcp) => Log("", xcp.ToString());

		public static bool Ask(string text)
		{
			// Ask needs an answer, so unlike the other methods it throws rather than silently
			// skipping when no box can be shown.
			if (!Environment.UserInteractive)
				throw new InvalidOperationException("MessageBox question in not user interactive mode");
			if (MsgBox == null)
				throw new InvalidOperationException("MessageBox not defined");
			return MsgBox(text ?? "", AppName, AlertTypes.QUESTION);
		}

		public static bool DeleteLogFile()
		{
			// With no log file configured, there is nothing to delete, so this counts as success.
			if (string.IsNullOrEmpty(LogFile)) return true;
			try
			{
				if (File.Exists(LogFile))
					File.Delete(LogFile);
			}
			catch (Exception xcp)
			{
				if (DebugMode && Environment.UserInteractive)
					MsgBox?.Invoke(xcp.ToString(), AppName, AlertTypes.DEBUG);
				return false;
			}
			return true;
		}

		private static string Exc2Str(Exception xcp)
		{
			// Example outside DebugMode: an exception "Load failed" wrapping "Access denied" gives
			// "Load failed", a newline, then "Access denied", listed from outer to innermost
			// without stack traces.
			if (DebugMode) return (xcp?.ToString() ?? "");
			string message = xcp?.Message ?? "";
			while (xcp?.InnerException != null)
			{
				xcp = xcp.InnerException;
				message += $"{Environment.NewLine}{xcp.Message}";
			}
			return message;
		}
	}
}
