/*
 * Tests the DSI imager on the test driver. It covers a colour capture with its stats, settings
 * kept across instances, stopping and aborting live capture, reconnecting, the settings dialog,
 * auto adjustment, dark subtraction during capture, and the photon transfer test with its prompts
 * and result file. Small helpers open a DSI with a short exposure, capture one frame, run a
 * processor in continuous capture until it reports done, and poll until the imager is idle. Every
 * capture helper ends with the imager idle, so the next step can start a new capture.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
    public class DsiTests
    {
        /// <summary>An open DSI on the stand-in with a short exposure.</summary>
        private static DSI open()
        {
            var dsi = new DSI();
            // InitImager on device "0" must succeed, and the 0.01 s exposure keeps every capture
            // quick.
            Assert.Equal(AImager.ErrorCode.NoError, dsi.InitImager("0"));
            dsi.ExposureTime = 0.01;
            return dsi;
        }

        private static ValvinexImage captureOne(AImager imager)
        {
            ValvinexImage got = null;
            var done = new ManualResetEvent(false);
            // The handler is removed after the frame, so later captures don't overwrite got or set
            // an event no one waits for.
            AImager.ImageHandler handler = (s, e) => { got = e.theImage; done.Set(); };
            imager.OnNewImage += handler;
            imager.BeginImaging(false);
            Assert.True(done.WaitOne(20000));
            imager.OnNewImage -= handler;
            waitIdle(imager);
            return got;
        }

        /// <summary>Captures continuously with the processor in the list until it reports done.</summary>
        private static void runUntilComplete(AImager imager, IImageProcessable processor)
        {
            var done = new ManualResetEvent(false);
            // Completion only sets the event. The capture is stopped afterwards, here on the test
            // thread.
            processor.OnProcessComplete += (s, e) => done.Set();
            imager.TheImageProcessorList = new ArrayList { processor };
            imager.BeginImaging(true);
            Assert.True(done.WaitOne(60000));
            imager.StopImaging();
            waitIdle(imager);
        }

        private static void waitIdle(AImager imager)
        {
            // Polls up to 500 × 10 ms, about 5 s, then asserts Idle, so a stuck imager fails here
            // rather than in a later step.
            for (int i = 0; i < 500 && imager.ImagerStatus != AImager.ImagerStatusType.Idle; i++) Thread.Sleep(10);
            Assert.Equal(AImager.ImagerStatusType.Idle, imager.ImagerStatus);
        }

        [Fact]
        public void CapturesColourFrameWithStats()
        {
            TestEnv.Fresh();
            var dsi = open();
            try
            {
                Assert.True(dsi.IsColor);
                Assert.Equal("ICX404AK", dsi.CCDNumber);
                Assert.NotEqual(0UL, dsi.SerialNum);
                var image = captureOne(dsi);
                Assert.True(image.IsColor);
                Assert.Equal(646, image.Width);   // 508 pixels widened by the horizontal scale
                Assert.Equal(488, image.Height);
                Assert.Equal(0.01, image.theStats.Exposure);
                Assert.Equal(1, image.theStats.numStacked);
                Assert.Equal(dsi.dsi.Temp, image.theStats.temperature);   // kept with no temperature handler
                Assert.Equal("DSI-" + dsi.Name, image.theStats.camera);
                unsafe
                {
                    double* r = (double*)image.ImageDataRed, b = (double*)image.ImageDataBlue;
                    double sumR = 0, sumB = 0;   // around the brightest star, which is reddish
                    // The 7×7 box, x 190–196 and y 143–149, holds 49 pixels. Red must therefore
                    // exceed blue by more than 100 a pixel on average.
                    for (int y = 143; y <= 149; y++)
                        for (int x = 190; x <= 196; x++) { sumR += r[x + y * image.Pitch]; sumB += b[x + y * image.Pitch]; }
                    Assert.True(sumR > sumB + 49 * 100, sumR + " " + sumB);
                }
            }
            finally { dsi.Dispose(); }
        }

        [Fact]
        public void NameAndGainSurviveToANewInstance()
        {
            TestEnv.Fresh();
            var dsi = open();
            dsi.Name = "Backyard";
            // Name is set before Gain, so the saved gain key uses the new name, Backyard_Gain.
            dsi.Gain = 0.5;
            dsi.Dispose();

            var next = open();
            try
            {
                Assert.Equal("Backyard", next.Name);
                // Gain reads back in 63 steps: 0.5 gives 31, returned as 31/63. The stored text
                // keeps the value as set, 0.500.
                Assert.Equal(31 / 63.0, next.Gain, 6);
                Assert.Equal("0.500", new UserSettings().GetValue("Backyard_Gain"));
            }
            finally { next.Dispose(); }
        }

        [Fact]
        public void LiveCaptureStopsOnStopAndAbort()
        {
            TestEnv.Fresh();
            var dsi = open();
            try
            {
                int frames = 0;
                dsi.OnNewImage += (s, e) => Interlocked.Increment(ref frames);
                dsi.BeginImaging(true);
                for (int i = 0; i < 2000 && frames < 2; i++) Thread.Sleep(10);
                Assert.True(frames >= 2);
                dsi.StopImaging();
                waitIdle(dsi);

                dsi.BeginImaging(true);
                Thread.Sleep(100);
                // AbortImaging leaves the imager Idle at once, with no polling needed, unlike
                // StopImaging above.
                Assert.Equal(AImager.ErrorCode.NoError, dsi.AbortImaging());
                Assert.Equal(AImager.ImagerStatusType.Idle, dsi.ImagerStatus);
                int after = frames;
                Thread.Sleep(200);
                Assert.Equal(after, frames);

                // The helper's count past a raw processor that drops frames is expected to be 2,
                // the same as for CMos.
                Assert.Equal(2, TestEnv.FramesPastADroppingRawProcessor(dsi));

                dsi.disconnect();
                using (new TestEnv.DialogAnswerer())
                {
                    // After disconnect, InitImager on the same device must work again.
                    // DialogAnswerer takes any message shown on the way, and a capture shows the
                    // link works.
                    Assert.Equal(AImager.ErrorCode.NoError, dsi.InitImager("0"));   // reconnects
                    captureOne(dsi);
                }
            }
            finally { dsi.Dispose(); }
        }

        [Fact]
        public void SettingsDialogShowsAndChangesTheImager()
        {
            TestEnv.Fresh();
            var dsi = open();
            var owner = new Form();
            try
            {
                // A frame is captured first, so the colour and auto controls have a last frame to
                // redraw and balance.
                captureOne(dsi);
                dsi.ControlDialog(owner);
                // ControlDialog returns with the dialog still open, so it's found among the open
                // forms. find searches nested controls and expects exactly one match.
                var dialog = Application.OpenForms.OfType<DSIControlDialog>().Single();
                Func<string, Control> find = name => dialog.Controls.Find(name, true).Single();
                Assert.Equal(dsi.Name, find("nameTextBox").Text);
                // The serial number is shown in hexadecimal below a "Ser#" line.
                Assert.Equal(string.Format("Ser#\n{0:x}", dsi.SerialNum), find("serialNumLabel").Text);

                int sent = 0;
                // Counts frames sent after the colour changes, which redraw the last frame.
                dsi.OnNewImage += (s, e) => sent++;
                ((RadioButton)find("algorithmRadioButton1")).Checked = true;
                Assert.Equal(ValvinexImage.mathType.ColorHoot, dsi.ColorAlg);
                ((RadioButton)find("colorPresetRadioButton1")).Checked = true;
                Assert.Equal(0.83, dsi.RedGreenScl);
                Assert.Equal(0.63, dsi.BlueGreenScl);
                Assert.True(sent > 0);   // the last frame is redrawn with the new balance
                // The label shows the red scale as a whole percentage, 0.83 as 83.
                Assert.Equal("Red:83", find("redLabel").Text);

                ((CheckBox)find("highGainCheckBox")).Checked = !dsi.HighGain;
                Assert.True(dsi.HighGain);
                // Turning high gain on also writes the PRS register, which is read back from the
                // driver here.
                Assert.Equal(88u, dsi.dsi.GetAdRegister(Dsi.DsiAdRegister.PRS));
                ((NumericUpDown)find("darkDeltaNumericUpDown")).Value = 2.5m;
                Assert.Equal(2.5, dsi.DarkTempDelta);
                find("nameTextBox").Text = "Porch";
                Assert.Equal("Porch", dsi.Name);

                ((Button)find("autoButton")).PerformClick();   // idle: balances the last frame now
                Assert.NotEqual(0.83, dsi.RedGreenScl);
                var hue = (TrackBar)find("colorShiftTrackBar");
                var sat = (TrackBar)find("satTrackBar");
                hue.Value = 5;
                sat.Value = 10;
                // Setting Value from code doesn't raise Scroll. The protected OnScroll is
                // therefore called by reflection so the dialog's Scroll handlers run and save the
                // positions.
                var scroll = typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance);
                scroll.Invoke(hue, new object[] { EventArgs.Empty });   // as a user's drag raises it
                scroll.Invoke(sat, new object[] { EventArgs.Empty });
                // The dialog and imager are disposed, so the reopened instance has to read the
                // slider positions back from the saved settings.
                dialog.Dispose();
                dsi.Dispose();

                dsi = open();   // reopened on the kept settings, it shows the slider positions set before
                dsi.ControlDialog(owner);
                dialog = Application.OpenForms.OfType<DSIControlDialog>().Single();
                Assert.Equal(5, ((TrackBar)find("colorShiftTrackBar")).Value);
                Assert.Equal(10, ((TrackBar)find("satTrackBar")).Value);
                dialog.Dispose();
            }
            finally { owner.Dispose(); dsi.Dispose(); }
        }

        [Fact]
        public void AutoAdjustMovesOffsetAndExposureThenReportsDone()
        {
            TestEnv.Fresh();
            var dsi = open();
            try
            {
                captureOne(dsi);
                var adjust = new AutoAdjust(dsi);
                // InitProcess is expected to return 1 here, and the adjustment still runs until it
                // reports done.
                Assert.Equal(1, adjust.InitProcess());
                runUntilComplete(dsi, adjust);

                // The offset must have moved from its starting 0.5, and the imager must hold the
                // value found, to two decimals.
                Assert.NotEqual(0.5, adjust.Offset);
                Assert.Equal(adjust.Offset, dsi.Offset, 2);
                Assert.InRange(adjust.Exposure, 0.0002, 1);
                Assert.Equal(adjust.Exposure, dsi.ExposureTime);
                var histo = new Histogram();
                var last = adjust.LastImage;
                histo.ProcessImage(ref last, null);
                // The brightest histogram value must reach 70% of full scale, unless the exposure
                // reached 1 s first.
                Assert.True(histo.MaxMonoTableValue >= last.MaxIntensity * 0.7 || adjust.Exposure >= 1);
            }
            finally { dsi.Dispose(); }
        }

        [Fact]
        public void DarkSubtractionWhileCapturingTurnsOffWithoutDark()
        {
            var us = TestEnv.Fresh();
            var dsi = open();
            try
            {
                dsi.ExposureTime = 1;
                var plain = captureOne(dsi);
                double before = plain.calc(ValvinexImage.calcType.avg, ValvinexImage.plainType.luminance);

                // The dark is 508×488, the frame size before the horizontal widening noted above.
                // It is filled with 100, so subtraction should lower the average luminance by
                // about 100.
                var dark = new ValvinexImage(508, 488, 508);
                dark.math(ValvinexImage.mathType.Copy, 100);
                // It is saved in DarkDir under the imager's name, where the capture's dark
                // subtraction looks for it.
                Assert.Equal(0, dark.SaveToFile(Path.Combine(us.DarkDir, dsi.Name + "Dark0001.0_+15.0_.fts"), ValvinexImage.FileType.FitsRaw));
                dsi.DarkSubEnabled = true;
                Assert.True(dsi.DarkSubEnabled);
                double after = captureOne(dsi).calc(ValvinexImage.calcType.avg, ValvinexImage.plainType.luminance);
                Assert.InRange(before - after, 80, 120);

                // With the dark deleted, the next capture shows a message and turns dark
                // subtraction off instead of failing.
                File.Delete(Path.Combine(us.DarkDir, dsi.Name + "Dark0001.0_+15.0_.fts"));
                using (var answer = new TestEnv.DialogAnswerer())
                {
                    captureOne(dsi);
                    Assert.Contains(answer.Seen, s => s.Contains("Dark Subtract turned off"));
                }
                Assert.False(dsi.DarkSubEnabled);
            }
            finally { dsi.Dispose(); }
        }

        [Fact]
        public void PhotonTransferTestPromptsMeasuresAndShowsVerdict()
        {
            TestEnv.Fresh();
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(TestEnv.Root);   // the test writes its results under "C:\\Valvinex Images"
            var dsi = open();
            try
            {
                captureOne(dsi);
                // With the fourth argument 4, InitProcess returns 1. With 5 it returns 0 and the
                // test goes ahead.
                Assert.Equal(1, new PhotonXfer(dsi, 0.5, 4, 1, 3, 20, -10, 10, false).InitProcess());

                var test = new PhotonXfer(dsi, 0.5, 5, 1, 3, 20, -10, 10, false);
                using (var answer = new TestEnv.DialogAnswerer())
                {
                    Assert.Equal(0, test.InitProcess());
                    runUntilComplete(dsi, test);
                    // The prompts ask for the light off and on. The final message carries the gain
                    // line and a PASS or FAIL verdict.
                    Assert.Contains(answer.Seen, s => s.Contains("light OFF"));
                    Assert.Contains(answer.Seen, s => s.Contains("light ON"));
                    Assert.Contains(answer.Seen, s => s.Contains("Gain   = ") && (s.Contains("PASS") || s.Contains("FAIL")));
                }
                // HighGain is off once the test ends.
                Assert.False(dsi.HighGain);
                string results = File.ReadAllText("C:\\Valvinex Images\\Photo Xfer.txt");
                // Takes the first number after "Gain:," in the comma-separated results file.
                var gain = System.Text.RegularExpressions.Regex.Match(results, @"Gain:,([-\d.]+),");
                Assert.True(gain.Success, results);
                Assert.InRange(double.Parse(gain.Groups[1].Value), 0.1, 20);   // electrons a count, finite
            }
            finally { dsi.Dispose(); Directory.SetCurrentDirectory(cwd); }
        }
    }
}
