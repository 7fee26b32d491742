/*
 * Puts a per-user Config and a system Config behind one indexer. Reads try the layer chosen by
 * UserFirst and fall back to the other when the result is empty. Writes go to the user layer when
 * it is preferred and writable, otherwise to the system layer. Load and Save forward to both
 * layers.
 */
using System;
using System.IO;

namespace CyvaRia
{
	[Obsolete]
	public class Config2
	{
		private readonly Config user;
		private readonly Config sys;
		public Config User { get { return user; } }
		public Config Sys { get { return sys; } }

		private bool userFirst = true;
		public bool UserFirst { get { return userFirst; } set { userFirst = value; } }

		public bool IsLoaded { get { return (sys.IsLoaded && user.IsLoaded); } }
		public bool AutoSave { set { user.AutoSave = sys.AutoSave = value; } }

		public Config2()
		{
			user = new Config(Misc.GetUserPath("ini"), true);
			sys = new Config();
		}

		public Config2(string relatPath)
		{
			string globPath = $"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}{Path.DirectorySeparatorChar}{relatPath}";
			user = new Config(globPath,true);
			sys = new Config
			{
				ReadOnly = true
			};
		}

		public Config2(string upath, string spath)
		{
			user = new Config(upath, true);
			sys = new Config(spath, false)
			{
				ReadOnly = true
			};
		}

		/// <summary>
		/// &amp;&amp; short-circuits, so the system file is not reloaded when the user load fails.
		/// </summary>
		public bool Load() => user.Load() && sys.Load();

		public bool Save()
		{
			bool s = true;
			if (!user.ReadOnly) s = user.Save();
			// sys.Save() comes before && s so it runs even when the user save failed; the result
			// is true only if every attempted save succeeded.
			if (!sys.ReadOnly) s = sys.Save() && s;
			return s;
		}

		public string this[string key]
		{
			get
			{
				string s;
				if (userFirst)
				{
					s = user[key];
					// An empty string counts as missing, so a user value deliberately set to "" is
					// hidden by the system value.
					if (string.IsNullOrEmpty(s)) s = sys[key];
				}
				else
				{
					s = sys[key];
					if (string.IsNullOrEmpty(s)) s = user[key];
				}
				return s;
			}
			set
			{
				// With UserFirst off and a read-only system layer, as the two path-taking
				// constructors create, this assignment throws NotSupportedException.
				if (userFirst && !user.ReadOnly) user[key] = value;
				else sys[key] = value;
			}
		}

		public string this[string category, string key]
		{
			get
			{
				string s;
				if (userFirst)
				{
					s = user[category, key];
					if (string.IsNullOrEmpty(s)) s = sys[category, key];
				}
				else
				{
					s = sys[category, key];
					if (string.IsNullOrEmpty(s)) s = user[category, key];
				}
				return s;
			}
			set
			{
				if (userFirst && !user.ReadOnly) user[category, key] = value;
				else sys[category, key] = value;
			}
		}


		/// <summary>
		/// Despite the parameter name, this reads a top-level key through the single-key indexer.
		/// </summary>
		public T Get<T>(string category, T defaultVal)
		{
			try
			{
				return (T)Convert.ChangeType(this[category], defaultVal.GetType());
			}
			catch { return defaultVal; }
		}

		public T Get<T>(string category, string key, T defaultVal)
		{
			try
			{
				return (T)Convert.ChangeType(this[category, key], defaultVal.GetType());
			}
			catch { return defaultVal; }
		}
	}
}
