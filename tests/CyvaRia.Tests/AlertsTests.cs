/*
 * Checks the static Alerts logger: which levels reach the log file, how a nested exception is
 * written, moving a log aside once it passes MaxFileSize, and how LogDir picks the log file.
 * Alerts keeps its settings in static members that every test shares, so Dispose puts LogLevel,
 * MaxFileSize and MsgBox back after each test. xUnit builds a new instance for each test, so each
 * test writes into its own fresh temp folder held in dir.
 */
using System;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	public class AlertsTests : IDisposable
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public void Dispose()
		{
			// Restores the values the first test expects as defaults (ERROR level, 10 MiB), so a
			// test that changes them cannot leak into the next one.
			Alerts.LogLevel = Alerts.LogLevels.ERROR;
			Alerts.MaxFileSize = 10 * 1024 * 1024;
			Alerts.MsgBox = null;
		}

		[Fact]
		public void LogLevelDecidesWhatReachesTheLogFile()
		{
			Alerts.LogFile = Path.Combine(dir, "app.log");
			Assert.Equal(Alerts.LogLevels.ERROR, Alerts.LogLevel);
			Alerts.Info("info-1");
			Alerts.Warning("warning-1");
			Alerts.Error("error-1");
			string log = File.ReadAllText(Alerts.LogFile);
			Assert.Contains("error-1", log);
			Assert.DoesNotContain("warning-1", log);
			Assert.DoesNotContain("info-1", log);
			Assert.Equal("error-1", Alerts.LastMessage);

			// With ALL, Info is written too, and a nested exception is expected as the outer
			// message, a newline, then the inner message.
			Alerts.LogLevel = Alerts.LogLevels.ALL;
			Alerts.Info("info-2");
			Alerts.Warning(new InvalidOperationException("outer", new ArgumentException("inner")));
			log = File.ReadAllText(Alerts.LogFile);
			Assert.Contains("info-2", log);
			Assert.Contains($"outer{Environment.NewLine}inner", log);

			// NONE keeps even errors out of the file.
			Alerts.LogLevel = Alerts.LogLevels.NONE;
			Alerts.Error("error-3");
			Assert.DoesNotContain("error-3", File.ReadAllText(Alerts.LogFile));
		}

		[Fact]
		public void AskWithoutMessageBoxThrows()
		{
			Alerts.MsgBox = null;
			Assert.Throws<InvalidOperationException>(() => Alerts.Ask("Continue?"));
		}

		[Fact]
		public void LogPastMaxFileSizeIsMovedAsideAndDeleteLogFileRemovesIt()
		{
			Alerts.LogFile = Path.Combine(dir, "big.log");
			// With a 10-byte limit the first message already overflows the file, so the second
			// write moves it aside: two files then start with big.log, and the current one holds
			// only the second message.
			Alerts.MaxFileSize = 10;
			Alerts.Error("first message, longer than ten bytes");
			Alerts.Error("second");
			Assert.Equal(2, Directory.GetFiles(dir, "big.log*").Length);
			Assert.DoesNotContain("first", File.ReadAllText(Alerts.LogFile));

			Assert.True(Alerts.DeleteLogFile());
			Assert.False(File.Exists(Alerts.LogFile));
		}

		[Fact]
		public void LogDirectoryChoosesTheFileAndCustomMustBeAPath()
		{
			Alerts.LogDir = Alerts.LogDirectory.TMP;
			// GetTempPath ends with a separator while GetDirectoryName drops it, so one is
			// appended before comparing.
			Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(Alerts.LogFile) + Path.DirectorySeparatorChar);
			Alerts.LogDir = Alerts.LogDirectory.USER;
			Assert.Equal(Misc.GetUserPath("log"), Alerts.LogFile);
			// Setting CUSTOM directly and setting a file name with no folder part are both
			// expected to throw CyvaRiaException.
			Assert.Throws<CyvaRiaException>(() => Alerts.LogDir = Alerts.LogDirectory.CUSTOM);
			Assert.Throws<CyvaRiaException>(() => Alerts.LogFile = "nofolder.log");
		}
	}
}
