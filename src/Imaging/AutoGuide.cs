/*
 * Runs autoguiding as a per-frame state machine: each frame given to ProcessImage is centroided,
 * the ROI is moved onto the star, and one step of the current state runs. Backlash, calibration
 * and guiding all move the telescope through timed Guide pulses. A backlash pulse goes first, then
 * an east pulse that gives the pixel-to-arcsecond scale and axis angle, then north pulses that fix
 * the north sign, and then guiding, which turns the star's offset from the reference into
 * east/west and north/south pulses. TheScope, Cent, Roi, PixSize, Fl and CorrGain must be set
 * before InitProcess, which works out the scale and picks the first state. ProcessImage must then
 * be called once per frame, because sentCorrection counts waiting frames down and imageCount
 * counts frames within a state.
 */
using System;
using Valvinex.ScopeConnect;
using Valvinex.Imager;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
    public class AutoGuide : IImageProcessable, IDisposable, ITrackRegion
    {
        // After establishing an image scale by moving the telescope calShift 
        // arcseconds we take 1 frame and then move the telescope back short of 
        // the starting point so we can estimate the backlash. The shift size is
        // 8 arcseconds (about 1/2 second)

        private const double calTime = 3000; // In ms - stops the image scale from being 
        // too big we lose image scale at partial steps
        private const double calShiftStart = 15.0; // Asec - Length of step for mag calibration
        /// <summary>
        /// All of these are averaged over this many frames: the reference and shifted positions in
        /// startCal and setCal.
        /// </summary>
        private const double avgCnt = 1.0;     // frames of position avg for init and cal
        private const double UpperLim = 2000; // In ms - limit on guide correction time
        private const double LowerLim = -2000;// In ms - limit on guide correction time
        private const double blShft = 8.0;  // Ammount to shift tel in asec for backlash cal

        /// <summary>
        /// Backing delegates for the events below; the synchronized accessors lock on this instance
        /// while adding or removing handlers.
        /// </summary>
        private RedisplayImageHandler redisplay;
        private ProcessingCompleteHandler complete;
        private AImager.StatusHandler status;
        
        #region Events
        public event RedisplayImageHandler OnRedisplay
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { redisplay += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { redisplay -= value; }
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
        private Autostar theScope;
        public Autostar TheScope
        {
            get { return theScope; }
            set { theScope = value; }
        }
		/// <summary>
		/// Holds the port and focal length written by SerPortNum and Fl; CheckTelescope reads the
		/// port from here when it connects.
		/// </summary>
		private UserSettings userSettings = new UserSettings();
		private bool calibrated;
		public bool Calibrated
		{
			get { return calibrated; }
			set{ calibrated = value;}
		}



        /// <summary>
        /// RevUD is set by the yCal step and flips the sign of north/south corrections while
        /// guiding.
        /// </summary>
        public bool RevUD = false;
        public bool RevLR = false;

		public void Dispose()
		{}

		private double pixSize;
		public double PixSize
		{
			get { return pixSize;}
			set{pixSize = value;}
		}
		private int serPortNum;
		public int SerPortNum
		{
			get { return serPortNum;}
			// Values outside 1 to 255 are ignored and leave the earlier port in place.
			set
			{
				if ((value > 0) && (value < 256))
				{
					serPortNum = value;
					userSettings.Com = serPortNum;
				}
			}
		}
		public string Name;
		public override string ToString()
		{
			if (Name != null)
			{	
				return Name;
			}
			return base.ToString();
		}
        protected ROI roi;
        public ROI Roi
        {
            get { return roi; }
            set { roi = value; }
        }
		protected Centroid centroid;
		public Centroid Cent
		{
			get{return centroid;}
            set { centroid = value; }
		}

        private int fl;

        public int Fl
        {
            get { return fl; }
            set {
                // Zero or negative values are ignored, so a later division by fl never sees a
                // value set through this setter that is not positive.
                if (value > 0)
                {
                    fl = value;
                    userSettings.FocalLeng = fl;
                }
            }
        }
        /// <summary>
        /// Calibration runs backlash, startCal, waitMov, setCal, yCal and then guide; InitProcess
        /// starts at guide instead when calibrated is already true.
        /// </summary>
        public enum state { idle, backlash, blWait, yCal, startCal, waitMov, setCal, guide };
        private state curState;

        public void GoIdle()
        {
            curState = state.idle;
        }
        public state CurState
        {
            get { return curState; }
        }
        private double secPerPix;
        private ValvinexImage lastImage;
        private int imageCount;
        private double refX;
        private double refY;
        private double shftX;
        private double shftY;
        /// <summary>
        /// Count of frames still to skip so that a pulse that was sent has time to finish before
        /// the star is measured again.
        /// </summary>
        private int sentCorrection;
        private double corrGain;
        private int MaxCorTime;

        #region Calibration_State_Machine - AG algorithm
        // The Guide star is used as the reference position
        private double calShift;
        private double angle;
        private double mag;
        bool XPlus;
        bool YPlus;
        /// <summary>
        /// Multiplies calShift when mag is worked out; startCal sets it to 1.
        /// </summary>
        private int shftExt; // stores the short move we make for calibration

        DateTime BLT;
        private double blX;
        private double blY;
        private TimeSpan maxBLT;
        private TimeSpan blWaitTime;

        #endregion
        private bool upsidedown;


        /// <summary>
        /// Shows a message box and returns false on the first failed check; it connects on the port
        /// kept in userSettings if the scope is not connected yet.
        /// </summary>
        public bool CheckTelescope()
        {
            if (theScope == null)
            {
                MessageBox.Show("Null Scope", "Error");
                return false;
            }
            if (!theScope.Connected)
            {
                if (!theScope.Connect("com" + userSettings.Com, ClientType.AutoguideApp, 0))
                {
                    MessageBox.Show("Bad Port", "Error");
                    return false;
                }
            }
            if (theScope.ProdStr == "LX2001")
            {
                try
                {
                    // The first three characters of the version must parse to at least 1.7. A
                    // version string that is too short makes Substring throw, and a text that does
                    // not parse makes Parse throw; both land in the catch below.
                    if (double.Parse(theScope.VerStr.Substring(0, 3)) < 1.7)
                    {
                        MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 1.7e or greater", "Error");
                        return false;
                    }
                }
                catch
                {
                    MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 1.7e or greater", "Error");
                    return false;
                }
            }
            else if (theScope.ProdStr == "Autostar")
            {
                try
                {
                    // Here the first two characters must parse as an integer of at least 27.
                    if (int.Parse(theScope.VerStr.Substring(0, 2)) < 27)
                    {
                        MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 27Eh or greater", "Error");
                        return false;
                    }
                }
                catch
                {
                    MessageBox.Show("Version " + theScope.VerStr.TrimEnd('#') + " doesn't support autoguide. Upgrade to 27Eh or greater", "Error");
                    return false;
                }
            }
            else
            {
                MessageBox.Show("Unrecognized Product", "Error");
                return false;
            }
            MessageBox.Show("Telescope connection verified", "Passed");
            return true;
        }
        /// <summary>
        /// Returns 1 without changing any state unless a connected scope and a centroid are
        /// present; otherwise it returns 0.
        /// </summary>
        public int InitProcess()
        {
            if ((theScope == null) || !theScope.Connected || (centroid == null)) return 1;

            if (centroid == null)
            {
                centroid = new Centroid();
            }
            imageCount = 0;

            //  Calculate arcseconds per pixel

            secPerPix = 2 * Math.Atan(pixSize / 2 / fl) * (180 / Math.PI) * 3600 / calShiftStart;

            // The scale above is the angle one pixel covers, in arcseconds, divided by
            // calShiftStart; pixSize and fl must share a length unit. Example: 0.0074 and 1000
            // give 1.526 arcsec, so the scale is 0.1018, and the 15-arcsec calibration pulse lasts
            // 15*0.1018*1000 = 1526 ms.
            refX = refY = shftX = shftY = 0;
            if (roi != null)
            {
                // The pulse cap is the time to move half the smaller ROI side. Example: 64 pixels,
                // scale 0.1018, gain 1 gives 32*0.1018*1000 = 3257 ms; with gain 3 it would be
                // 9771 ms, which is cut to 9000. If roi is null, the cap keeps its earlier value.
                MaxCorTime = (int)((Math.Min(roi.XSize, roi.YSize) / 2) * secPerPix*1000*corrGain);
                if (MaxCorTime > 9000) MaxCorTime = 9000;
            }
            if (!calibrated)
            {
                curState = state.backlash;
            }
            else
            {
                curState = state.guide;
            }
            return 0;
        }
        public ValvinexImage LastImage
        {
            get { return lastImage; }
        }
        public double RefX
        {
            get { return refX; }
            // DifPix reads 1000 after the reference changes, until the next guide correction
            // computes it again.
            set { 
                        if (refX != value)  // forces to recalculate
                        { 
                            refX = value; 
                            difPix = 1000; 
                        }
                }
        }                    //  INSTRUMENTED
        public double RefY
        {
            get { return refY; }
            set { 
                        if (refY != value)  // forces to recalculate
                        { 
                            refY = value; 
                            difPix = 1000; 
                        } 
                } 
        }                    // INSTRUMENTED
        public double CorrGain
        {
            get { return corrGain; }
            set {corrGain = value;}
        }
        /// <summary>
        /// Converts a pulse length into the number of frames to wait. Exposures of about one second
        /// or longer use the exposure time as the frame time, and shorter ones assume 500 ms per
        /// frame. Example: 1526 ms with a 2 s exposure gives round(0.763)+1 = 2 frames; with a 0.5
        /// s exposure it gives round(3.052)+1 = 4 frames.
        /// </summary>
        private int waitFrames(double milSec)
        {
            if (eTime > .99)
            {
                return (int) Math.Round((milSec/1000/eTime)) +1;
            }
            return (int) Math.Round((milSec/500)) +1;
        }
        private double eTime; // mostly instrumented
        private double milSec; // mostly instrumented
        /// <summary>
        /// The roi parameter is not used; centroiding uses the roi field, and the same field is
        /// moved to follow the star.
        /// </summary>
        public void ProcessImage(ref ValvinexImage image, ROI roiNotUsed)
        {
            eTime = image.theStats.Exposure;
            if (centroid != null)
            {
                centroid.ProcessImage(ref image, roi);
                // Moving the ROI to the star keeps the star inside the window while it drifts or
                // is pulsed.
                roi.MoveTo((int)centroid.XCentroid, (int)centroid.YCentroid);	  // keep current star at ROI center
            }

            switch (curState)
            {
                case state.idle:
                    break;
                #region Backlash_CalCode
                case state.backlash:
                    // On the first frame the start position is recorded and a combined north and
                    // east pulse is sent. The following frames only report how far the star has
                    // moved.
                    if (imageCount == 0)
                    {
                        blX = centroid.XCentroid;
                        blY = centroid.YCentroid;
                        double blMilSec = calShiftStart *  secPerPix * 1000;
                        // Pulses are capped at MaxCorTime, which is worked out from the ROI size
                        // in InitProcess and the guide state.
                        if (blMilSec > MaxCorTime) { blMilSec = MaxCorTime; }
                        theScope.Guide(Autostar.Direction.north, (int)blMilSec, Autostar.Direction.east, (int)blMilSec);
                        BLT = DateTime.Now;
                        // The frame that sent the pulse is followed by this many skipped frames;
                        // the frame after them moves on to startCal.
                        sentCorrection = waitFrames(blMilSec);
                    }
                    else
                    {
                        double difX = Math.Abs(centroid.XCentroid - blX);
                        double difY = Math.Abs(centroid.YCentroid - blY);
                        if (status != null)
                        {
                            status(String.Format("BLD X:{0} Y:{1}",difX.ToString("F1") ,difY.ToString("F1") ));
                        }
                        if (sentCorrection <= 0)
                        {
                            // The early return skips imageCount++, so startCal starts counting
                            // from zero.
                            imageCount = 0;
                            curState = state.startCal;
                            return;
                        }
                        sentCorrection--;
                    }
                    imageCount++;


                    break;
                case state.blWait:
                    if (DateTime.Now - BLT > blWaitTime)
                    {
                        imageCount = 0;
                        curState = state.startCal;
                    }
                    break;

                #endregion
                #region AGCalCode
                // refX and refY start from the zeros set in InitProcess and add up avgCnt frames
                // before they are divided.
                case state.startCal:
                    if (imageCount < avgCnt)
                    {
                        refX += centroid.XCentroid;
                        refY += centroid.YCentroid;
                        imageCount++;
                        if (status != null)
                        {
                            status("Ave ref cent:" + imageCount.ToString() + " X:" + centroid.XCentroid.ToString("F1") + " Y:" + centroid.YCentroid.ToString("F1"));
                        }
                    }
                    if (imageCount >= avgCnt)
                    {
                        calShift = calShiftStart;
                        milSec = calShift * secPerPix * 1000;

                        // When the cap shortens the pulse, calShift is shortened to match, so
                        // later magnitudes stay correct. Example: a 1000 ms cap with scale 0.1018
                        // gives calShift = 1/0.1018 ≈ 9.82 arcsec.
                        if (milSec > MaxCorTime)
                        {
                            calShift = MaxCorTime / 1000.0 / secPerPix;
                            milSec = MaxCorTime;
                        }
                        refX /= avgCnt;
                        refY /= avgCnt;

                        // move element east for mag cal
                        theScope.Guide(Autostar.Direction.north, 0, Autostar.Direction.east, (int)milSec);
                        // After this many frames waitMov moves to setCal; the frame that makes
                        // that change is not measured.
                        sentCorrection = waitFrames(milSec);

                        curState = state.waitMov;
                        imageCount = 0;
                        shftExt = 1;
                        if (status != null)
                        {
                            status("Start Cal:" + refX.ToString("F1") + " " + refY.ToString("F2"));
                        }
                    }
                    break;
                case state.waitMov:
                    if (sentCorrection > 0)
                    {
                        sentCorrection--;
                        break;
                    }
                    curState = state.setCal;
                    break;
                case state.setCal:
                    if (imageCount < avgCnt)
                    {
                        shftX += centroid.XCentroid;
                        shftY += centroid.YCentroid;
                        imageCount++;
                        if (status != null)
                        {
                            status("Ave cal cent:" + imageCount.ToString() + " X:" + centroid.XCentroid.ToString("F1") + " Y:" + centroid.YCentroid.ToString("F1"));
                        }
                    }
                    if (imageCount >= avgCnt)
                    {
                        shftX /= avgCnt;
                        shftY /= avgCnt;
                        shftX -= refX;
                        shftY -= refY;
                        // The shift vector is the averaged moved position minus the reference, in
                        // pixels. Example: a shift of (3,4) gives angle atan(4/3) ≈ 0.927 rad, and
                        // with calShift 15 it gives mag 15/5 = 3 arcsec per pixel, which is the
                        // east direction and the scale used for guiding.
                        angle = DifXYtoAngle(shftX, shftY);
                        mag = calShift * shftExt / Math.Sqrt(Math.Pow(shftX, 2) + Math.Pow(shftY, 2));
						if (status != null)
						{
							status("A:"+ angle.ToString("F1") + " M:" + mag.ToString("F1"));
						}
                        sentCorrection = waitFrames(1000);

                        // The guide reference Y becomes the Y recorded before the backlash pulse,
                        // and refX keeps the calibration reference.
                        refY = blY;  // The image shifter will shift back to identical starting point
                        imageCount = 0;
                        curState = state.yCal;   
                    }
                    break;
                // The displacement is measured from blX/blY, which the first step of this state
                // resets to where the star is before the north pulse.
                case state.yCal:
                    {
                        double difY = centroid.YCentroid - blY;
                        double difX = centroid.XCentroid - blX;
                        if ((status != null) && (imageCount > 0))
                        {
                            status(string.Format("YCal Yd:{0}", difY.ToString("F1")));
                        }
                        if (sentCorrection > 0)
                        {
                            sentCorrection--;
                        }
                        else
                        {
                            if (imageCount == 0)
                            {
                                blY = centroid.YCentroid;
                                blX = centroid.XCentroid;
                                theScope.Guide(Autostar.Direction.north, (int)milSec, Autostar.Direction.east, 0);
                                imageCount++;
                                sentCorrection = waitFrames(milSec);
                            }
                            else
                            {
                                imageCount++;
                                // North pulses go on until the star has moved at least 80% of
                                // calShift. Example: with mag 3 and calShift 15, a move under 4
                                // pixels sends one more pulse.
                                if ((Math.Sqrt(Math.Pow(difY, 2) + Math.Pow(difX, 2))) * mag < calShift * 0.8)
                                {
                                    theScope.Guide(Autostar.Direction.north, (int)milSec, Autostar.Direction.east, 0);
                                    sentCorrection = waitFrames(milSec);
                                }
                                else
                                {
                                    double difAngle = DifXYtoAngle(difX, difY);
                                    difAngle -= angle;
                                    // The north move is compared with the east angle. If north
                                    // lies clockwise from east on the image, RevUD is set.
                                    // Example: with east at 0.927, a north move of (4,-3) has
                                    // angle 5.64, and the difference 4.71 lies between π and 2π,
                                    // so RevUD is true; (-4,3) gives 1.57, so it is false.
                                    if (((difAngle < 0) && (difAngle > -Math.PI)) || ((difAngle > Math.PI) && (difAngle < 2 * Math.PI)))
                                    {
                                        RevUD = true;
                                    }
                                    else
                                    {
                                        RevUD = false;
                                    }
                                    // imageCount 1 makes guide skip its reference-capture step, so
                                    // the calibration reference set above is kept.
                                    imageCount = 1;
                                    curState = state.guide;
                                    sentCorrection = waitFrames(1000);
                                    calibrated = true;
                                    if (redisplay != null)
                                    {
                                        redisplay(null, null);
                                    }
                                }
                            }
                        }
                        break;
                    }
                #endregion
                case state.guide:
                    if (imageCount == 0)
                    {
                        // A reference of exactly (0,0) counts as unset and is taken from the
                        // current star.
                        if ((refX == 0) && (refY == 0))
                        {
                            refX = centroid.XCentroid;
                            refY = centroid.YCentroid;
                        }
                        imageCount++;
                        if (status != null)
                        {
                            status("Ref X, Y");
                        }
                        sentCorrection = 0;
                    }
                    else
                    {
                        // One frame is skipped after each correction, because the correction sets
                        // sentCorrection to 1.
                        if (sentCorrection > 0)
                        {
                            sentCorrection--;
                            break;
                        }
                        imageCount++;
                        double difX = centroid.XCentroid - refX;
                        double difY = centroid.YCentroid - refY;
                        // Negating the offset turns it into the vector from the star back to the
                        // reference, which is the direction to move.
                        difX = -difX;
                        difY = -difY;
                        if (status != null)
                        {
                            status(String.Format("X:{0} Y:{1}", difX.ToString("F1"), difY.ToString("F1")));
                        }
                        double difAngle = DifXYtoAngle(difX, difY);
                        difAngle -= angle;
                        difPix = Math.Sqrt(Math.Pow(difX, 2) + Math.Pow(difY, 2));

                        // The offset length is turned into a calibration-scaled amount and split
                        // along the calibrated east axis at angle and the axis at right angles to
                        // it. Example: a star at reference+(3,4) with angle 0.927 and mag 3 gives
                        // difAngle π and mag2 15, so difX = -15 and difY ≈ 0.
                        double mag2 = difPix * mag * corrGain;
                        difX = mag2 * Math.Cos(difAngle);
                        difY = mag2 * Math.Sin(difAngle);
                        if (RevUD)
                        {
                            difY = -difY;
                        }
                        // Using the same factor as the calibration pulse means 15 units again give
                        // 1527 ms at scale 0.1018; in the example above that is a 1527 ms west
                        // pulse.
                        Double milCo = difX * secPerPix * 1000;
                        Double milNo = difY * secPerPix * 1000;

                        Autostar.Direction dirY;
                        Autostar.Direction dirX;
                        int moveX;
                        int moveY;
                        // A zero component goes to the west or south branch with a length of zero.
                        if (milCo > 0)
                        {
                            dirX = Autostar.Direction.east;
                            moveX = (int)milCo;
                        }
                        else
                        {
                            dirX = Autostar.Direction.west;
                            moveX = (int)(-milCo);
                        }
                        if (milNo > 0)
                        {
                            dirY = Autostar.Direction.north;
                            moveY = (int)milNo;
                        }
                        else
                        {
                            dirY = Autostar.Direction.south;
                            moveY = (int)(-milNo);
                        }
                        if (roi != null)
                        {
                            // The cap is worked out again on every correction so that changes to
                            // the ROI size or gain take effect; each axis is cut to it on its own.
                            MaxCorTime = (int)((Math.Min(roi.XSize, roi.YSize) / 2) * secPerPix*1000*corrGain);
                            if (MaxCorTime > 9000) MaxCorTime = 9000;
                        }
                        if (moveX > MaxCorTime)
                        {
                            moveX = MaxCorTime;
                        }
                        if (moveY > MaxCorTime)
                        {
                            moveY = MaxCorTime;
                        }

                        theScope.Guide(dirY, moveY, dirX, moveX);
                        sentCorrection = 1;
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Gives the direction of (difX, difY) in radians from 0 to 2π, going counter-clockwise
        /// from +X. For example, (-1, 1) gives 3π/4, (-1, 0) gives π and (0, -1) gives 3π/2.
        /// </summary>
        private double DifXYtoAngle(double difX, double difY)
        {
            double angle;
            // These axis cases avoid dividing by zero; (0,0) gives π/2, and (0, negative) reaches
            // 3π/2 through the last branch below.
            if (difX == 0)
            {
                angle = Math.PI / 2;
            }
            else if (difY == 0)
            {
                angle = 0;
            }
            else
            {
                angle = Math.Atan(Math.Abs(difY / difX));
            }

            if ((difX < 0) && (difY > 0)) // second quad
            {
                angle = Math.PI - angle; // this results in a flip in the guide step analysis  
            }
            else if ((difX < 0) && (difY <= 0)) // 3rd quad
            {
                angle = Math.PI + angle;
            }
            else if ((difX >= 0) && (difY < 0))
            {
                angle = 2 * Math.PI - angle;
            }
            return angle;
        }
        /// <summary>
        /// Pixel distance between the star and the reference, set by each guide correction.
        /// </summary>
        private double difPix; // mostly instrumented
        public double DifPix
        {
            get { return difPix; }
        }
	}
}
