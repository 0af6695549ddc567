/*
 * Round-trip tests for ValvinexImage FITS files and UserSettings. Pixels, size, intensity range
 * and stats must survive a save and reload. Signed values and colour planes must come back intact,
 * and a failed save or open must be reported. Settings written by one instance must be seen by the
 * next.
 */
using System.IO;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
    public class FitsTests
    {
        [Fact]
        public void SaveAndOpenKeepPixelsSizeAndStats()
        {
            TestEnv.Fresh();
            var image = TestEnv.Star(40, 30, 12, 9);
            image.theStats.Exposure = 2.5;
            image.theStats.numStacked = 3;
            image.theStats.temperature = -4.5;
            image.theStats.camera = "Test cam";
            string file = Path.Combine(TestEnv.Root, "images", "star" + ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits));

            Assert.Equal(0, image.SaveToFile(file, ValvinexImage.FileType.Fits));
            TestEnv.SetPixel(image, 0, 0, 1234);
            Assert.Equal(0, image.SaveToFile(file, ValvinexImage.FileType.Fits));   // replaces the file

            var back = new ValvinexImage(file);
            Assert.Equal(40, back.Width);
            Assert.Equal(30, back.Height);
            Assert.Equal(40, back.Pitch);
            // The reloaded image reports a 16-bit range, 65535.
            Assert.Equal(65535, back.MaxIntensity);
            // 1234 was written only before the second save, so the reload read the replaced file.
            Assert.Equal(1234, TestEnv.Pixel(back, 0, 0));
            // Star pixels may be fractional and the file holds them rounded, so the original is
            // rounded before comparing.
            Assert.Equal(System.Math.Round(TestEnv.Pixel(image, 12, 9)), TestEnv.Pixel(back, 12, 9));
            Assert.Equal(2.5, back.theStats.Exposure);
            Assert.Equal(3, back.theStats.numStacked);
            Assert.Equal(-4.5, back.theStats.temperature);
            Assert.Equal("Test cam", back.theStats.camera);
        }

        [Fact]
        public void ValuesOutside16BitsSaveEveryRow()
        {
            TestEnv.Fresh();
            var image = new ValvinexImage(10, 6, 10);
            // Negative values have to come back too: -3 sits in the first row and 1234 in the
            // last, so both ends of the image are checked.
            TestEnv.SetPixel(image, 2, 0, -3);
            TestEnv.SetPixel(image, 7, 5, 1234);
            string file = Path.Combine(TestEnv.Root, "images", "signed.fts");
            Assert.Equal(0, image.SaveToFile(file, ValvinexImage.FileType.Fits));

            var back = new ValvinexImage(file);
            Assert.Equal(-3, TestEnv.Pixel(back, 2, 0));
            Assert.Equal(1234, TestEnv.Pixel(back, 7, 5));
            // Saving into a folder that doesn't exist returns nonzero rather than throwing.
            Assert.NotEqual(0, image.SaveToFile(Path.Combine(TestEnv.Root, "missing", "signed.fts"), ValvinexImage.FileType.Fits));
        }

        [Fact]
        public void ColourImageSavesThreePlanesAndOpensAsColour()
        {
            TestEnv.Fresh();
            var image = TestEnv.Star(8, 6, 3, 3);
            // An 8-bit range and the colour flag are set before saving as three planes, so the
            // reload comes back as colour with 255.
            image.MaxIntensity = 255;
            image.IsColor = true;
            unsafe
            {
                ((double*)image.ImageDataRed)[5] = 200;
                ((double*)image.ImageDataBlue)[5] = 50;
            }
            string file = Path.Combine(TestEnv.Root, "images", "colour.fts");
            Assert.Equal(0, image.SaveToFile(file, ValvinexImage.FileType.Fits3P));

            var back = new ValvinexImage(file);
            Assert.True(back.IsColor);
            Assert.Equal(255, back.MaxIntensity);
            unsafe
            {
                Assert.Equal(200, ((double*)back.ImageDataRed)[5]);
                Assert.Equal(50, ((double*)back.ImageDataBlue)[5]);
                // Index 5 is pixel (5,0) in the reloaded image, whose pitch equals its width. The
                // weights give 0.299 × 200 + 0.114 × 50 = 59.8 + 5.7 = 65.5, so that pixel's green
                // adds nothing.
                Assert.Equal(0.299 * 200 + 0.114 * 50, TestEnv.Pixel(back, 5, 0), 6);
            }
        }

        [Fact]
        public void MissingFileThrowsFormatException()
        {
            // Opening a file that doesn't exist throws FormatException.
            Assert.Throws<System.FormatException>(() => new ValvinexImage(Path.Combine(TestEnv.Root, "none.fts")));
        }

        [Fact]
        public void SettingsSurviveToANewInstance()
        {
            var us = TestEnv.Fresh();
            us.Exposure = 0.25;
            us.SetValue("cam_Gain", "0.750");
            var next = new UserSettings();
            Assert.Equal(0.25, next.Exposure);
            Assert.Equal("0.750", next.GetValue("cam_Gain"));
            // A key that was never set reads back as null.
            Assert.Null(next.GetValue("never set"));
            // DarkDir defaults to a darks folder under the test root.
            Assert.Equal(Path.Combine(TestEnv.Root, "darks"), next.DarkDir);
        }
    }
}
