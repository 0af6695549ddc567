using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Valvinex.Imager;
using Valvinex.Imaging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valvinex.Tests
{
    /// <summary>
    /// Points the per-user settings at a fresh folder and gives the tests their dark and image
    /// folders, synthetic images, and a way to answer the dialogs the product shows.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "valvinex-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        /// <summary>Starts empty settings, dark and image folders, the settings pointing at them.</summary>
        public static UserSettings Fresh()
        {
            File.Delete(UserSettings.FileName);
            var us = new UserSettings();
            foreach (var dir in new[] { "darks", "images" })
            {
                string path = Path.Combine(Root, dir);
                if (Directory.Exists(path)) Directory.Delete(path, true);
                Directory.CreateDirectory(path);
            }
            us.DarkDir = Path.Combine(Root, "darks");
            us.ImageDir = Path.Combine(Root, "images");
            return us;
        }

        public static unsafe double Pixel(ValvinexImage image, int x, int y)
        {
            return ((double*)image.ImageData)[x + y * image.Pitch];
        }

        public static unsafe void SetPixel(ValvinexImage image, int x, int y, double v)
        {
            ((double*)image.ImageData)[x + y * image.Pitch] = v;
        }

        /// <summary>
        /// Captures live for half a second with a raw processor that drops every frame after the
        /// first two, stops, checks the imager got back to Idle, and returns how many frames
        /// reached OnNewImage.
        /// </summary>
        public static int FramesPastADroppingRawProcessor(AImager imager)
        {
            int frames = 0;
            AImager.ImageHandler count = (s, e) => Interlocked.Increment(ref frames);
            imager.TheRawImageProcessorList = new ArrayList { new TimeLaps(TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.Zero, new ArrayList()) };
            imager.OnNewImage += count;
            imager.BeginImaging(true);
            Thread.Sleep(500);
            imager.StopImaging();
            for (int i = 0; i < 300 && imager.ImagerStatus != AImager.ImagerStatusType.Idle; i++) Thread.Sleep(10);
            imager.OnNewImage -= count;
            imager.TheRawImageProcessorList = null;
            Assert.Equal(AImager.ImagerStatusType.Idle, imager.ImagerStatus);
            return frames;
        }

        /// <summary>A background of 1000 with a gaussian star of the given peak and width.</summary>
        public static ValvinexImage Star(int w, int h, double sx, double sy, double peak = 20000, double sigma2 = 4)
        {
            var image = new ValvinexImage(w, h, w);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    SetPixel(image, x, y, 1000 + peak * Math.Exp(-((x - sx) * (x - sx) + (y - sy) * (y - sy)) / (2 * sigma2)));
            return image;
        }

        /// <summary>
        /// Answers every dialog the product opens, through its OK button (or by closing it),
        /// until disposed; returns the titles and texts it saw.
        /// </summary>
        public sealed class DialogAnswerer : IDisposable
        {
            private volatile bool stop;
            private readonly Thread thread;
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Seen = new System.Collections.Concurrent.ConcurrentQueue<string>();

            public DialogAnswerer()
            {
                thread = new Thread(() =>
                {
                    while (!stop)
                    {
                        Thread.Sleep(50);
                        Form[] forms;
                        try { forms = Application.OpenForms.Cast<Form>().ToArray(); }
                        catch (InvalidOperationException) { continue; }
                        foreach (var f in forms)
                        {
                            if (!f.Modal || !f.Visible) continue;
                            try
                            {
                                f.BeginInvoke((Action)(() =>
                                {
                                    Seen.Enqueue(f.Text + ": " + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text)));
                                    f.DialogResult = DialogResult.OK;
                                    f.Close();
                                }));
                            }
                            catch (InvalidOperationException) { }
                        }
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }

            public void Dispose()
            {
                stop = true;
                thread.Join();
            }
        }
    }
}
