/*
 * Exercises the CMos imager on the test environment. It opens and lists the imager, then sets
 * gain, offset and exposure. It takes one single-shot capture, then a continuous capture that must
 * deliver changing frames and stop cleanly.
 */
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

namespace Valvinex.Tests
{
    public class CmosTests
    {
        [Fact]
        public void OpensControlsAndCapturesFromTheDriver()
        {
            TestEnv.Fresh();
            var cmos = new CMos();
            try
            {
                Assert.True(cmos.Ready);
                Assert.StartsWith("Ver:1 Rev:0", cmos.Version);
                Assert.Equal(AImager.ImagerStatusType.Closed, cmos.ImagerStatus);
                // Listing the imagers is what moves the status from Closed to Idle.
                Assert.Equal(new[] { "LPI1" }, cmos.ImagerList());
                Assert.Equal(AImager.ImagerStatusType.Idle, cmos.ImagerStatus);
                Assert.Equal(1, new UserSettings().Exposure);

                cmos.Gain = 0.25;
                Assert.Equal(0.25, cmos.Gain);
                cmos.Offset = 0.5;
                // Offset reads back in 255 steps: 0.5 gives 127, returned as 127/255.
                Assert.Equal(127 / 255.0, cmos.Offset, 6);
                cmos.ExposureTime = 0.05;
                Assert.Equal(AImager.ExposureType.Timed, cmos.ExposureSetting);
                Assert.Equal(0.05, cmos.ExposureTime);

                ValvinexImage got = null;
                int frames = 0;
                var first = new ManualResetEvent(false);
                // The handler counts frames with Interlocked and sets first, so the test can wait
                // for the first frame with a timeout.
                cmos.OnNewImage += (s, e) => { got = e.theImage; Interlocked.Increment(ref frames); first.Set(); };
                cmos.BeginImaging(false);
                Assert.True(first.WaitOne(10000));
                Assert.Equal(640, got.Width);
                Assert.Equal(480, got.Height);
                Assert.True(got.IsColor);
                Assert.Equal(255, got.MaxIntensity);
                Assert.Equal("LPI", got.theStats.camera);
                int firstSum = got.CheckSum();

                cmos.BeginImaging(true);
                // Polls up to 1000 × 10 ms, about 10 s, for at least four frames.
                for (int i = 0; i < 1000 && frames < 4; i++) Thread.Sleep(10);
                Assert.True(frames >= 4);
                // A different checksum shows the continuous frames are new data, not the first
                // frame again.
                Assert.NotEqual(firstSum, cmos.CurrentImage.CheckSum());
                cmos.StopImaging();
                for (int i = 0; i < 300 && cmos.ImagerStatus != AImager.ImagerStatusType.Idle; i++) Thread.Sleep(10);
                Assert.Equal(AImager.ImagerStatusType.Idle, cmos.ImagerStatus);
                int after = frames;
                // No new frames in 200 ms after Idle shows that stopping really ended delivery.
                Thread.Sleep(200);
                Assert.Equal(after, frames);

                Assert.Equal(2, TestEnv.FramesPastADroppingRawProcessor(cmos));
            }
            finally { cmos.Dispose(); }
        }
    }
}
