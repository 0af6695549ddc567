using System;
using Valvinex.Imager;

namespace Valvinex.Imaging
{

	/// <summary>
	/// Contains a Histogram image processing object
	/// </summary>
	public partial class Histogram: IImageProcessable {
#region IImageProcess Event Definition
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event AImager.StatusHandler OnStatus;
#endregion
		private ValvinexImage lastImage;
		private int maxSlotValue;
		private int[] monoTable;
		private int maxMonoTableValue;
		private int minMonoTableValue;
		private ROI lastRoi;
		/// <summary>
		/// Once computed, the mean and deviation are cached until the next image is processed.
		/// </summary>
		private bool stdDevDone = false;
		private double stdDev;
		private double avg;
		

#region Query Properties
		public ValvinexImage LastImage {get{return(lastImage);}}
		public int MaxSlotValue {get{return(maxSlotValue);}}
		/// <summary>
		/// A read only 256 element array containing the monochrome histogram
		/// </summary>
		public int[] MonoTable {get{return(monoTable);}}
		/// <summary>
		/// Returns the maximum histogram table slot value
		/// </summary>
		public int MaxMonoTableValue {get{return(maxMonoTableValue);}}
		/// <summary>
		/// Returns the minimum histogram table slot value
		/// </summary>
		public int MinMonoTableValue {get{return(minMonoTableValue);}}
		/// <summary>
		/// Returns the last active ROI for the associated image
		/// </summary>
		public ROI LastRoi {get{return(lastRoi);}}
#endregion
		/// <summary>
		/// Constructor
		/// </summary>
		public Histogram() {
		}

		public int InitProcess() {
			return(0);
		}

		/// <summary>
		/// Fills the 256 slot table over the image or the ROI, each slot 1/256 of MaxIntensity,
		/// with the brightest and darkest pixel values in the image's own units
		/// </summary>
		public unsafe void ProcessImage(ref ValvinexImage image, ROI roi) {
			lastImage = image;
			lastRoi = roi;
			monoTable = new int[256];
			maxMonoTableValue = 0;
			minMonoTableValue = int.MaxValue;
			stdDevDone = false;
			ROI area = roi;
			if (roi == null)
				area = new ROI(0, 0, image.Width, image.Height, image.Width, image.Height);
			double* d = (double*)image.ImageData.ToPointer();
			for (int y=area.YMin; y < area.YMax; y++) {
				for (int x=area.XMin; x < area.XMax; x++) {
					if ((roi != null) && !roi.IsWithin(x, y)) {continue;}
					double v = d[x + y*image.Pitch];
					int slot = (int)(v * 256 / (image.MaxIntensity + 1));
					monoTable[Math.Max(0, Math.Min(255, slot))]++;
					if (v > maxMonoTableValue) {maxMonoTableValue = (int)v;}
					if (v < minMonoTableValue) {minMonoTableValue = (int)v;}
				}
			}
			maxSlotValue = 0;
			for (int i=0; i < monoTable.Length; i++) {
				if (monoTable[i] > maxSlotValue) {maxSlotValue = monoTable[i];}
			}
		}

		/// <summary>
		/// The standard deviation for the histogram computation
		/// </summary>
		public double StdDev {
			get {
				if (stdDevDone) {return(stdDev);}
				calStdDev();
				return(stdDev);
			}
		}

		/// <summary>
		/// The average (or mean) for the histogram computation
		/// </summary>
		public double Avg {
			get {
				if (stdDevDone) {return(avg);}
				calStdDev();
				return(avg);
			}
		}

		/// <summary>
		/// Computes the area under the histogram curve
		/// </summary>
		/// <returns>The value</returns>
		public double area() {
			double val = 0.0;
			for (int i=0; i < monoTable.Length; i++) {
				// Empty slots are skipped, so the sum runs only over the log10 of nonzero counts.
				if (monoTable[i] != 0) {val += Math.Log10(monoTable[i]);}
			}

			return(val);
		}

		/// <summary>
		/// Computes the standard deviation of the histogram
		/// </summary>
		private void calStdDev() {

			//Avg is easy
			int cnt = 0;
			avg = 0;
			for (int i=0; i < monoTable.Length; i++) {
				if (monoTable[i] != 0) {
					avg += (monoTable[i] * i);
					cnt += monoTable[i];
				}
			}
			// With an all-zero table cnt is 0, giving a NaN average.
			avg /= cnt;

            //Now sum the differences from the mean squared and take
			//the square root.
			stdDev = 0;
			cnt = 0;
			// This loop visits each counted pixel one at a time, so its cost grows with the pixel
			// count and not the table size. It yields the population deviation: counts of 1 at 0
			// and 2 give a mean of 1 and a deviation of 1.
			for (int i=0; i < monoTable.Length; i++) {
				if (monoTable[i] != 0) {
					for (int j=0; j < monoTable[i]; j++) {
						stdDev += Math.Pow(i-avg, 2);
						cnt++;
					}
				}
			}
			stdDev = Math.Sqrt(stdDev / cnt);

			stdDevDone = true;
		}
	}
}
