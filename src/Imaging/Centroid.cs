/*
 * Finds a star's position in a frame as the intensity-weighted mean of the pixels above the mean
 * level of the region of interest. A first pass over the ROI pixels gets the mean (threshold) and
 * the maximum. A second pass weights each pixel by how far it lies above the threshold, or below
 * it when Inverse is set, and takes the weighted mean position. A frame whose checksum matches the
 * previous one is not processed again, so the last centroid stays in place.
 */
#region Using directives

using System;
using System.Runtime.CompilerServices;
using Valvinex.Imager;
using System.Windows.Forms;

#endregion


namespace Valvinex.Imaging
{
    public class Centroid : IImageProcessable
    {

        RedisplayImageHandler process;
        ProcessingCompleteHandler complete;
        AImager.StatusHandler status;
        #region Events
        public event RedisplayImageHandler OnRedisplay
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { process += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { process -= value; }

        }
        public event ProcessingCompleteHandler OnProcessComplete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { complete += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { complete -= value; }

        }
        public event AImager.StatusHandler OnStatus
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { status += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { status -= value; }

        }
        #endregion

        public Centroid()
        {
            inverse = false;
        }

        private ValvinexImage lastImage;
        public ValvinexImage LastImage
        {
            get{return lastImage;}
        }
        private ROI lastROI;
        public ROI LastROI
        {
            get {return lastROI;}
        }

        private int maxMonoTableValue;
        public int MaxMonoTableValue
        {
            get { return maxMonoTableValue; }
        }

        private int minMonoTableValue = 0;
        public int MinMonoTableValue
        {
            get { return minMonoTableValue; }
        }
        private double xCentroid;
        public double XCentroid
        {
            get {return xCentroid;}
        }
        private double yCentroid;
        public double YCentroid
        {
            get {return yCentroid;}
        }

        private double threshold;
        public double Threshold
        {
            get { return threshold; }
        }
        /// <summary>
        /// Starts at 0, so a first image whose checksum is 0 is skipped as well.
        /// </summary>
        int lastCheckSum;
        private int quality;
        public int InitProcess()
        {
            return 0;
        }
        public unsafe void ProcessImage(ref ValvinexImage image, ROI roi)
        {
            int test = image.CheckSum();
            if (test == lastCheckSum)
            {
                return;
            }
            lastCheckSum = test;
            lastImage = image;
            lastROI = roi;
            // The image data is read as doubles at index x + y*Pitch, so Pitch counts elements.
            double* v = (double*)((IntPtr)image.ImageData).ToPointer();
            ROI workRoi;
            threshold = 0;
            maxMonoTableValue = 0;
            double tmp;

            // With no ROI the whole image is used, and every pixel inside it counts.
            if (roi == null)
            {
                workRoi = new ROI(0, 0, lastImage.Width, lastImage.Height, lastImage.Width, lastImage.Height);
            }
            else
            {
                workRoi = roi;
            }
            for (int y = workRoi.YMin; y < workRoi.YMax; y++)
            {
                int pitch = y * image.Pitch;
                for (int x = workRoi.XMin; x < workRoi.XMax; x++)
                {
                    // Pixels outside the ROI's IsWithin test are left out of both passes.
                    if ((roi == null) || roi.IsWithin(x, y))
                    {
                        tmp = v[x + pitch];
                        if (tmp > maxMonoTableValue)
                        {
                            maxMonoTableValue = (int)tmp;
                        }
                        threshold += tmp;
                    }
                }
            }
            // The sum is divided by NumPix, not by the number of pixels that passed IsWithin.
            threshold = threshold / workRoi.NumPix;

            double total = 0;
            double difXtotal = 0;
            double difYtotal = 0;
            int i;
            int j;
            int q;
            for (j = workRoi.YMin; j < workRoi.YMax; j++)
            {
                q = j * image.Pitch;
                for (i = workRoi.XMin; i < workRoi.XMax; i++)
                {
                    if ((roi == null) || roi.IsWithin(i, j))
                    {
                        if (!inverse)
                        {
                            tmp = v[i + q] - threshold;
                        }
                        else
                        {
                            tmp = threshold - v[i + q];
                        }
                        // Pixels on the wrong side of the threshold are clamped to zero weight, so
                        // the background adds nothing.
                        if (tmp < 0)
                        {
                            tmp = 0;
                        }
                        total += tmp;
                        // Offsets are measured from the ROI origin and added back afterwards.
                        // Example: weights 10 and 30 at offsets 2 and 4 give (20+120)/40 = 3.5, so
                        // the centroid is XMin+3.5.
                        difXtotal += (i - workRoi.XMin) * tmp;
                        difYtotal += (j - workRoi.YMin) * tmp;
                    }
                }
            }

            if (total != 0)
            {
                double x = difXtotal / total + workRoi.XMin;
                double y = difYtotal / total + workRoi.YMin;
                xCentroid = x;
                yCentroid = y;
                // Quality is the pixel at the centroid minus the threshold, as a percentage of the
                // image's MaxIntensity.
                quality = (int)(Math.Abs(v[((int)x) + ((int)y) * image.Pitch] - threshold) / image.MaxIntensity * 100);
            }
            else
            {
                quality = 0;
                // A frame with no pixel above the threshold keeps the earlier centroid; only a
                // centroid still at (0,0) is moved to the ROI centre.
                if ((xCentroid == 0) && (yCentroid == 0))
                {
                    xCentroid = (workRoi.XMin + workRoi.XSize / 2);
                    yCentroid = (workRoi.YMin + workRoi.YSize / 2);
                }
            }
        }
        private bool inverse;
        public int Quality
        {
            get { return quality; }
        }

        public bool Inverse
        {
            get { return inverse; }
            set { inverse = value; }
        }
    }
}
