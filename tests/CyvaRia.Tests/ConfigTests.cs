/*
 * Checks Config, a settings file read by key or by category and key, and Config2, which reads a
 * user file over a system file. Values are written with Save or AutoSave and read back by a new
 * Config on the same path. Missing keys read as empty strings, and the typed Get returns its
 * default when the stored text is no number.
 */
using System;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	public class ConfigTests
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		[Fact]
		public void ValuesAreSavedAndReadBackByANewConfig()
		{
			string path = Path.Combine(dir, "app.ini");
			var conf = new Config(path);
			conf["Name"] = "Photos";
			conf["Count"] = "7";
			conf["Window", "Width"] = "800";
			Assert.True(conf.Save());

			var read = new Config(path, false);
			Assert.True(read.IsLoaded);
			Assert.Equal("Photos", read["Name"]);
			Assert.Equal("800", read["Window", "Width"]);
			Assert.Equal("", read["Missing"]);
			// Get parses the stored text; Name holds text that is no number, so the default 3
			// comes back.
			Assert.Equal(7, read.Get("Count", 0));
			Assert.Equal(3, read.Get("Name", 3));
			Assert.Equal(800, read.Get("Window", "Width", 0));
			// BuildHash flattens all three values, joining a category to its key as Window::Width.
			var hash = read.BuildHash();
			Assert.Equal(3, hash.Count);
			Assert.Equal("800", hash["Window::Width"]);
			// LoadDefault on a file that does not exist returns false, and values can still be set
			// afterwards.
			Assert.False(read.LoadDefault(Path.Combine(dir, "none.ini")));
			read["Name"] = "Default";
			Assert.Equal("Default", read["Name"]);

			// Once ReadOnly is set, both writing a value and saving throw NotSupportedException.
			read.ReadOnly = true;
			Assert.Throws<NotSupportedException>(() => read["Name"] = "Other");
			Assert.Throws<NotSupportedException>(() => read.Save());
		}

		[Fact]
		public void NullRemovesAValueAndTheLastValueTakesItsCategory()
		{
			var conf = new Config(Path.Combine(dir, "remove.ini")) { AutoSave = true };
			conf["Window", "Width"] = "800";
			conf["Name"] = "Photos";
			// With AutoSave on, setting null removes the value, and removing the last value of
			// Window removes that category too, so the reopened file holds nothing.
			conf["Name"] = null;
			conf["Window", "Width"] = null;
			Assert.Empty(new Config(conf.ConfFilePath, false).BuildHash());
		}

		[Fact]
		public void ReturnCaseAndAFileOfAnotherKind()
		{
			string path = Path.Combine(dir, "other.xml");
			File.WriteAllText(path, "<Other><Name>x</Name></Other>");
			// A file that is not in the settings format is not loaded, so IsLoaded is false and
			// reads give empty strings.
			var conf = new Config(path, false);
			Assert.False(conf.IsLoaded);
			Assert.Equal("", conf["Name"]);
			conf["Name"] = "Mixed";
			// ReturnCase UPPER makes the read return the value upper-cased.
			conf.ReturnCase = Config.ReturnCaseEnum.UPPER;
			Assert.Equal("MIXED", conf["Name"]);
		}

		[Fact]
		public void Config2UserValueWinsAndSystemValueServesWhenUserHasNone()
		{
			string sysPath = Path.Combine(dir, "sys.ini");
			var sys = new Config(sysPath);
			sys["Theme"] = "Dark";
			sys["Lang"] = "en";
			sys.Save();
			string userPath = Path.Combine(dir, "user.ini");
			var user = new Config(userPath);
			user["Theme"] = "Light";
			user.Save();

			var conf = new Config2(userPath, sysPath);
			Assert.Equal("Light", conf["Theme"]);
			Assert.Equal("en", conf["Lang"]);
			// With UserFirst false the system value wins where both files hold the key.
			conf.UserFirst = false;
			Assert.Equal("Dark", conf["Theme"]);
		}
	}
}
