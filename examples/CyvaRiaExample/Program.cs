/*
 * Runs the library end to end from the command line. Flags go into an ini file in the temp folder,
 * and the argument goes to Evaluator.EvaluateNumber. The number is then encrypted, stored in a new
 * database and read back, and the result is logged. Returns 1 when the evaluator throws
 * CyvaRiaException, otherwise 0.
 */
using System;
using System.IO;
using System.Linq;
using CyvaRia;

namespace CyvaRiaExample
{
	/// <summary>
	/// Calls the library as a user would: usage
	/// CyvaRiaExample.exe [-password=text] [-db=file.sdf] expression
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			var cmd = new CommandLineParser(string.Join(" ", args), false);
			Alerts.LogFile = Path.Combine(Path.GetTempPath(), "CyvaRiaExample.log");
			Alerts.LogLevel = Alerts.LogLevels.ALL;

			var config = new Config(Path.Combine(Path.GetTempPath(), "CyvaRiaExample.ini"));
			foreach (var flag in cmd.Flags) config["Flags", flag.Key] = flag.Value;
			config.Save();
			Console.WriteLine($"Config:     {config.BuildHash().Count} values in {config.ConfFilePath}");

			string number;
			try
			{
				using (var evaluator = new Evaluator()) number = evaluator.EvaluateNumber(cmd.Argument);
			}
			catch (CyvaRiaException e)
			{
				Alerts.Error(e);
				// Only the last line of the trimmed message is printed.
				Console.WriteLine($"Evaluator:  refused \"{cmd.Argument}\": {e.Message.Trim().Split('\n').Last().Trim()}");
				return 1;
			}
			Console.WriteLine($"Evaluator:  {cmd.Argument} = {number}");

			// Without -password, "CyvaRia" is passed instead.
			var crypto = new Cryptography(cmd["password"] ?? "CyvaRia", "example");
			string encrypted = crypto.Encrypt(number);
			Console.WriteLine($"Encrypted:  {encrypted}, decrypted: {crypto.Decrypt(encrypted)}");

			string sdf = cmd["db"] ?? Path.Combine(Path.GetTempPath(), "CyvaRiaExample.sdf");
			// A leftover file is deleted, so the database and its table are created fresh on each
			// run.
			if (File.Exists(sdf)) File.Delete(sdf);
			string connStr = DbOperationsSqlSCe.BuildConnectionString(sdf);
			DbOperationsSqlSCe.CreateDB(connStr);
			var db = new DbOperationsSqlSCe(connStr);
			db.Execute("create table Results (Expression nvarchar(200), Value nvarchar(200))");
			// The argument and the encrypted text bind to @p0 and @p1, in that order.
			db.Execute("insert into Results (Expression, Value) values (@p0, @p1)", cmd.Argument, encrypted);
			string stored = db.GetElement("select Value from Results");
			db.Disconnect();
			Console.WriteLine($"Database:   {sdf} holds {stored}, decrypted: {crypto.Decrypt(stored)}");

			Alerts.Info($"{cmd.Argument} = {number}");
			Console.WriteLine($"Log:        {Alerts.LogFile}: {Alerts.LastMessage}");
			return 0;
		}
	}
}
