/*
 * Stacks a stream of frames into a running average, aligning each to a reference position and
 * dropping frames whose sharpness falls below a threshold. The first frame after InitProcess seeds
 * the sum buffer, the display buffer and the reference centroid. Each later frame goes through
 * calculateShift, which measures its centroid offset and scores it with a Focus value normalised
 * against the range seen while settling. Accepted frames are added at that offset and the display
 * becomes the sum divided by the count; rejected frames come back as null.
 */
using System;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	public class ShftAndComb:IImageProcessable,IDisposable,ITrackRegion
	{
        private RedisplayImageHandler redisplayImage;
        private ProcessingCompleteHandler processingComplete;
        private Valvinex.Imager.AImager.StatusHandler status;
        /// <summary>
        /// Holds the running sum of accepted frames; displayImage holds the average shown to the
        /// caller.
        /// </summary>
        private ValvinexImage combineImage;
        private ValvinexImage displayImage;
        private bool track;
        public string Name;
        /// <summary>
        /// Stored as a fraction; Quality exposes it as a percentage, so setting 50 stores 0.5.
        /// </summary>
        private double quality;
        private int settleCnt;
        private Focus ImageQuality;
/// <summary>
/// Selects Comb instead of Add when folding an accepted frame into the sum.
/// </summary>
public bool comb = false;
private int settle = 5;
private int imageCount = 0;
/// <summary>
/// Latest focus value; loDt and hiDt are the range it is normalised against.
/// </summary>
private double Dt = 0;
/// <summary>
/// Counts calculateShift calls since the last reset; a count of 1 marks the frame that seeds loDt
/// and hiDt.
/// </summary>
private int totalImages=0;

        protected ROI roi;
        protected Centroid centroid;
        /// <summary>
        /// Reference centroid from the first frame; shifts are measured from it.
        /// </summary>
        protected double refX;
        protected double refY;
        protected int dX;
        protected int dY;
        private bool evalOnly;
        /// <summary>
        /// Last normalised quality, at least 0.01, used for status text and IQual.
        /// </summary>
        private double iQual;
        private double hiDt;
        private double loDt;
        private bool darkSpot;

        /// <summary>
        /// These accessors are Synchronized, so adding or removing a handler locks on this
        /// instance.
        /// </summary>
        public event RedisplayImageHandler OnRedisplay
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.redisplayImage += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.redisplayImage -= value;
            }
        }

        public event ProcessingCompleteHandler OnProcessComplete
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.processingComplete += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.processingComplete -= value;
            }
        }

        public event Valvinex.Imager.AImager.StatusHandler OnStatus
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.status += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.status -= value;
            }
        }        

        public bool Track
        {
            get { return track; }
            set { track = value; }
        }

        #region IDisposable Members

        /// <summary>
        /// Frees both buffers; counters are not reset here, InitProcess does that.
        /// </summary>
        public void Dispose()
        {
            if (combineImage != null)
                combineImage.Dispose();
            combineImage = null;
            
            if (displayImage != null)
                displayImage.Dispose();
            displayImage = null;
            
        }

        #endregion

        public override string ToString()
        {
            if (Name != null)
                return Name;
            else
                return base.ToString();
        }

        #region IImageProcessable Members


        public ValvinexImage LastImage
        {
            get { return displayImage; }
        }

        /// <summary>
        /// Image Quality  .  .  .  reject threshold
        /// </summary>
        public double Quality
        {
            get
            {
                return quality*100;
            }
            set
            {
                quality = value/100;
            }
        }

        /// <summary>
        /// Number of settling images still to be taken
        /// </summary>
        public int SettleCnt
        {
            get { return settleCnt; }
        }

        /// <summary>
        /// Minimum number of images in range to wait for
        /// </summary>
        public int Settle
        {
            get { return settle; }
            set { settle = value; }
        }

        #endregion
        /// <summary>
        /// Both constructors start with tracking on, a 0.5 threshold and a fresh Focus measure, and
        /// reset the counters through InitProcess.
        /// </summary>
        public ShftAndComb()
		{
            track = true;
            roi = null;
            quality = 0.5;
            ImageQuality = new Focus();
            evalOnly = false;
            InitProcess();
		}

        /// <summary>
        /// Initialize shift and combine using region for tracking
        /// </summary>
        /// <param name="r"></param>
        public ShftAndComb( ROI r)
        {
            track = true;
            roi = r;
            quality = 0.5;
            ImageQuality = new Focus();
            evalOnly = false;
            InitProcess();
        }

        public ROI Roi   // allows setting new ROI
        {
            get { return roi; }
            set { roi = value; }
        }

        /// <summary>
        /// To supply Centroid routine that is externally manupulated
        /// </summary>
        public Centroid Cent
        {
            get { return centroid; }
            set { centroid = value; }
        }

		/// <summary>
		/// The next frame starts a new stack and settling restarts from settle; buffers are kept
		/// and reused when the size matches.
		/// </summary>
		public int InitProcess()
		{
            imageCount = 0;
            settleCnt = settle;
            totalImages = 0;
            return 0;
		}

        /// <summary>
        /// how many images added to current display
        /// </summary>
        public int ImageCount
        {
            get { return imageCount; }
        }


        /// <summary>
        /// Determines if you always see last image or only good (added) images
        /// true = only when you do see bad image processNext will skip it
        /// false = you always see last image even if not combined
        /// </summary>
        public bool EvalOnly
        {
            get { return evalOnly; }
            set { evalOnly = value; }
        }
		/// <summary>
		/// The ROI argument is ignored; the roi field, set at construction or through Roi, steers
		/// the centroid.
		/// </summary>
		public void ProcessImage(ref ValvinexImage image,ROI roiNotUsed)
		{
            if (image == null)
                return;  // no image to process skip all
            
            if (imageCount == 0) 
			{   // first image
				// Buffers are reallocated only when missing or when the frame size has changed.
				if (combineImage == null || combineImage.Width != image.Width || combineImage.Height != image.Height)
				{
					combineImage = new ValvinexImage(image.Width, image.Height, image.Width);
					combineImage.HiStretch = image.HiStretch;
					combineImage.LoStretch = image.LoStretch;
                    displayImage = new ValvinexImage(image.Width, image.Height, image.Width);
                    displayImage.HiStretch = image.HiStretch;
                    displayImage.LoStretch = image.LoStretch;
                    displayImage.Gamma = image.Gamma;
                }
                
                // With only an external Centroid and no roi, its current coordinates become the
                // reference without this frame being measured.
                if (roi != null || centroid != null)  //Moved to target ROI before getting first image
                {
                    if (centroid == null)
                        centroid = new Centroid { Inverse = darkSpot };
                    if (roi != null)
                        centroid.ProcessImage(ref image, roi);
                    refX = centroid.XCentroid;
                    refY = centroid.YCentroid;
                }
				combineImage.math(ValvinexImage.mathType.Copy, image,0,0);
                displayImage.math(ValvinexImage.mathType.Copy, image, 0, 0);
                combineImage.theStats = image.theStats;
                displayImage.theStats = image.theStats;
                // Through the ref parameter, the caller now sees the display copy instead of its
                // own frame.
                image = displayImage;
				imageCount++;
                combineImage.theStats.numStacked = imageCount; 
				// The calculateShift call that follows runs only for its side effects: it counts
				// the frame and seeds loDt and hiDt, and its result is ignored.
				if (status != null) 
					status("Initial image created");

				// get shift, won't be any
                calculateShift(image, out dX, out dY); 
				return;
			}


			// dX and dY move the frame onto the reference before it is added.
			if (calculateShift(image,out dX, out dY))
			{	// good image
                combineImage.theStats.numStacked = imageCount; 
                if (comb)
					combineImage.math(ValvinexImage.mathType.Comb,image,dX,dY);
				else
					combineImage.math(ValvinexImage.mathType.Add,image,dX,dY);
				imageCount++;
                combineImage.theStats = image.theStats;
                displayImage.theStats = image.theStats;
				combineImage.theStats.numStacked = displayImage.theStats.numStacked = imageCount; 
				// The display is rebuilt each time as sum over count; three frames summing to 900
				// at a pixel show 300.
				displayImage.math(ValvinexImage.mathType.Copy,combineImage,0,0);
                displayImage.math(ValvinexImage.mathType.Div, imageCount);
                displayImage.HiStretch = image.HiStretch;
                displayImage.LoStretch = image.LoStretch;
                displayImage.Gamma = image.Gamma;
                if (status != null)
                {
                    status((iQual*100).ToString("0") + "% " + imageCount.ToString() + " Added");
                }
                // With evalOnly set, an accepted frame leaves image as the caller's own frame
                // instead of the average; a rejected frame is nulled either way.
                if (!evalOnly)
                    image = displayImage;
            }
			else
			{	// bad image skip it
                if (status != null)
                {
                    status((iQual*100).ToString("0") + "% " + imageCount.ToString() + " Skipped");
                }
                // Null tells the caller this frame was not added.
                image = null;
            }
		}

        /// <summary>
        /// Percentage, truncated, so 0.876 reads 87.
        /// </summary>
        public int IQual
        {
            get { return (int)(iQual * 100); }
        }

        /// <summary>
        /// Returns true to accept the frame. The shift is the reference minus the current centroid,
        /// truncated toward zero, so refX 100.7 and a centroid of 98.2 give 2.
        /// </summary>
        protected virtual bool calculateShift(ValvinexImage image,out int x, out int y)
        {
            totalImages++;
            if (roi != null  || centroid!=null)
            {
                if (centroid == null)
                {
                    centroid = new Centroid { Inverse = darkSpot };
                }
                if (roi != null)
                {
                    centroid.ProcessImage(ref image, roi);
                }
                x = (int)(refX - centroid.XCentroid);
                y = (int)(refY - centroid.YCentroid);
                // Moving roi onto the new centroid means the next frame is measured around where
                // the target now is.
                if (track && roi != null)
                {
                    roi.MoveTo((int)centroid.XCentroid, (int)centroid.YCentroid);
                }
            }
            else
            {
                x = 0;
                y = 0;
            }

            ImageQuality.ProcessImage(ref image, roi);
            Dt = ImageQuality.FocusValue;
            // The first frame only seeds the range; this method never accepts it.
            if (totalImages == 1)
            {
                loDt = hiDt = Dt;
                return false;
            }
            // While settling, each frame widens the range; exposures under 1 are rejected until
            // settling ends, while longer ones are scored against the range so far.
            if (settleCnt > 0)
            {
                settleCnt--;
                if (Dt < loDt)
                    loDt = Dt;
                if (Dt > hiDt)
                    hiDt = Dt;
                if(settleCnt>0 && image.theStats.Exposure < 1)
                    return false;
            }
            // Position within the range: loDt 100, hiDt 200 and Dt 180 give 0.8, which passes the
            // default 0.5; values below 0.01 are raised to 0.01.
            iQual= (Dt-loDt)/(hiDt-loDt);
            if (iQual < 0.01)   // don't want to divide by 0 or negative number too small
                iQual = 0.01;
            // Save this change to prevent contantly adjusting quality in low contrast image conditions
            if (hiDt - loDt < hiDt*0.1)
            {
                // A range under 10% of hiDt is widened by this frame; if it is still that narrow,
                // the frame is accepted without the threshold test.
                if (Dt < loDt)
                    loDt = Dt;
                if (Dt > hiDt)
                    hiDt = Dt;
                
                if (hiDt - loDt < hiDt*0.1)
                {
                    return true;  // so much noise there is no spread pass it along
                }
            }
            else if (settleCnt == 0 && image.theStats.Exposure>=1 && (hiDt-loDt) > hiDt*0.5)
            {
                // A range wider than half of hiDt after settling restarts settling, and resetting
                // totalImages makes the next frame reseed loDt and hiDt.
                settleCnt = settle;
                totalImages = 0;   // we just want to readjust loDt and hiDt so set in to initialize again.
                return true;  // accept first image of a new sequence to reset limits
            }
            
            // A zero quality turns off rejection.
            if (quality != 0 && iQual < quality)
                return false;
            return true;
        }

        /// <summary>
        /// Applies to the current Centroid at once and to any created later.
        /// </summary>
        public bool DarkSpot
        {
            get { return darkSpot; }
            set 
            { 
                darkSpot = value;
                if(centroid!=null)
                    centroid.Inverse = darkSpot;
            }
        }
		
	}
}
