/*
 * Checks how CommandLineParser splits a command line into flags, with or without values, and one
 * trailing argument, and that passing false as the second constructor argument makes flag lookup
 * ignore case.
 */
using Xunit;

namespace CyvaRia.Tests
{
	public class CommandLineParserTests
	{
		[Theory]
		[InlineData("\"C:\\Program Files\\prog.exe\" -Size=10 /quiet photo.jpg")]
		[InlineData("-Size=10 /quiet photo.jpg")]
		public void FlagsWithAndWithoutValuesAndTheArgument(string args)
		{
			// The quoted program path in the first case is expected to be skipped, giving the same
			// result as the line without it; /quiet counts as a flag with an empty value.
			var p = new CommandLineParser(args, false);
			Assert.True(p.IsValid);
			Assert.Equal("10", p["SIZE"]);
			Assert.True(p.HasFlag("Quiet"));
			Assert.Equal("", p["quiet"]);
			Assert.Null(p["missing"]);
			Assert.Equal("photo.jpg", p.Argument);
		}

		[Fact]
		public void CaseSensitiveByDefault()
		{
			var p = new CommandLineParser("prog.exe -Size=10 x");
			Assert.Equal("10", p["Size"]);
			Assert.Null(p["size"]);
			Assert.False(p.HasFlag("SIZE"));
		}

		[Fact]
		public void ALastFlagIsAFlagNotTheArgument()
		{
			// A flag in the last position stays a flag, so Argument is empty.
			var p = new CommandLineParser("prog.exe -a=1 -verbose");
			Assert.Equal("", p.Argument);
			Assert.True(p.HasFlag("verbose"));
			Assert.Equal("1", p["a"]);
		}

		[Fact]
		public void NoArgumentsGiveNoFlags()
		{
			var p = new CommandLineParser("");
			Assert.True(p.IsValid);
			Assert.Empty(p.Flags);
			Assert.Equal("", p.Argument);
		}
	}
}
