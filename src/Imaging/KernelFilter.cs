using System;
using Valvinex.Imager;

namespace Valvinex.Imaging
{

	/// <summary>
	/// Edge enhancement kernel filters
	/// </summary>
	public class KernelFilter: IImageProcessable {
		public enum filterType {NoFilter, EdgeEnhanceHard, EdgeEnhanceMed, EdgeEnhanceLow, EdgesOnly};

		private int delay;
		private string filtName;
		private filterType filtType;
		private ValvinexImage lastImage;
		private ValvinexImage iCopy = null;
		private double[] filter;

#region IImageProcess Event Definition
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete;
		public event AImager.StatusHandler OnStatus;
#endregion

		private double[] workFilt;
		private int iCnt;
		private int[] adjPix;

#region Query Properties
		public ValvinexImage LastImage {get{return(lastImage);}}
#endregion
		public override string ToString() {
			return(filtName);
		}

		public int Delay {
			get{return(delay);}
			set{delay = value;}
		}

		public filterType FiltType {
			get{return(filtType);}
			set {
				filtType = value;
				switch (filtType) {
					// Unlisted values leave the previous filter and name in place.
					default:
						break;
					case filterType.EdgeEnhanceHard:
						// Kernel weights sum to 1, which keeps overall brightness, and a larger
						// centre gives a stronger edge boost.
						filter = new double[9]{-1, -1, -1,
											   -1,  9, -1,
											   -1, -1, -1};
						filtName = "Edge Enhance Hard";
						break;
					case filterType.EdgeEnhanceMed:
						filter = new double[9]{ 0, -1,  0,
											   -1,  5, -1,
											    0, -1,  0};
						filtName = "Edge Enhance Med";
						break;
					case filterType.EdgeEnhanceLow:
						filter = new double[9]{ 1, -2,  1,
											   -2,  5, -2,
											    1, -2,  1};
						filtName = "Edge Enhance Low";
						break;
					case filterType.EdgesOnly:
						// Weights sum to 0, so flat areas go to 0 and only edges remain.
						filter = new double[9]{-1, -1, -1,
                                               -1,  8, -1,
                                               -1, -1, -1};
						filtName = "Edges Only";
						break;
					case filterType.NoFilter:
						filter = null;
						filtName = "No Filter";
						break;
				}
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public KernelFilter(filterType type, int del) {
			FiltType = type;
			this.delay = del;
			workFilt = new double[9];
		}

		public int InitProcess() {
			// Starts the count at 1; ProcessImage increments it before comparing it with Delay.
			iCnt = 1;

			return(0);
		}

		/// <summary>
		/// Processes the contained image object for a given 
		/// kernel filter
		/// </summary>
		/// <remarks>
		/// Since most filter ops must read from the original image
		/// while filtered values are being written back, we need to
		/// create a temporary copy of the image data.
		/// Assume image is color..
		/// Edge pixels are handled simply (just copied).
		/// </remarks>
		public unsafe void ProcessImage(ref ValvinexImage image, ROI roiNotUsed) {
			//Descriminate when to perform a filter
			iCnt++;
			// Filtering starts only once the call count reaches Delay and then runs on every later
			// call; with no kernel set, the image passes through unchanged.
			if ((filter != null) && (iCnt >= delay)) {
				//Create a copy of the filter for this pass.
				//Used F#(x) notation.
				filter.CopyTo(workFilt, 0);

				//Copy the image to a temporary array
				if ((iCopy == null) || (iCopy.Width != image.Width) || (iCopy.Height != image.Height)) {
					iCopy = new ValvinexImage(image.Width, image.Height, image.Pitch);
					iCopy.MaxIntensity = image.MaxIntensity;
                    //F0[x-1][y-1]  F1[x](y-1)  F2[x+1][y-1]      -1   -2   -3 
                    //F3[x-1][y]    F4[x][y]    F5[x+1][y]    = -W   Pix  +W 
                    //F6[x-1][y+1]  F7[x][y+1]  F8[x+1][y+1]     W-1  W   W+1
					adjPix = new int[9]{-(image.Width + 1), -image.Width, -(image.Width - 1),
											            -1,                0,                   1,
									  image.Width - 1,    image.Width, image.Width + 1};
				}
                // These settings are copied on every pass, because the buffer may carry values
                // from a different frame.
                iCopy.IsColor = image.IsColor;
                //Copy some parameters into the copy image
                iCopy.theStats = image.theStats;
                iCopy.HiStretch = image.HiStretch;
                iCopy.LoStretch = image.LoStretch;
                iCopy.Gamma = image.Gamma;

                //Setup image data in copy image and source image pointers
                double* ImDataRed = null;            //A pointer to access the red image slot array
				double* ImDataGreen = null;          //A pointer to access the green image slot array
				double* ImDataBlue = null;           //A pointer to access the blue image slot array

                double* src = (double*)image.ImageData.ToPointer();
				if (image.IsColor) {
					ImDataRed = (double*)image.ImageDataRed.ToPointer();
					ImDataGreen = (double*)image.ImageDataGreen.ToPointer();
					ImDataBlue = (double*)image.ImageDataBlue.ToPointer();
				}

                double* dst = null;             //A pointer to access the copy image slot array
                double* iDataRed = null;            //A pointer to access the red image slot array
                double* iDataGreen = null;          //A pointer to access the green image slot array
                double* iDataBlue = null;           //A pointer to access the blue image slot array

				dst = (double*)iCopy.ImageData.ToPointer();
				if (image.IsColor) {
                    iDataRed = (double*)iCopy.ImageDataRed.ToPointer();
                    iDataGreen = (double*)iCopy.ImageDataGreen.ToPointer();
                    iDataBlue = (double*)iCopy.ImageDataBlue.ToPointer();
				}

                //Actually, perform the filter
				for (int y=0; y < image.Height; y++) {
                    int indexHeight = y * image.Width;
					for (int x=0; x < image.Width; x++) {
						// Border pixels lack a full 3x3 neighbourhood, so they are copied through
						// unchanged.
						if ((y == 0) || (y == image.Height-1) || (x == 0) || (x == image.Width-1)) {
							dst[x+indexHeight] = src[x+indexHeight];
							if (image.IsColor) {
								iDataRed[x+indexHeight] = ImDataRed[x+indexHeight];
								iDataGreen[x+indexHeight] = ImDataGreen[x+indexHeight];
								iDataBlue[x+indexHeight] = ImDataBlue[x+indexHeight];
							}
						}
						else {
							// Reads only from the source, so pixels already filtered never feed
							// their neighbours.
							dst[x+indexHeight] = weightedSum(x+indexHeight, src);
							if (image.IsColor) {
								iDataRed[x+indexHeight] = weightedSum(x+indexHeight, ImDataRed);
								iDataGreen[x+indexHeight] = weightedSum(x+indexHeight, ImDataGreen);
								iDataBlue[x+indexHeight] = weightedSum(x+indexHeight, ImDataBlue);
							}
						}
					}
				}

				// The caller gets the shared copy buffer, which the next filtered frame
				// overwrites.
				lastImage = image = iCopy;
				// Marks any cached bitmap as stale, since the pixel data changed.
				iCopy.bmpValid = false;
			}
			else {
				lastImage = image;
			}
		}

		/// <summary>
		/// Performs the actual weighted sum for the buffer
		/// position in a manner as prescribed by the filter
		/// coeffcients.
		/// </summary>
		private unsafe double weightedSum(int index, double* buffer) {
			double val = 0;

			for (int j=0; j < 9; j++) {
				// Results are not clamped, so sums can fall below 0 or rise above MaxIntensity.
				val += workFilt[j] * buffer[index+adjPix[j]];
			}

			return(val);
		}
		
	}
}
