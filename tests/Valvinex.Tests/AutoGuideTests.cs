/*
 * Drives AutoGuide through calibration and guiding against a simulated sky. The sky reads the
 * guide pulses the code prints to the console and moves a one-pixel star to match. Each step feeds
 * a frame and then parses the new console text, so the star's position reflects every pulse before
 * the next frame. The test checks the order of calibration states. It then checks that a
 * three-pixel drift along one axis gets a pulse of the right direction and length on that axis
 * only.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Valvinex.Imaging;
using Valvinex.ScopeConnect;
using Xunit;

namespace Valvinex.Tests
{
    public class AutoGuideTests
    {
        /// <summary>
        /// A sky whose star moves as the mount's guide pulses move it: east and north move it
        /// one pixel for every secPerPix seconds of pulse along +x and +y.
        /// </summary>
        private class Sky
        {
            public double X = 40, Y = 40;
            /// <summary>
            /// Seconds of pulse per pixel. The pixel angle 0.0074 / 1000 radians is turned into
            /// arcseconds by 180/π × 3600 and divided by 15, about 0.102 s. That is the same pixel
            /// size and focal length the test gives AutoGuide, so calibration should find the same
            /// scale.
            /// </summary>
            public const double SecPerPix = 2 * 0.0037 / 1000 * (180 / Math.PI) * 3600 / 15;
            /// <summary>
            /// The constructor sends all Console output here. read is the offset already parsed, so
            /// each Pulses call sees only text written since the last call.
            /// </summary>
            private readonly StringWriter output = new StringWriter();
            private int read;

            public Sky() { Console.SetOut(output); }

            public string Pulses()
            {
                string text = output.ToString().Substring(read);
                read += text.Length;
                foreach (Match m in Regex.Matches(text, @"Guide (\w+) (\d+) ms, (\w+) (\d+) ms"))
                {
                    // Example: "Guide north 305 ms, west 0 ms" adds 0.305 / 0.102, about 3 pixels,
                    // to Y and nothing to X. Any word other than north or east counts as the
                    // negative direction.
                    Y += (m.Groups[1].Value == "north" ? 1 : -1) * int.Parse(m.Groups[2].Value) / 1000.0 / SecPerPix;
                    X += (m.Groups[3].Value == "east" ? 1 : -1) * int.Parse(m.Groups[4].Value) / 1000.0 / SecPerPix;
                }
                return text;
            }

            /// <summary>A one-pixel star, so its centroid is a whole pixel.</summary>
            public ValvinexImage Frame()
            {
                var image = new ValvinexImage(100, 100, 100);
                image.math(ValvinexImage.mathType.Copy, 1000);
                // The position is rounded, so fractional moves only show once they pass half a
                // pixel.
                TestEnv.SetPixel(image, (int)Math.Round(X), (int)Math.Round(Y), 21000);
                image.theStats.Exposure = 1;
                return image;
            }
        }

        [Fact]
        public void CalibratesThenPulsesAStarBackTowardTheReference()
        {
            TestEnv.Fresh();
            // Sky redirects Console.Out, so the original writer is kept here and put back in
            // finally even when an assert fails.
            var stdout = Console.Out;
            try
            {
                var sky = new Sky();
                var scope = new Autostar();
                var guide = new AutoGuide { TheScope = scope, Cent = new Centroid(), Roi = new ROI(8, 8, 72, 72, 100, 100) };
                guide.PixSize = 0.0074;
                guide.Fl = 1000;
                guide.CorrGain = 1;
                guide.SerPortNum = 3;
                Assert.Equal(1, guide.InitProcess());   // not connected yet
                using (var answer = new TestEnv.DialogAnswerer())
                    Assert.True(guide.CheckTelescope());
                // CheckTelescope is expected to print the port built from SerPortNum 3. Reading it
                // here also moves Sky's offset past that text.
                Assert.Contains("com3", sky.Pulses());
                Assert.Equal(0, guide.InitProcess());

                var states = new System.Collections.Generic.List<AutoGuide.state>();
                // At most 60 frames. A state is recorded only when it differs from the last one,
                // so the list shows the order of states, not how long each lasted.
                for (int i = 0; i < 60 && !guide.Calibrated; i++)
                {
                    var frame = sky.Frame();
                    guide.ProcessImage(ref frame, null);
                    sky.Pulses();
                    if (states.Count == 0 || states[states.Count - 1] != guide.CurState) states.Add(guide.CurState);
                }
                Assert.True(guide.Calibrated);
                Assert.Equal(new[] { AutoGuide.state.backlash, AutoGuide.state.startCal, AutoGuide.state.waitMov,
                    AutoGuide.state.setCal, AutoGuide.state.yCal, AutoGuide.state.guide }, states.ToArray());
                // In Sky a north pulse moves the star toward +Y, so calibration should find the
                // up/down axis not reversed.
                Assert.False(guide.RevUD);

                foreach (var offset in new[] { new[] { 3.0, 0.0, }, new[] { 0.0, 3.0 } })
                {
                    ValvinexImage frame;
                    for (int i = 0; i < 2; i++)   // a correction, then the frame skipped after it
                    {
                        frame = sky.Frame();
                        guide.ProcessImage(ref frame, null);
                        sky.Pulses();
                    }
                    guide.RefX = guide.Cent.XCentroid;   // a drift along one axis only
                    guide.RefY = guide.Cent.YCentroid;
                    sky.X += offset[0];
                    sky.Y += offset[1];
                    var pulse = Match.Empty;
                    for (int i = 0; i < 3 && !pulse.Success; i++)   // one frame is skipped after a correction
                    {
                        frame = sky.Frame();
                        guide.ProcessImage(ref frame, null);
                        pulse = Regex.Match(sky.Pulses(), @"Guide (\w+) (\d+) ms, (\w+) (\d+) ms");
                    }
                    Assert.True(pulse.Success);
                    // A +x drift must be answered on the axis Sky maps to −x. The other axis may
                    // carry up to 30 ms.
                    int ns = int.Parse(pulse.Groups[2].Value), ew = int.Parse(pulse.Groups[4].Value);
                    if (offset[0] > 0)
                    {
                        Assert.Equal("west", pulse.Groups[3].Value);
                        Assert.InRange(ew, 250, 350);   // 3 pixels at 0.1 s a pixel
                        Assert.InRange(ns, 0, 30);
                    }
                    else
                    {
                        Assert.Equal("south", pulse.Groups[1].Value);
                        Assert.InRange(ns, 250, 350);
                        Assert.InRange(ew, 0, 30);
                    }
                }
            }
            finally { Console.SetOut(stdout); }
        }
    }
}
