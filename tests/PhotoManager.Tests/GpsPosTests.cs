/*
 * Checks that GpsPos.TryParse reads degree, minute and second text with N/S and E/W letters and
 * prints decimal degrees to six places, south and west giving negative values. Plain decimal text
 * is refused and leaves pos null.
 */
using PhotoTools;
using Xunit;

namespace PhotoManager.Tests
{
    public class GpsPosTests
    {
        [Theory]
        [InlineData("47 deg 30' 0.00\" N, 19 deg 3' 0.00\" E", "47.500000, 19.050000")]
        [InlineData("33 deg 51' 54.00\" S, 151 deg 12' 36.00\" W", "-33.865000, -151.210000")]
        public void ExifToolsGpsPositionIsRead(string text, string stored)
        {
            // 47 deg 30' is 47 + 30/60 = 47.5, and 33 deg 51' 54" is 33 + 51/60 + 54/3600 =
            // 33.865, made negative for S.
            Assert.True(GpsPos.TryParse(text, out GpsPos pos));
            Assert.Equal(stored, pos.ToString());
        }

        [Theory]
        [InlineData("47.5, 19.05")]
        public void OtherTextIsRefused(string text)
        {
            Assert.False(GpsPos.TryParse(text, out GpsPos pos));
            Assert.Null(pos);
        }
    }
}
