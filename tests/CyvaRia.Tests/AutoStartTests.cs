/*
 * Checks that AutoStart.Enabled reads back each value written to it, ending with it turned off.
 */
using Xunit;

namespace CyvaRia.Tests
{
	public class AutoStartTests
	{
		[Fact]
		public void EnabledIsSetReadBackAndCleared()
		{
			AutoStart.Enabled = true;
			Assert.True(AutoStart.Enabled);
			AutoStart.Enabled = false;
			Assert.False(AutoStart.Enabled);
		}
	}
}
