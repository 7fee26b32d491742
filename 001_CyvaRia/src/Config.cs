/*
 * Stores settings in an XML document whose root element is Configuration; a value sits either
 * directly under the root or one level down inside a category element. The constructor resolves
 * the path and calls Load, which creates, loads or resets the in-memory document. Indexers then
 * read and write element text through XPath built from the key names, and Save writes the document
 * back, automatically after each set when AutoSave is on. Indexer errors are reported through
 * Alerts and swallowed, so a failed read returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CyvaRia
{
	[Obsolete("Use Properties.Settings instead")]
	public class Config
	{
		public enum ReturnCaseEnum { UNCHANGED, LOWER, UPPER }
		private const string rootElement = "Configuration";

		private ReturnCaseEnum returnCase = ReturnCaseEnum.UNCHANGED;
		public ReturnCaseEnum ReturnCase { get { return returnCase; } set { returnCase = value; } }

		private readonly string path;
		public string ConfFilePath { get { return path; } }

		private bool isLoaded;
		public bool IsLoaded { get { return isLoaded; } }

		private bool autosave;
		public bool AutoSave { get { return autosave; } set { autosave = value; } }

		private bool readOnly;
		public bool ReadOnly
		{
			get { return readOnly; }
			// Turning read-only on also turns autosave off, so no set can trigger a save.
			set { readOnly = value; if (readOnly) autosave = false; }
		}

		public static string UserConf { get { return Misc.GetUserPath("ini"); } }

		private readonly XmlDocument document = new XmlDocument();

		// -----------------

		public Config(string path, bool create = true)
		{
			if (string.IsNullOrEmpty(path)) path = Misc.ProjectName + ".ini";
			// A name without a directory separator goes in the user directory when the file may be
			// created, otherwise next to the executable.
			if (path.IndexOf(Path.DirectorySeparatorChar) == -1)
				this.path = (create ? Misc.UserDirectory : Misc.ExeDirectory) + path;
			else
			{
				this.path = path;
				try
				{
					string d = Path.GetDirectoryName(path);
					if (string.IsNullOrEmpty(d))
						throw new ArgumentException("Invalid path: " + path);
					if (!Directory.Exists(d)) Directory.CreateDirectory(d);
				}
				catch (Exception xcp)
				{
					Alerts.Error(xcp);
					throw;
				}
			}
			Load(this.path, create);
		}

		/// <summary>
		/// Resolves to the project name plus .ini next to the executable, and never creates the
		/// file.
		/// </summary>
		public Config() : this(null, false) {}

		private bool Load(string filePath, bool create)
		{
			isLoaded = false;
			// When create is set and the file is missing, it is written at once with only the root
			// element and counts as loaded.
			if (create && !File.Exists(filePath))
			{
				document.AppendChild(document.CreateElement(rootElement));
				document.Save(filePath);
				return isLoaded = true;
			}
			try
			{
				document.Load(filePath);
				// A file with any other root element is discarded. The fresh root added below
				// keeps the indexers usable, but IsLoaded stays false.
				if (document.DocumentElement != null && document.DocumentElement.Name == rootElement) isLoaded = true;
				else document.RemoveAll();
			}
			catch (Exception xcp) { Alerts.Debug(xcp); }

			if (!isLoaded) document.AppendChild(document.CreateElement(rootElement));
			return isLoaded;
		}

		public bool Load() => Load(path, false);

		public bool LoadDefault(string defaultFile)
		{
			// Loading defaults replaces the current contents.
			if (isLoaded) document.RemoveAll();
			if (!File.Exists(defaultFile))
			{
				isLoaded = false;
				if (document.DocumentElement == null) document.AppendChild(document.CreateElement(rootElement));
				return false;
			}
			return Load(defaultFile, false);
		}

		public bool Save()
		{
			if (readOnly) throw new NotSupportedException("Readonly config can't be saved");
			try { document.Save(path); }
			catch (Exception xcp)
			{
				Alerts.Debug(xcp);
				return false;
			}
			return true;
		}

		public string this[string key]
		{
			get
			{
				try
				{
					// The key becomes part of an XPath path, so it must be a valid element name.
					// An invalid key throws; the error is reported through Alerts.Error and the
					// getter returns "".
					XmlNode node = document.SelectSingleNode(rootElement + '/' + key);
					if (node != null)
						switch (returnCase)
						{
							case ReturnCaseEnum.LOWER: return node.InnerText.ToLower();
							case ReturnCaseEnum.UPPER: return node.InnerText.ToUpper();
							default: return node.InnerText;
						}
				}
				catch (Exception xcp) { Alerts.Error(xcp); }
				return "";
			}
			set
			{
				if (readOnly) throw new NotSupportedException("Readonly config can't be modified");
				try
				{
					XmlNode node = document.SelectSingleNode(rootElement + '/' + key);
					if (node != null)
					{
						// Setting null removes the entry, while setting a value on a missing key
						// appends a new element.
						if (value != null) node.InnerText = value;
						else document.DocumentElement?.RemoveChild(node);
					}
					else
					{
						if (value != null)
						{
							XmlElement newnode = document.CreateElement(key);
							newnode.InnerText = value;
							document.DocumentElement?.AppendChild(newnode);
						}
					}
					if (autosave) Save();
				}
				catch (Exception xcp) { Alerts.Error(xcp); }
			}
		}

		public string this[string category, string key]
		{
			get
			{
				try
				{
					XmlNode node = document.SelectSingleNode(rootElement + '/' + category + '/' + key);
					if (node != null)
						switch(returnCase)
						{
							case ReturnCaseEnum.LOWER: return node.InnerText.ToLower();
							case ReturnCaseEnum.UPPER: return node.InnerText.ToUpper();
							default: return node.InnerText;
						}
				}
				catch(Exception xcp) { Alerts.Error(xcp); }
				return "";
			}
			set
			{
				if (readOnly) throw new NotSupportedException("Readonly config can't be modified");
				try
				{
					XmlNode node = document.SelectSingleNode(rootElement + '/' + category + '/' + key);
					if (node != null)
					{
						if (value != null) node.InnerText = value;
						else
						{
							XmlNode cnode = document.SelectSingleNode(rootElement + '/' + category);
							if (cnode != null)
							{
								cnode.RemoveChild(node);
								// Removing the last key of a category also removes the empty
								// category element.
								if (cnode.FirstChild == null) document.DocumentElement?.RemoveChild(cnode);
							}
						}
					}
					else
					{
						if (value != null)
						{
							XmlNode cnode = document.SelectSingleNode(rootElement + '/' + category);
							if (cnode == null)
							{
								// A category is created when its first key is written.
								cnode = document.CreateElement(category);
								document.DocumentElement?.AppendChild(cnode);
							}
							XmlElement newnode = document.CreateElement(key);
							newnode.InnerText = value;
							cnode.AppendChild(newnode);
						}
					}
					if (autosave) Save();
				}
				catch (Exception xcp)
				{
					Alerts.Error(xcp);
				}
			}
		}

		public Dictionary<string, string> BuildHash()
		{
			var ret = new Dictionary<string, string>();
			XmlNode root = document.SelectSingleNode(rootElement);
			if (root != null)
				foreach (XmlNode node in root)
					if (node.HasChildNodes && !node.FirstChild.Name.StartsWith("#"))
						foreach (XmlNode cnode in node)
							ret[$"{node.Name}::{cnode.Name}"] = cnode.InnerText;
					else ret[node.Name] = node.InnerText;
			return ret;
		}

		public T Get<T>(string key, T defaultVal)
		{
			try
			{
				// The stored string is converted to the runtime type of defaultVal. A missing key
				// yields "", which fails for most non-string types and so returns defaultVal; a
				// null defaultVal also returns itself. With a string default, however, a missing
				// key returns "" instead of the default.
				return (T)Convert.ChangeType(this[key], defaultVal.GetType());
			}
			catch { return defaultVal; }
		}

		public T Get<T>(string category, string key, T defaultVal)
		{
			try
			{
				return (T)Convert.ChangeType(this[category,key], defaultVal.GetType());
			}
			catch { return defaultVal; }
		}
	}
}
