using System;
using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Computes a derivative-based focus value
	/// </summary>
	public partial class Focus: IImageProcessable {
#region IImageProcess Event Definition
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event AImager.StatusHandler OnStatus;
#endregion
		private ValvinexImage lastImage;

		private int rAvgCnt;
		/// <summary>
		/// Derivative value (the focus value) array
		/// </summary>
		/// <remarks>
		/// Sized as the running average count.
		/// </remarks>
		double [] dT;
		/// <summary>
		/// Index into the focus values array
		/// </summary>
		int dTi;
		/// <summary>
		/// Set to true when the derivative array is full
		/// </summary>
		bool rdDone;

#region Query Properties
		public ValvinexImage LastImage {get{return(lastImage);}}
#endregion
		/// <summary>
		/// Constructor
		/// </summary>
		public Focus() {
			// Default running average of 5 focus values.
			rAvgCnt = 5;
			this.InitProcess();
		}

		public int InitProcess() {
			// Replaces the buffer, so any values gathered before are dropped.
			dT = new double[rAvgCnt];
			dTi = 0;
			rdDone = false;

			return(0);
		}

		/// <summary>
		/// The focus value is the mean squared difference between neighbouring pixels across and
		/// down, over the image or the ROI, so sharper frames give larger values
		/// </summary>
		public unsafe void ProcessImage(ref ValvinexImage image, ROI roi) {
			lastImage = image;
			ROI area = roi;
			if (roi == null)
				area = new ROI(0, 0, image.Width, image.Height, image.Width, image.Height);
			double* d = (double*)image.ImageData.ToPointer();
			double sum = 0.0;
			int cnt = 0;
			for (int y=Math.Max(area.YMin, 0); y < Math.Min(area.YMax, image.Height) - 1; y++) {
				for (int x=Math.Max(area.XMin, 0); x < Math.Min(area.XMax, image.Width) - 1; x++) {
					double v = d[x + y*image.Pitch];
					double dx = d[x + 1 + y*image.Pitch] - v;
					double dy = d[x + (y+1)*image.Pitch] - v;
					sum += dx*dx + dy*dy;
					cnt++;
				}
			}
			dT[dTi] = (cnt > 0)? sum / cnt: 0.0;
			dTi++;
			if (dTi == rAvgCnt) {
				dTi = 0;
				rdDone = true;
			}
		}

		public double AvgFocusValue {
			get {
				double focVal = 0.0;
				// Until the buffer has wrapped, only the first dTi entries are averaged. Right
				// after init this is 0, and the result is 0/0, which is NaN.
				int len = (rdDone)? rAvgCnt: dTi;
				for (int i=0; i < len; i++)
					focVal += dT[i];

				return(focVal / len);
			}
		}

		public double FocusValue {
			get {
				// dTi points at the next slot to write, so the latest value sits one slot back,
				// wrapping to the end when dTi is 0.
				if (dTi == 0) {return(dT[rAvgCnt-1]);} else {return(dT[dTi-1]);}
			}
		}

		/// <summary>
		/// Sets the array length and thereby the running average count
		/// </summary>
		public int RunningAvgCnt {
			set {
				// Changing the count always clears the buffer.
				rAvgCnt = value;
				this.InitProcess();
			}
		}
	}
}
