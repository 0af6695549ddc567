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
