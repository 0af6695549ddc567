/*
 * Exercises the imaging pipeline end to end: a FileImager replays FITS files through its raw and
 * processed processor lists and raises OnNewImage, then each processor (Stats, Histogram,
 * Centroid, Focus, KernelFilter, ShftAndComb, TimeLaps) is checked on synthetic frames with
 * hand-computed results. Processors take the image by ref, so a processor may swap it for a new
 * object or set it to null to drop the frame, and several tests assert on exactly that. TestEnv
 * supplies a fresh folder, star frames and pixel access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
    /// <summary>
    /// Each test builds its own images and processors; only the imager tests touch the shared
    /// folder reset by TestEnv.Fresh.
    /// </summary>
    public class PipelineTests
    {
        [Fact]
        public void FileImagerPlaysFilesThroughProcessorsThenSendsNull()
        {
            // Resets the test folder so that the images subfolder the files are saved into starts
            // out empty.
            TestEnv.Fresh();
            var files = new List<string>();
            for (int i = 0; i < 2; i++)
            {
                // Two 20 by 10 star frames, the star at x 5 in the first and x 10 in the second.
                var image = TestEnv.Star(20, 10, 5 + i * 5, 5);
                files.Add(Path.Combine(TestEnv.Root, "images", "play" + i + ".fts"));
                Assert.Equal(0, image.SaveToFile(files[i], ValvinexImage.FileType.Fits));
            }
            var imager = new FileImager { FileList = files.ToArray() };
            var stats = new Stats();
            imager.TheImageProcessorList = new ArrayList { stats };
            var seen = new List<ImageEventArgs>();
            var done = new ManualResetEvent(false);
            // The handler records every event; a null argument marks the end of the file list and
            // releases the wait below.
            imager.OnNewImage += (s, e) => { seen.Add(e); if (e == null) done.Set(); };

            Assert.Equal(AImager.ErrorCode.NoError, imager.InitImager(null));
            imager.BeginImaging(false);
            Assert.True(done.WaitOne(10000));

            // Two frames plus the closing null event, so seen[2] is the terminator and seen[1] is
            // the second image.
            Assert.Equal(3, seen.Count);
            Assert.Equal(20, seen[1].theImage.Width);
            Assert.Null(seen[2]);
            // Stats holds the figures from the last frame it processed, here the second file.
            Assert.Equal(21000, stats.MaxValue);
            Assert.Equal(AImager.ImagerStatusType.Idle, imager.ImagerStatus);
        }

        [Fact]
        public void StatsOverImageAndRoi()
        {
            var image = new ValvinexImage(4, 4, 4);
            // Pixel values 0 to 15 in row order, so pixel (x, y) holds 4y + x.
            for (int i = 0; i < 16; i++) TestEnv.SetPixel(image, i % 4, i / 4, i);
            var stats = new Stats();
            stats.ProcessImage(ref image, null);
            Assert.Equal(15, stats.MaxValue);
            Assert.Equal(0, stats.MinValue);
            Assert.Equal(7.5, stats.Avg, 6);
            // The squared deviations from 7.5 sum to 340; dividing by 15 (n - 1, not n) gives the
            // sample deviation Stats is expected to report.
            Assert.Equal(Math.Sqrt(340.0 / 15), stats.StdDev, 6);

            // This ROI covers columns and rows 1 and 2 only, holding 5, 6, 9 and 10, so the end
            // coordinates are exclusive.
            stats.ProcessImage(ref image, new ROI(1, 1, 3, 3, 4, 4));
            Assert.Equal(10, stats.MaxValue);
            Assert.Equal(5, stats.MinValue);
            Assert.Equal(7.5, stats.Avg, 6);
        }

        [Fact]
        public void CentroidFindsStarAndSkipsRepeatedFrame()
        {
            var image = TestEnv.Star(40, 30, 20.3, 15.7);
            var centroid = new Centroid();
            centroid.ProcessImage(ref image, null);
            Assert.Equal(20.3, centroid.XCentroid, 1);
            Assert.Equal(15.7, centroid.YCentroid, 1);
            Assert.True(centroid.Quality > 0);

            var moved = TestEnv.Star(40, 30, 10, 10);
            // The ROI limits the search to the area around the moved star at (10, 10).
            centroid.ProcessImage(ref moved, new ROI(5, 5, 15, 15, 40, 40));
            Assert.Equal(10, centroid.XCentroid, 1);
            // Processing the original again makes it the previous frame, so the identical copy
            // next has a matching checksum.
            centroid.ProcessImage(ref image, null);
            var same = TestEnv.Star(40, 30, 20.3, 15.7);
            centroid.ProcessImage(ref same, null);   // same checksum as the frame before: kept
            Assert.Equal(20.3, centroid.XCentroid, 1);
        }

        [Fact]
        public void KernelFilterChangesEdgeAndKeepsFlatArea()
        {
            var image = new ValvinexImage(10, 10, 10);
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 10; x++) TestEnv.SetPixel(image, x, y, x < 5 ? 100 : 200);
            // EdgeEnhanceMed with the second argument 1; InitProcess is called before the first
            // frame.
            var filter = new KernelFilter(KernelFilter.filterType.EdgeEnhanceMed, 1);
            filter.InitProcess();
            var original = image;
            filter.ProcessImage(ref image, null);
            // The filter returns a new image object through the ref parameter instead of writing
            // into the input.
            Assert.NotSame(original, image);
            Assert.Equal(100, TestEnv.Pixel(image, 2, 5));
            // Across the step from 100 to 200 the last dark column drops to 0 and the first bright
            // column rises to 300, while the flat area and the border column keep 100.
            Assert.Equal(0, TestEnv.Pixel(image, 4, 5));
            Assert.Equal(300, TestEnv.Pixel(image, 5, 5));
            Assert.Equal(100, TestEnv.Pixel(image, 0, 5));
        }

        [Fact]
        public void HistogramTableAndFreshMeanForEachImage()
        {
            var image = new ValvinexImage(10, 10, 10);
            // Ninety pixels of 1000 and ten of 60000, so the two values land in separate slots.
            for (int i = 0; i < 100; i++) TestEnv.SetPixel(image, i % 10, i / 10, i < 90 ? 1000 : 60000);
            var histo = new Histogram();
            histo.ProcessImage(ref image, null);
            // The slot index is the value divided by 256, truncated: 1000 gives 3 and 60000 gives
            // 234.
            Assert.Equal(90, histo.MonoTable[3]);
            Assert.Equal(10, histo.MonoTable[234]);
            Assert.Equal(90, histo.MaxSlotValue);
            Assert.Equal(1000, histo.MinMonoTableValue);
            Assert.Equal(60000, histo.MaxMonoTableValue);
            // Avg and StdDev are taken over slot indices, not raw values: (90·3 + 10·234) / 100 =
            // 26.1.
            Assert.Equal(26.1, histo.Avg, 6);
            // Population variance: (90·9 + 10·54756) / 100 − 26.1² = 5483.7 − 681.21 = 4802.49.
            Assert.Equal(Math.Sqrt(4802.49), histo.StdDev, 6);

            var flat = new ValvinexImage(10, 10, 10);
            flat.math(ValvinexImage.mathType.Copy, 1000);
            // The 5 by 5 ROI holds 25 pixels of 1000, all in slot 3; results from the first image
            // must not carry over.
            histo.ProcessImage(ref flat, new ROI(0, 0, 5, 5, 10, 10));
            Assert.Equal(3, histo.Avg, 6);
            Assert.Equal(0, histo.StdDev, 6);
            Assert.Equal(25, histo.MaxSlotValue);
        }

        /// <summary>
        /// Returns a 5 by 5 box-averaged copy; near the borders only in-bounds neighbours are
        /// counted, so a corner averages 9 pixels and an edge pixel 15.
        /// </summary>
        private static ValvinexImage blurred(ValvinexImage image)
        {
            var copy = new ValvinexImage(image.Width, image.Height, image.Width);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    double sum = 0;
                    int n = 0;
                    for (int j = -2; j <= 2; j++)
                        for (int i = -2; i <= 2; i++)
                            if (x + i >= 0 && y + j >= 0 && x + i < image.Width && y + j < image.Height) { sum += TestEnv.Pixel(image, x + i, y + j); n++; }
                    TestEnv.SetPixel(copy, x, y, sum / n);
                }
            return copy;
        }

        [Fact]
        public void FocusRanksSharpAboveBlurredAndAverages()
        {
            var sharp = TestEnv.Star(40, 40, 20, 20);
            var soft = blurred(sharp);
            var focus = new Focus();
            focus.ProcessImage(ref sharp, null);
            double v1 = focus.FocusValue;
            focus.ProcessImage(ref soft, null);
            double v2 = focus.FocusValue;
            // The sharp frame must score more than twice the blurred one; both values are printed
            // if it fails.
            Assert.True(v1 > v2 * 2, v1 + " " + v2);
            // AvgFocusValue is the running mean of every FocusValue computed so far, here two
            // frames.
            Assert.Equal((v1 + v2) / 2, focus.AvgFocusValue, 6);
        }

        [Fact]
        public void ShiftAndCombineStacksShiftedFramesAndRejectsBlurred()
        {
            Func<double, double, ValvinexImage> frame = (x, y) =>
            {
                var f = TestEnv.Star(60, 60, x, y);
                f.theStats.Exposure = 1;
                return f;
            };
            // The ROI is the search area for the star used to align frames.
            var sc = new ShftAndComb(new ROI(20, 20, 40, 40, 60, 60));
            sc.InitProcess();
            var first = frame(30.4, 30.4);
            var image = first;
            sc.ProcessImage(ref image, null);
            // The first frame becomes the reference and counts as one stacked image.
            Assert.Equal(1, sc.ImageCount);
            foreach (var shift in new[] { new[] { 2.0, 1.0 }, new[] { -1.0, 2.0 } })
            {
                image = frame(30.4 + shift[0], 30.4 + shift[1]);
                sc.ProcessImage(ref image, null);
                // Accepted frames come back as the running stack, not as null.
                Assert.NotNull(image);
            }
            Assert.Equal(3, sc.ImageCount);
            Assert.Equal(3, image.theStats.numStacked);
            // Pixel (50, 50) keeps its single-frame value of 1000 after three frames, so the stack
            // is averaged.
            Assert.Equal(1000, TestEnv.Pixel(image, 50, 50), 3);   // the mean, not the sum
            var centroid = new Centroid();
            centroid.ProcessImage(ref image, null);
            // Frames are shifted back by whole pixels with the fraction dropped, so the stacked
            // star stays within a pixel of 30.4.
            Assert.InRange(centroid.XCentroid, 29.4, 31.4);   // shifts are whole pixels, truncated
            Assert.InRange(centroid.YCentroid, 29.4, 31.4);

            image = blurred(frame(30.4, 30.4));
            image.theStats.Exposure = 1;
            sc.ProcessImage(ref image, null);
            // The blurred frame is rejected: the ref image is set to null and the count stays at
            // 3.
            Assert.Null(image);
            Assert.Equal(3, sc.ImageCount);
        }

        [Fact]
        public void ShiftAndCombineAlignsOnASuppliedCentroidAndOnADarkSpot()
        {
            var cent = new Centroid();
            // Without a ROI, alignment relies on the supplied Centroid, which the loop updates
            // before each frame.
            var sc = new ShftAndComb { Cent = cent };   // no ROI: the caller moves the centroid
            ValvinexImage image = null;
            foreach (var at in new[] { new[] { 30.4, 30.4 }, new[] { 34.4, 33.4 }, new[] { 27.4, 34.4 } })
            {
                image = TestEnv.Star(60, 60, at[0], at[1]);
                image.theStats.Exposure = 1;
                cent.ProcessImage(ref image, null);
                sc.ProcessImage(ref image, null);
            }
            Assert.Equal(3, sc.ImageCount);
            var check = new Centroid();
            check.ProcessImage(ref image, null);
            Assert.InRange(check.XCentroid, 29.4, 31.4);
            Assert.InRange(check.YCentroid, 29.4, 31.4);

            sc = new ShftAndComb(new ROI(20, 20, 40, 40, 60, 60)) { DarkSpot = true };
            foreach (var at in new[] { new[] { 30.4, 30.4 }, new[] { 33.4, 32.4 }, new[] { 28.4, 33.4 } })
            {
                // A negative amplitude of −900 gives a dark spot, which DarkSpot mode aligns on.
                image = TestEnv.Star(60, 60, at[0], at[1], -900);
                image.theStats.Exposure = 1;
                sc.ProcessImage(ref image, null);
            }
            Assert.Equal(3, sc.ImageCount);
            // Inverse makes the check centroid look for the dark spot rather than a bright star.
            check = new Centroid { Inverse = true };
            check.ProcessImage(ref image, new ROI(20, 20, 40, 40, 60, 60));   // inside the edges the shifts leave short
            Assert.InRange(check.XCentroid, 29.4, 31.4);
            Assert.InRange(check.YCentroid, 29.4, 31.4);
        }

        [Fact]
        public void TimeLapsNullsFramesWhileWaiting()
        {
            var list = new ArrayList();
            // The same list is passed in and also holds the TimeLaps itself.
            var laps = new TimeLaps(TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.Zero, list);
            list.Add(laps);
            var image = new ValvinexImage(2, 2, 2);
            var frame = image;
            laps.ProcessImage(ref frame, null);
            // The first frame passes through unchanged as the same object.
            Assert.Same(image, frame);
            Thread.Sleep(5);
            laps.ProcessImage(ref frame, null);
            // After the short sleep the second frame moves TimeLaps into the wait state.
            Assert.Equal(TimeLaps.state.wait, laps.CurState);
            laps.ProcessImage(ref frame, null);
            // While waiting, the frame is dropped by setting the ref image to null.
            Assert.Null(frame);

            // in an imager's raw list, a dropped frame reaches no later processor and no event
            TestEnv.Fresh();
            string file = Path.Combine(TestEnv.Root, "images", "lapse.fts");
            TestEnv.Star(20, 10, 5, 5).SaveToFile(file, ValvinexImage.FileType.Fits);
            // Four copies of one file, so every frame is identical and only TimeLaps decides which
            // get through.
            var imager = new FileImager { FileList = new[] { file, file, file, file } };
            imager.TheRawImageProcessorList = new ArrayList { new TimeLaps(TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.Zero, list) };
            var histo = new Histogram();
            imager.TheImageProcessorList = new ArrayList { histo };
            var seen = new List<ImageEventArgs>();
            var done = new ManualResetEvent(false);
            imager.OnNewImage += (s, e) => { seen.Add(e); if (e == null) done.Set(); };
            imager.InitImager(null);
            imager.BeginImaging(false);
            Assert.True(done.WaitOne(10000));
            // Two frames get through and two are dropped, so the events are two images plus the
            // closing null.
            Assert.Equal(3, seen.Count);
            Assert.NotNull(seen[1].theImage);
            // Histogram in the processed list still received the frames that passed.
            Assert.NotNull(histo.LastImage);
        }

        [Fact]
        public void CollectionsKeepImagesAndRejectOtherValues()
        {
            var images = new ValvinexImageCollection();
            var a = new ValvinexImage(2, 2, 2);
            images.Add("a", a);
            // A second Add with an existing key is ignored: the first image stays, and no
            // exception is thrown.
            images.Add("a", new ValvinexImage(3, 3, 3));
            Assert.Same(a, images["a"]);
            // Through the non-generic IDictionary interface, a value that is not an image raises
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => ((IDictionary)images).Add("b", "not an image"));
            images.Remove("a");
            Assert.False(images.Contains("a"));

            var pipeline = new ImageProcessingCollection("Guide") { new Stats(), new Histogram() };
            // The collection's ToString returns the name given to its constructor.
            Assert.Equal("Guide", pipeline.ToString());
            Assert.Equal(2, pipeline.Count);
        }
    }
}
