using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyvaRia
{
	/// <summary>
	/// Drives one ExifTool process, kept running between calls in its -stay_open mode: each call
	/// writes its arguments to ExifTool's input and reads the answer up to "{ready}".
	/// </summary>
	public sealed class ExifToolWrapper : IDisposable
	{
		public enum Statuses { Stopped, Running }

		private readonly string exePath;
		private readonly bool fast;
		private readonly object lockObj = new object();
		private Process process;
		private StreamWriter input;

		public Statuses Status { get; private set; } = Statuses.Stopped;

		/// <summary>
		/// A null path takes exiftool(.exe) beside the program, else from PATH; fast skips the search
		/// for trailers at the end of JPEG files.
		/// </summary>
		public ExifToolWrapper(string path, bool fast)
		{
			if (path == null)
			{
				string name = Environment.OSVersion.Platform == PlatformID.Win32NT ? "exiftool.exe" : "exiftool";
				path = File.Exists(Misc.ExeDirectory + name) ? Misc.ExeDirectory + name : name;
			}
			exePath = path;
			this.fast = fast;
		}

		public void Start()
		{
			lock (lockObj)
			{
				if (Status == Statuses.Running) return;
				process = Process.Start(new ProcessStartInfo(exePath, "-stay_open True -@ -")
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					StandardOutputEncoding = Encoding.UTF8
				});
				process.ErrorDataReceived += (s, e) => { };
				process.BeginErrorReadLine();
				input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n" };
				Status = Statuses.Running;
			}
		}

		private List<string> Execute(params string[] args)
		{
			lock (lockObj)
			{
				if (Status != Statuses.Running) throw new InvalidOperationException("ExifTool is not running");
				input.WriteLine("-charset");
				input.WriteLine("filename=utf8");
				if (fast) input.WriteLine("-fast");
				foreach (string arg in args) input.WriteLine(arg);
				input.WriteLine("-execute");
				input.Flush();

				var lines = new List<string>();
				string line;
				while ((line = process.StandardOutput.ReadLine()) != null && line != "{ready}") lines.Add(line);
				if (line == null) throw new InvalidOperationException("ExifTool has stopped");
				return lines;
			}
		}

		/// <summary>
		/// The tags of the file keyed by ExifTool's descriptions ("Camera Model Name", "F Number", ...), dates as
		/// "yyyy.MM.dd HH:mm:ss"; only the tags asked for when a list is given, and the first of two with one
		/// description.
		/// </summary>
		public Dictionary<string, string> FetchExifFrom(string path, IEnumerable<string> tagsToKeep, bool keepKeysWithEmptyValues)
		{
			var keep = tagsToKeep == null ? null : new HashSet<string>(tagsToKeep);
			var result = new Dictionary<string, string>();
			foreach (string line in Execute("-d", "%Y.%m.%d %H:%M:%S", path))
			{
				int sep = line.IndexOf(':');
				if (sep < 0) continue;
				string key = line.Substring(0, sep).Trim();
				string value = line.Substring(sep + 1).Trim();
				if ((keep == null || keep.Contains(key)) && (keepKeysWithEmptyValues || value != "") && !result.ContainsKey(key))
					result[key] = value;
			}
			return result;
		}

		/// <summary>
		/// Writes one tag into the file; true when ExifTool reports the file updated.
		/// </summary>
		public bool SetExifInto(string path, string tag, string value, bool overwriteOriginal)
		{
			var args = new List<string> { $"-{tag}={value}", path };
			if (overwriteOriginal) args.Insert(0, "-overwrite_original");
			return Execute(args.ToArray()).Any(l => Regex.IsMatch(l, @"^\s*[1-9]\d* image files updated"));
		}

		/// <summary>
		/// ExifTool's orientation text ("Horizontal (normal)", "Rotate 90 CW", "Mirror horizontal and rotate 270 CW")
		/// as 0, 90, 180 or 270 degrees.
		/// </summary>
		public static int OrientationString2Deg(string text)
		{
			var m = Regex.Match(text, @"rotate (\d+)", RegexOptions.IgnoreCase);
			return m.Success ? int.Parse(m.Groups[1].Value) : 0;
		}

		/// <summary>
		/// Degrees as the EXIF orientation code: 1 upright, 6 for 90, 3 for 180, 8 for 270.
		/// </summary>
		public static int OrientationDeg2Pos(int degrees)
		{
			switch (degrees)
			{
				case 90: return 6;
				case 180: return 3;
				case 270: return 8;
				default: return 1;
			}
		}

		public void Dispose()
		{
			lock (lockObj)
			{
				if (Status != Statuses.Running) return;
				Status = Statuses.Stopped;
				try
				{
					input.WriteLine("-stay_open");
					input.WriteLine("False");
					input.Flush();
					if (!process.WaitForExit(5000)) process.Kill();
				}
				catch (Exception xcp)
				{
					Alerts.Debug(xcp);
				}
				process.Dispose();
			}
		}
	}
}
