using System;
using System.Collections;
using System.IO;
using System.Threading;
using Valvinex.Imager;
using Valvinex.Imaging;

namespace Valvinex.Example
{
	/// <summary>
	/// Captures a few frames from an imager, prints each frame's size and statistics, and leaves
	/// the frames saved in the image folder. The imager is dsi or lpi (the stand-in cameras), or
	/// files followed by FITS files to play.
	/// </summary>
	class Capture
	{
		const int frameCount = 3;

		static int Main(string[] args)
		{
			AImager imager;
			string kind = (args.Length > 0) ? args[0] : "";
			if (kind == "dsi") {
				imager = new DSI();
			}
			else if (kind == "lpi") {
				imager = new CMos();
			}
			else if (kind == "files" && args.Length > 1) {
				string[] files = new string[args.Length - 1];
				Array.Copy(args, 1, files, 0, files.Length);
				foreach (string file in files) {
					if (!File.Exists(file)) {
						Console.Error.WriteLine("No such file: " + file);
						return(1);
					}
				}
				imager = new FileImager();
				((FileImager)imager).FileList = files;
			}
			else {
				Console.Error.WriteLine("Unknown imager '" + kind + "': use dsi, lpi, or files FILE.fts...");
				return(1);
			}

			if (imager.InitImager("0") != AImager.ErrorCode.NoError) {
				Console.Error.WriteLine("Cannot open the " + kind + " imager");
				return(1);
			}
			Stats stats = new Stats();
			imager.TheImageProcessorList = new ArrayList();
			imager.TheImageProcessorList.Add(stats);
			imager.TheImageProcessorList.Add(new ContinSave("example", ValvinexImage.FileType.Fits, false));

			int frames = 0;
			ManualResetEvent finished = new ManualResetEvent(false);
			imager.OnNewImage += delegate(object sender, ImageEventArgs e) {
				if (e != null) {
					frames++;
					Console.WriteLine("Frame {0}: {1} x {2}, min {3}, max {4}, mean {5:F1}, sd {6:F1}", frames,
						e.theImage.Width, e.theImage.Height, stats.MinValue, stats.MaxValue, stats.Avg, stats.StdDev);
				}
				// A null image ends the file list; the cameras stop after frameCount frames.
				if (e == null || (frames == frameCount && !(imager is FileImager))) {
					imager.StopImaging();
					finished.Set();
				}
			};
			imager.BeginImaging(!(imager is FileImager));
			finished.WaitOne();
			while (imager.ImagerStatus == AImager.ImagerStatusType.Imaging) {
				Thread.Sleep(10);
			}
			imager.Dispose();
			Console.WriteLine("Saved in " + new UserSettings().ImageDir);
			return(0);
		}
	}
}
