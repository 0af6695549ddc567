/*
 * Gathers pixel statistics in two passes over the same region of a double buffer. The first pass
 * finds max, min and the sum for the mean, and the second sums squared deviations from that mean.
 * The results, with the image and ROI they came from, are kept in fields that the properties read
 * back. InitProcess prepares nothing and returns 0, and none of the three events is raised here.
 */
using System;
using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Computes max, min, mean and sample standard deviation of the pixels over a whole image or
	/// an ROI; results stay readable through the properties until the next call.
	/// </summary>
	public class Stats: IImageProcessable
	{

		public Stats()
		{
		}
		#region Processing Events
		public event RedisplayImageHandler OnRedisplay;
		public event ProcessingCompleteHandler OnProcessComplete ;
		public event AImager.StatusHandler OnStatus;
		#endregion

		#region public properteis
		public ValvinexImage LastImage{get{return lastImage;}}
		public ROI LastROI{get{return lastROI;}}
		public int MaxValue{get{return maxValue;}}
		public int MinValue{get{return minValue;}}
		public double Avg{get{return avg;}}
		public double StdDev{get{return stdDev;}}
		#endregion

		#region private members
		ValvinexImage lastImage;
		ROI lastROI;
		int maxValue;
		int minValue;
		double avg;
		double stdDev;
		#endregion

		public int InitProcess()
		{
			return 0;
		}
        /// <summary>
        /// A null image leaves every previous result unchanged. The pixel buffer is read as double,
        /// Pitch * Height values, each taken as a whole 16-bit count.
        /// </summary>
        public unsafe void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            if (image != null)
            {
                double* buf = (double*)(image.ImageData.ToPointer());
                double avgV = 0;
                lastImage = image;
                lastROI = roi;
                ROI myROI = roi;
                // With no ROI, a full-frame ROI supplies the loop bounds and NumPix, and the
                // IsWithin test below is skipped, so every pixel counts.
                if (roi == null)
                {
                    myROI = new ROI(0, 0, lastImage.Width, LastImage.Height, lastImage.Width, lastImage.Height);
                }
                // The extremes start at opposite ends of the 16-bit range so the first pixel sets
                // both; if no pixel passes IsWithin they stay at 0 and 65535.
                maxValue = 0;
                minValue = 0xffff;
                uint val;
                for (int yC = myROI.YMin; yC < myROI.YMax; yC++)
                {
                    // Pitch is counted in pixels, not bytes, because the index goes into a double
                    // buffer.
                    int yCP = yC * image.Pitch;
                    for (int xC = myROI.XMin; xC < myROI.XMax; xC++)
                    {
                        if (roi == null || roi.IsWithin(xC,yC))
                        {
                            if (image.ByteSwap)
                            {
                                // Swaps the low two bytes of the truncated value, e.g. 0x1234
                                // becomes 0x3412.
                                val = (((uint)buf[xC + yCP] & 0xFF) << 8) | (((uint)buf[xC + yCP] & 0xFF00) >> 8);
                            }
                            else
                            {
                                val = (uint)buf[xC + yCP];
                            }
                            if (val > maxValue)
                                maxValue = (int)val;
                            if (val < minValue)
                                minValue = (int)val;
                            avgV += val;
                        }
                    }

                }
                // The sum is divided by the ROI's NumPix rather than by a count kept in the loop.
                avgV /= myROI.NumPix;
                double stdDevV = 0;
                // The second pass repeats the same read and byte swap so the deviations use the
                // same values as the mean.
                for (int yC = myROI.YMin; yC < myROI.YMax; yC++)
                {
                    int yCP = yC * image.Pitch;
                    for (int xC = myROI.XMin; xC < myROI.XMax; xC++)
                    {
                        if (roi == null || roi.IsWithin(xC,yC))
                        {
                            if (image.ByteSwap)
                            {
                                val = (((uint)buf[xC + yCP] & 0xFF) << 8) | (((uint)buf[xC + yCP] & 0xFF00) >> 8);
                            }
                            else
                            {
                                val = (uint)buf[xC + yCP];
                            }
                            stdDevV += Math.Pow(val - avgV, 2);
                        }
                    }
                }
                avg = avgV;
                // Sample variance divides by NumPix - 1; e.g. values 2, 4 and 6 give mean 4,
                // squared deviations summing to 8, variance 8/2 = 4 and StdDev 2.
                stdDev = Math.Sqrt(stdDevV / (myROI.NumPix - 1));
            }
        }


	}
}
