/*
 * Tests dark-frame handling and continuous saving. Noisy dark frames with one hot pixel are played
 * through a FileImager into TakeDarks. The averaged dark it writes is then found and subtracted by
 * DarkSub. When no dark matches, subtraction must turn off and leave the frame unchanged.
 * ContinSave must number series and frames, create subfolders and honour its single-file options.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
    public class DarkTests
    {
        /// <summary>
        /// Each pixel is level plus 0–19 of noise from a fixed seed, so runs repeat. Pixel (3,4) is
        /// 5000 brighter: for level 300 it is about 5300 to 5319.
        /// </summary>
        private static string[] darkFrames(int count, double level)
        {
            var files = new string[count];
            var rnd = new Random(7);
            for (int i = 0; i < count; i++)
            {
                var image = new ValvinexImage(16, 12, 16);
                for (int y = 0; y < 12; y++)
                    for (int x = 0; x < 16; x++) TestEnv.SetPixel(image, x, y, level + rnd.Next(0, 20) + (x == 3 && y == 4 ? 5000 : 0));
                image.theStats.Exposure = 1;
                files[i] = Path.Combine(TestEnv.Root, "images", "raw" + i + ".fts");
                image.SaveToFile(files[i], ValvinexImage.FileType.Fits);
            }
            return files;
        }

        [Fact]
        public void TakeDarksWritesAveragedDarkThatDarkSubRemoves()
        {
            var us = TestEnv.Fresh();
            var imager = new FileImager { FileList = darkFrames(3, 300) };
            imager.InitImager(null);
            var take = new TakeDarks(imager, 1, 1, 3) { ImagerName = imager.Name };
            ImageEventArgs completed = null;
            take.OnProcessComplete += (s, e) => completed = e;
            imager.TheImageProcessorList = new ArrayList { take };
            var done = new ManualResetEvent(false);
            // A null event marks the end of the file list, which is how the test knows every frame
            // was played.
            imager.OnNewImage += (s, e) => { if (e == null) done.Set(); };
            Assert.Equal(0, take.InitProcess());
            imager.BeginImaging(false);
            Assert.True(done.WaitOne(10000));

            Assert.NotNull(completed);
            var darks = Directory.GetFiles(us.DarkDir);
            // The three frames produce exactly one dark, and its name starts with the imager's
            // name followed by Dark.
            Assert.Equal(new[] { "Image FilesDark0001.0_+00.0_.fts" }, darks.Select(Path.GetFileName).ToArray());
            var dark = new ValvinexImage(darks[0]);
            // The stack count shows all three frames went into the average.
            Assert.Equal(3, dark.theStats.numStacked);
            Assert.InRange(TestEnv.Pixel(dark, 3, 4), 4980, 5020);   // the darkest pixel made zero

            File.WriteAllText(Path.Combine(us.DarkDir, imager.Name + "Dark.fts"), "");   // too short to hold an exposure
            var sub = new DarkSub { ImagerName = imager.Name, ImagerTemp = 0 };
            var frame = new ValvinexImage(imager.FileList[0]);
            double before = TestEnv.Pixel(frame, 3, 4);
            sub.ProcessImage(ref frame, null);
            Assert.True(sub.DarkFound);
            // The frame's hot pixel loses about 5000, so the averaged dark was used and the empty
            // file was passed over.
            Assert.InRange(TestEnv.Pixel(frame, 3, 4), before - 5020, before - 4980);

            // a second run on frames of another size makes a new dark and keeps the first one
            var first = completed.theImage;
            var star = Path.Combine(TestEnv.Root, "images", "star.fts");
            TestEnv.Star(20, 10, 5, 5).SaveToFile(star, ValvinexImage.FileType.Fits);
            // Three copies of a 20×10 star frame give the second run a different size from the
            // first run's 16×12.
            imager.FileList = new[] { star, star, star };
            done.Reset();
            Assert.Equal(0, take.InitProcess());
            imager.BeginImaging(false);
            Assert.True(done.WaitOne(10000));
            // The earlier completed image keeps its old width and hot pixel, so the new run made a
            // fresh image instead of writing into the one already handed out.
            Assert.Equal(20, completed.theImage.Width);
            Assert.Equal(16, first.Width);
            Assert.InRange(TestEnv.Pixel(first, 3, 4), 4980, 5020);
        }

        [Fact]
        public void DarkSubTurnsOffWhenNoDarkMatches()
        {
            TestEnv.Fresh();
            var sub = new DarkSub { ImagerName = "Nobody" };
            var frame = TestEnv.Star(8, 8, 4, 4);
            frame.theStats.Exposure = 5;
            double before = TestEnv.Pixel(frame, 4, 4);
            // DialogAnswerer answers the message shown when no dark matches, so the test doesn't
            // wait on it.
            using (var answer = new TestEnv.DialogAnswerer())
                sub.ProcessImage(ref frame, null);
            Assert.False(sub.DarkFound);
            Assert.Equal(before, TestEnv.Pixel(frame, 4, 4));
        }

        [Fact]
        public void ContinSaveWritesNumberedFilesIntoImageDirAndSubfolder()
        {
            var us = TestEnv.Fresh();
            var image = TestEnv.Star(8, 8, 4, 4);
            var save = new ContinSave("run", ValvinexImage.FileType.Fits, false);
            save.ProcessImage(ref image, null);
            save.ProcessImage(ref image, null);
            // Each ContinSave instance takes the next series number and each frame the next frame
            // number. Two frames give run1-1 and run1-2, and a second instance gives run2-1.
            Assert.True(File.Exists(Path.Combine(us.ImageDir, "run1-1.fts")));
            Assert.True(File.Exists(Path.Combine(us.ImageDir, "run1-2.fts")));

            var again = new ContinSave("run", ValvinexImage.FileType.Fits, false);
            again.ProcessImage(ref image, null);
            Assert.True(File.Exists(Path.Combine(us.ImageDir, "run2-1.fts")));

            // The part before the backslash names a subfolder of ImageDir. With the third argument
            // true, two frames leave only m421.fts, with no frame suffix.
            var sub = new ContinSave("night\\m42", ValvinexImage.FileType.Fits3P, true);
            sub.ProcessImage(ref image, null);
            sub.ProcessImage(ref image, null);
            Assert.Equal(new[] { "m421.fts" }, Directory.GetFiles(Path.Combine(us.ImageDir, "night")).Select(Path.GetFileName).ToArray());

            // Several folder levels are created as needed.
            new ContinSave("2024\\jan\\m31", ValvinexImage.FileType.Fits, false).ProcessImage(ref image, null);
            Assert.True(File.Exists(Path.Combine(us.ImageDir, "2024", "jan", "m311-1.fts")));

            // With the fourth argument true, the file keeps the bare name, with no series or frame
            // number.
            new ContinSave("still", ValvinexImage.FileType.Fits, false, true).ProcessImage(ref image, null);
            Assert.True(File.Exists(Path.Combine(us.ImageDir, "still.fts")));
        }
    }
}
