/*
 * Checks ExifToolWrapper, which must be started before use and is stopped by Dispose. A small JPEG
 * is written with System.Drawing, and tags are written into it and read back under their display
 * names, with values coming back formatted rather than as written. Orientation text is checked to
 * convert to degrees and on to the EXIF orientation code.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace CyvaRia.Tests
{
	public class ExifToolWrapperTests
	{
		private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		[Fact]
		public void TagsWrittenIntoAPhotoAreReadBack()
		{
			string photo = Path.Combine(dir, "photo.jpg");
			// An 8 by 6 bitmap saved as JPEG gives a real photo file for the tool to write into.
			using (var bitmap = new Bitmap(8, 6)) bitmap.Save(photo, ImageFormat.Jpeg);

			using (var exif = new ExifToolWrapper(null, false))
			{
				exif.Start();
				Assert.Equal(ExifToolWrapper.Statuses.Running, exif.Status);
				Assert.True(exif.SetExifInto(photo, "Rating", "3", true));
				Assert.True(exif.SetExifInto(photo, "Model", "Test Camera", true));
				Assert.True(exif.SetExifInto(photo, "DateTimeOriginal", "2015:06:01 12:30:45", true));
				Assert.True(exif.SetExifInto(photo, "Orientation", "Rotate 90 CW", true));
				Assert.True(exif.SetExifInto(photo, "ExposureTime", "0.005", false));
				// A backup copy ending in _original is expected beside the photo after these
				// writes.
				Assert.True(File.Exists(photo + "_original"));

				// Tags are read by display name, not by the name used when writing, so Model is
				// read as Camera Model Name; Lens ID is absent from this photo and left out, so
				// seven names give six entries.
				var tags = exif.FetchExifFrom(photo, new[] { "Rating", "Camera Model Name", "Date/Time Original", "Orientation", "Shutter Speed", "Image Width", "Lens ID" }, true);
				Assert.Equal("3", tags["Rating"]);
				Assert.Equal("Test Camera", tags["Camera Model Name"]);
				// The date part comes back with dots in place of colons, and an exposure of 0.005
				// seconds is shown as 1/200.
				Assert.Equal("2015.06.01 12:30:45", tags["Date/Time Original"]);
				Assert.Equal("Rotate 90 CW", tags["Orientation"]);
				Assert.Equal("1/200", tags["Shutter Speed"]);
				Assert.Equal("8", tags["Image Width"]);
				Assert.False(tags.ContainsKey("Lens ID"));
				Assert.Equal(6, tags.Count);
				// A null tag list returns all tags, File Name among them.
				Assert.Contains("File Name", exif.FetchExifFrom(photo, null, true).Keys);
			}
		}

		[Fact]
		public void AFileThatIsNoPhotoIsNotWrittenAndAStoppedToolRefuses()
		{
			string text = Path.Combine(dir, "note.jpg");
			File.WriteAllText(text, "not a photo");
			var exif = new ExifToolWrapper(null, false);
			// Before Start the wrapper throws InvalidOperationException; after Start, a file that
			// is no photo gives false instead of an exception.
			Assert.Throws<InvalidOperationException>(() => exif.SetExifInto(text, "Rating", "1", true));
			exif.Start();
			Assert.False(exif.SetExifInto(text, "Rating", "1", true));
			exif.Dispose();
			Assert.Equal(ExifToolWrapper.Statuses.Stopped, exif.Status);
		}

		[Theory]
		[InlineData("Horizontal (normal)", 0, 1)]
		[InlineData("Rotate 90 CW", 90, 6)]
		[InlineData("Rotate 180", 180, 3)]
		[InlineData("Mirror horizontal and rotate 270 CW", 270, 8)]
		public void OrientationTextBecomesDegreesAndTheExifCode(string text, int degrees, int code)
		{
			// Text maps to degrees, so Rotate 90 CW gives 90, which maps to code 6; degrees alone
			// carry no mirroring, so the mirrored text ends at the same code as a plain 270 turn.
			Assert.Equal(degrees, ExifToolWrapper.OrientationString2Deg(text));
			Assert.Equal(code, ExifToolWrapper.OrientationDeg2Pos(degrees));
		}
	}
}
