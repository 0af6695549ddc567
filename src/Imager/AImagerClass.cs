using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Threading;
using System.Xml.Serialization;
using System.IO;


using Valvinex.Imager;
using Dsi;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
	/// <summary>
	/// Used on an image arrived message
	/// </summary>
	public class ImageEventArgs: EventArgs
	{
		///<summary>
		/// A reference to the image
		///</summary>
		public readonly ValvinexImage theImage;

		///<summary>
		/// Whether re-process is indicated
		///</summary>
		public readonly bool reProcess;

		///<summary>
		/// Constructor with an image.
		///</summary>
		///<param name="pImage">
		/// A reference to an image
		///</param>
		public ImageEventArgs(ValvinexImage pImage)
		{
			theImage = pImage;
			reProcess = false;
		}

		///<summary>
		/// Constructor with an image and re-process status
		///</summary>
		///<param name="pImage">
		/// A reference to an image.
		///</param>
		///<param name="rProc">
		/// whether re-process is indicated
		///</param>
		public ImageEventArgs(ValvinexImage pImage, bool rProc)
		{
			theImage = pImage;
			reProcess= rProc;
		}
	}

	///<summary>Abstract base class for all imagers</summary>
	public abstract class AImager
	{

		public enum ADCtype
		{
			WedgeHiSpd=1,
			WedgeLoSpd=2,
			Bits12=3,
			Bits16=4,
		}

		/// <summary>
		/// A handler for OnNewImage events
		/// </summary>
		public delegate void ImageHandler(Object Imager, ImageEventArgs imageRef);

		/// <summary>
		/// A handler for  OnFanSpeedChange  events
		/// </summary>
		public delegate void FanSpeedHandler(Object Imager, EventArgs args);

		/// <summary>
		/// A handler for  OnTempHeatsinkChange  events
		/// </summary>
		public delegate void HeatsinkTempHandler(Object Imager, EventArgs args);

		/// <summary>
		/// A handler for  OnTECPowerChange  events
		/// </summary>
		public delegate void TECPowerHandler(Object Imager, EventArgs args);

		///<summary>
		/// A handler for OnCCDTempChange events
		///</summary>
		public delegate void	CCDTempHandler(AImager imgr, double temp);

		/// <summary>
		/// STatus event handler
		/// </summary>
		public delegate void StatusHandler(string stat);

		/// <summary>
		/// Status values for an imager
		/// </summary>
		public enum ImagerStatusType
		{
			/// <summary>
			/// Indicates there is no imager
			/// </summary>
			NoImager=0,

			/// <summary>
			/// The same state as NoImager: the imager is not open
			/// </summary>
			Closed=NoImager,

			/// <summary>
			/// Indicates imager is idle and capable of
			/// accepting commands
			/// </summary>
			Idle=1,

			/// <summary>
			/// Indicates imager is acquiring image
			/// </summary>
			Imaging=2,

			/// <summary>
			/// Indicates an error occurred during imaging
			/// </summary>
			Error=3,

			/// <summary>
			/// During initialization
			/// </summary>
			Initializing=4
		}

		/// <summary>
		/// Status codes for the imager for asynchronous operation
		/// </summary>
		public enum ErrorCode
		{
			/// <summary>
			/// No error
			/// </summary>
			NoError=0,

			/// <summary>
			/// Error was reported by imager
			/// </summary>
			ImagerError=1,

			/// <summary>
			/// Some command was passed with unrecognized values
			/// </summary>
			UnrecognizedCommandString=2,

			/// <summary>
			/// No longer using this error
			/// </summary>
			UnrecognizedResposeString=3,

			/// <summary>
			/// No longer using this error
			/// </summary>
			ResponseBufferFull=4,

			/// <summary>
			/// No longer using this error
			/// </summary>
			ErrorParsingCommand=5,

			/// <summary>
			/// Connection between PC and imager failed
			/// </summary>
			ConnectionError=6,

			/// <summary>
			/// No longer used
			/// </summary>
			BadConnection=7,

			/// <summary>
			/// Imager reported some command error
			/// </summary>
			CommandError=8,

			/// <summary>
			/// After a reasonable time out
			/// </summary>
			CommandTimeout=9,

			/// <summary>
			/// Exposure type not one of the defined values
			/// </summary>
			UnknownExposureType=10,

			/// <summary>
			/// Passed unknown ADC type
			/// </summary>
			UnknownADCtype=11,

			/// <summary>
			/// Unknown stream framing method
			/// </summary>
			UnknownSFMethodType=12,

			/// <summary>
			/// Error creating data stream
			/// </summary>
			StreamAllocateError=13,

			/// <summary>
			/// Error opening data stream
			/// </summary>
			StreamStartError=14
		}

		/// <summary>
		/// Binning type
		/// </summary>
		public struct BinningType
		{
			///<summary>
			/// Bin width
			///</summary>
			private uint x;

			///<summary>
			/// Bin height
			///</summary>
			private uint y;

			///<summary>
			/// Constructor 
			///</summary>
			///<param name="xBin">
			/// Width
			///</param>
			///<param name="yBin">
			/// height
			///</param>
			public BinningType(uint xBin, uint yBin)
			{
				x=xBin;
				y=yBin;
			}

			///<summary>
			/// Gets and sets Bin width. A value of zero is stored as 1.
			///</summary>
			public uint X
			{
				get { return x; }
				// The property setters turn zero into 1, but the constructor stores zero as given,
				// so new BinningType(0,0) keeps 0 x 0.
				set { if(value>0)
						x=value;
					else
						x=1;
				}
			}

			///<summary>
			/// Gets and sets bin height. A value of zero is stored as 1.
			///</summary>
			public uint Y
			{
				get { return y; }
				set { if(value>0)
						y=value;
					else
						y=1;
				}
			}

			/// <summary>
			/// Returns a string representation of the bin type
			/// </summary>
			public override string ToString()
			{
				return string.Format("{0:D} X {1:D}", x, y);
			}
		}

		/// <summary>
		/// Region Of Interest type
		/// </summary>
		public struct ROItype
		{
			///<summary>
			/// ROI's upper X
			///</summary>
			public uint X1;

			///<summary>
			/// ROI's upper Y
			///</summary>
			public uint Y1;

			///<summary>
			/// ROI's width
			///</summary>
			public uint X2;

			///<summary>
			/// ROI's height
			///</summary>
			public uint Y2;

			///<summary>
			/// Allocates structure
			///</summary>
			///<param name="X1">
			/// ROI's upper X
			///</param>
			///<param name="Y1">
			/// ROI's upper Y
			///</param>
			///<param name="X2">
			/// ROI's width
			///</param>
			///<param name="Y2">
			/// ROI's height
			///</param>
			public ROItype(uint X1, uint Y1, uint X2, uint Y2)
			{
				this.X1=X1;
				this.X2=X2;
				this.Y1=Y1;
				this.Y2=Y2;
			}

			///<summary>
			/// Returns a string representation
			///</summary>
			public override string ToString()
			{
				// With a zero origin only the size is shown, e.g. 0,0,640,480 gives "640Wid X
				// 480Hig".
				if(X1==0 && Y1==0)
					return string.Format("{0:D}Wid X {1:D}Hig", X2, Y2);
				else
					return string.Format("{0:D},{1:D} Org: {2:D}Wid X {3:D}Hig", X1, Y1, X2, Y2);
			}
		}



		///<summary>
		/// Exposure type
		///</summary>
		public enum ExposureType
		{
			///<summary>
			/// Unknown exposure type
			///</summary>
			None=0,

			///<summary>
			/// Timed exposure
			///</summary>
			Timed=0x01,

			///<summary>
			/// Internal manual mode selected
			///</summary>
			ManualInternal=0x04,

			///<summary>
			/// External manual mode	
			///</summary>
			ManualExternal=0x08,

			///<summary>
			/// Manual timed mode, on assert.
			///</summary>
			ManualTimedPos=0x10,

			///<summary>
			/// Manual timed mode, on negation
			///</summary>
			ManualTimedNeg=0x20,

			///<summary>
			/// Auto expose mode
			///</summary>
			AutoExposure=100
		}


		///<summary>
		/// Fan speed options;
		///</summary>
		public enum FanSpeedType
		{
			///<summary>
			/// Fan off
			///</summary>
			Off=0,

			///<summary>
			/// Low speed
			///</summary>
			Low=1,

			///<summary>
			/// Medium speed
			///</summary>
			Med=2,

			///<summary>
			/// High speed
			///</summary>
			High=3,
		}

		///<summary>
		/// Vertical timing
		///</summary>
		public enum vertTiming
		{
			///<summary>
			/// Hi speed
			///</summary>
			HiSpeed=0,
			///<summary>
			/// Low noise
			///</summary>
			LoNoise=1,

			///<summary>
			/// overlap mode
			///</summary>
			Overlap=2,

			///<summary>
			/// Automatically selsct
			///</summary>
			Auto=3,
		}


		/// <summary>
		/// Used during image processes. Last error from subclass
		/// </summary>
		protected ErrorCode lastError;



		/// <summary>
		/// Image processes pending
		/// </summary>
		public ArrayList TheImageProcessorList;

		/// <summary>
		/// Image processes pending to be applied before dark subtraction and such
		/// </summary>
		public ArrayList TheRawImageProcessorList;

		/// <summary>
		/// A thread to do the image acquisition
		/// </summary>
		protected Thread myThread;

		/// <summary>
		/// Holds a sub for taking dark images, allowing one
		/// to be subtracted when doing imagery
		/// </summary>
		protected DarkSub darkSub;

		
		
		/// <summary>
		/// True if there were one or more settings changed in the switch
		/// statement when the imager class was used. Reset when image is aquired.
		/// </summary>
		protected bool imagerSettingsChanged;

		

		#region image shaping variables

		/// <summary>
		/// Low and high stretch values to know where to cut off the image display
		/// </summary>
		protected double loStretch;
		/// <summary>
		/// High
		/// </summary>
		protected double hiStretch;
		/// <summary>
		/// Luminance corection
		/// </summary>
		protected double gamma;
		#endregion

		/// <summary>
		/// The imagers status
		/// </summary>
		protected ImagerStatusType imagerStatus;
		/// <summary>
		/// exposure time in seconds
		/// </summary>
		protected double exposureTime;
		/// <summary>
		/// Pixel binning in x and y
		/// </summary>
		protected BinningType binning;
		/// <summary>
		/// A sub area of the entire image array
		/// </summary>
		protected ROItype rOI;
	
		/// <summary>
		/// Size of largest supported image size at the currently set bin level
		/// </summary>
		protected ROItype maxImageSize;

		/// <summary>
		/// Cooling power limiter 0 to 100 %
		/// </summary>
		protected double limitCoolingPower;
	
		
		#region private cooling variables

		/// <summary>
		/// Cooler temp in Celsius
		/// </summary>
		protected double tempSetPoint;

		/// <summary>
		/// Last measured CCD temperature in Celsius
		/// </summary>
		protected double CCDtemp;

		/// <summary>
		/// Last measured heat sink temperature in Celsius
		/// </summary>
		protected double tempHeatSink;

		/// <summary>
		/// Power given to the TEC
		/// </summary>
		protected double tECPower;
		#endregion

		///<summary>
		/// True if cooler is on
		///</summary>
		protected bool coolerOn;

		///<summary>
		/// Exposure mode
		///</summary>
		protected ExposureType exposureSetting=ExposureType.Timed;
		///<summary>
		/// Number of sequential images to capture
		///</summary>
		protected int exposureCount;
		///<summary>
		/// Modified flush flag
		///</summary>
		protected bool modifiedFlushOn;
	
		#region special imager variables

		/// <summary>
		/// Fan speed
		/// </summary>
		protected FanSpeedType fanSpeed;

		/// <summary>
		/// Gain in e-/count. Greater than 1, e- per ADU
		/// </summary>
		protected double gain;

		/// <summary>
		/// Offset in counts
		/// </summary>
		protected double offset;

		/// <summary>
		/// Vertical timing mode
		/// </summary>
		protected vertTiming verticalTiming;

		/// <summary>
		/// Indicates whether the sensor is a Bayer pattern color sensor.
		/// </summary>
		protected bool		isColor = false; 

		///<summary>
		/// Type of A/D converter being used.
		///</summary>
		protected ADCtype aDCSelect;
		#endregion


		#region some flags and period counting variables
		/// <summary>
		/// Whether to continue live mode
		/// </summary>
		protected bool	live;

		/// <summary>
		/// This flag strictly exists so that the gui can
		/// set the current color to 1 based on the semantics
		/// </summary>
		protected bool	colorBalNextImage;

		/// <summary>
		/// Correct green to red in color sensor
		/// </summary>
		protected double redGreenScl=1.0;

		/// <summary>
		/// Correct green to blue
		/// </summary>
		protected double blueGreenScl=1.0;
		#endregion

		/// <summary>
		/// True if the dark subtraction is enabled
		/// </summary>
		protected bool darkSubEnabled;

		/// <summary>
		/// Copy of the user settings to get layout info
		/// </summary>
		protected UserSettings userSettings;

		/// <summary>
		/// For checking if the imager has a controller capable
		/// of monochrome or not. If there is a sillicon color
		/// photo diode, set this true. It is set false by the
		/// tds64SX
		/// </summary>
		public bool Mono = false;

		///<summary>
		/// Allows abort to be processed
		///</summary>
		protected bool abort;

		#region events
		/// <summary>
		/// OnNewImage event handler.
		/// </summary>
		public event ImageHandler OnNewImage;

		/// <summary>
		/// status events of a major nature
		/// </summary>
		public virtual event StatusHandler OnStatus;

		/// <summary>
		/// On fan speed change
		/// </summary>
		public event FanSpeedHandler OnFanSpeedChange;

		/// <summary>
		/// When CCD temperature changes state
		/// </summary>
		public virtual event CCDTempHandler OnCCDTempChange;

		/// <summary>
		/// When heat sink temerature changes
		/// </summary>
		public virtual event HeatsinkTempHandler OnTempHeatsinkChange;

		/// <summary>
		/// When TEC power changes
		/// </summary>
		public event TECPowerHandler OnTECPowerChange;
		#endregion

		///<summary>
		/// Imager's version number string
		///</summary>
		///<value>
		/// Varies with the imager
		///</value>
		public abstract string Version {get; }

		/// <summary>
		/// Get a reference to the current image
		/// </summary>
		public abstract ValvinexImage CurrentImage {get;}


		/// <summary>
		/// Show the Imagers control dialog
		/// </summary>
		/// <param name="parent">Parent form needed to create control dialog</param>
		public abstract void ControlDialog(Form parent);

		/// <summary>
		/// Create a list of available imagers
		/// </summary>
		/// <returns>Null if no imagers exist, a string array with one or more element with an imager name</returns>
		public abstract string[] ImagerList();

		/// <summary>
		/// Initialize the imager by name
		/// </summary>
		/// <param name="ImagerName">Name of imager from ImagerList function and imager selected in dialog</param>
		/// <returns>ErrorCode returned during initialzation processing steps</returns>
		public abstract ErrorCode InitImager(string ImagerName);
		/// <summary>
		/// Runs on the thread made by CreateImagingThread and must leave imagerStatus at Idle when
		/// it finishes, or AbortImaging never returns.
		/// </summary>
		protected abstract void imageThread();

		///<summary>
		/// Returns an imager error code
		///</summary>
		public ErrorCode LastError
		{
			get { return lastError;}
		}

		///<summary>
		/// Overridden by derived imagers. Releases all allocated resources
		///</summary>
		public virtual void Dispose()
		{
		}


		/// <summary>
		/// Release all the allocated resources associated with imager.
		/// </summary>
		public virtual void disconnect()
		{
		}
	
		/// <summary>
		/// Current imager status
		/// </summary>
		public virtual ImagerStatusType ImagerStatus
		{
			get {return imagerStatus;}
		}

		/// <summary>
		/// Returns serial number of camera head control
		/// </summary>
		public virtual ulong SerialNum
		{
			get {return 0;}
		}

		/// <summary>
		/// Returns the serial ID number if it exists, or "Unspecified"
		/// </summary>
		public virtual string CCDNumber
		{
			get {return "Unspecified";}
			// The base class ignores any value set.
			set {return;}
		}

		/// <summary>
		/// Exposure time in seconds
		/// </summary>
		public virtual double ExposureTime
		{
			get {return exposureTime;}
			set {exposureTime=value;}
		}

		/// <summary>
		/// Pixel binning x width by y height.
		/// </summary>
		public virtual BinningType Binning
		{
			get {return binning;}
			// Only binning marks the settings as changed; the other setters here leave
			// imagerSettingsChanged alone.
			set {binning=value; imagerSettingsChanged=true;}
		}

		/// <summary>
		/// describes the region of interest that is
		/// selected for acquiring images
		/// </summary>
		public virtual ROItype ROI
		{
			get {return rOI;}
			set {rOI=value;}
		}

		/// <summary>
		/// Gets the size of the largest available image
		/// </summary>
		public virtual ROItype MaxImageSize
		{
			get {return maxImageSize;}
		}

		/// <summary>
		///  Maximum allowable power for cooling (Percent, 0.0 to 100.0%)
		/// </summary>
		public virtual double LimitCoolingPower
		{
			get {return limitCoolingPower;}
			set {limitCoolingPower=value;}
		}

		/// <summary>
		///  Temperature set point (Celsius).  Temp does not refresh when
		///  Cooler has not been powered on
		/// </summary>
		public virtual double TempSetPoint
		{
			get {return tempSetPoint;}
			set {tempSetPoint=value;}
		}

		/// <summary>
		///  Last measured temperature of the CCD itself.  Temp does not refresh when
		///  Cooler has not been powered on
		/// </summary>
		public virtual double CCDTemp
		{
			get {return CCDtemp;}
		}

		/// <summary>
		/// Temp of the heat sink
		/// </summary>
		public virtual double TempHeatSink
		{
			get {return tempHeatSink;}
		}

		///<summary>
		/// Amount of power given to the TEC
		///</summary>
		public virtual double TECPower
		{
			get {return tECPower;}
		}

		///<summary>
		/// Powers the cooler on or off
		///</summary>
		public virtual bool CoolerOn
		{
			get {return coolerOn;}
			set {coolerOn=value;}
		}

		///<summary>
		/// Gets or sets exposure mode
		///</summary>
		///<value>
		/// Valid values are, ExposureType.None, 
		/// ExposureType.Timed, ExposureType.ManualInternal, ExposureType.ManualExternal,
		/// ExposureType.ManualTimedPos and ExposureType.ManualTimedNeg
		///</value>
		virtual public ExposureType ExposureSetting
		{
			get {return exposureSetting;}
			set {exposureSetting=value;}
		}

		///<summary>
		/// Gets or sets the number of photos to take in a sequence
		///</summary>
		virtual public int ExposureCount
		{
			get {return exposureCount;}
			set {exposureCount=value;}
		}

		///<summary>
		/// Modified flush flag, on or off.
		///</summary>
		public virtual bool ModifiedFlushOn
		{
			get { return modifiedFlushOn;}
			set {modifiedFlushOn=value;}
		}

		///<summary>
		/// Imager's fan speed
		///</summary>
		public virtual FanSpeedType FanSpeed
		{
			get { return fanSpeed;}
			set {fanSpeed=value;}
		}

		///<summary>
		/// Input amplifier gain, in e-/DN
		///</summary>
		public virtual double Gain
		{
			get {return gain;}
			set {gain=value;}
		}

		///<summary>
		/// Input amplifier offset, in DN
		///</summary>
		public virtual double Offset
		{
			get {return offset;}
			set {offset=value;}
		}

		///<summary>
		/// Vertical clocking mode
		///</summary>
		///<value>
		/// Valid values are vertTiming.HiSpeed, vertTiming.LoNoise,
		/// vertTiming.Overlap, and vertTiming.Auto.
		///</value>
		virtual public vertTiming VerticalTiming
		{
			get {return verticalTiming;}
			set {verticalTiming=value;}
		}

		///<summary>
		/// Gets an indication of whether the imaging device is a colored device
		///</summary>
		///<value>
		/// true or false
		///</value>
		public virtual bool IsColor
		{
			get {return isColor; }
		}

		///<summary>
		/// Analog to digital converter type being used
		///</summary>
		///<value>
		/// Valid values are,
		/// ADCtype.WedgeHiSpd, ADCtype.WedgeLoSpd,
		/// ADCtype.Bits12, and ADCtype.Bits16
		///</value>
		virtual public ADCtype ADCSelect
		{
			get {return aDCSelect;}
			set {aDCSelect=value;}
		}

		/// <summary>
		/// keep going after next image in live mode
		/// </summary>
		public virtual bool	Live
		{
			get { return live;}
		}

		///<summary>
		/// To set the color tweek to 100% on the next
		/// image acquired (on the K51 aka TDS64SX)
		///</summary>
		public virtual bool ColorBalNextImage
		{
			get {return colorBalNextImage;}
			set {colorBalNextImage=value;}
		}

		/// <summary>
		/// Factor to correct for green being stronger than red as applied by the camera
		/// </summary>
		public virtual double RedGreenScl
		{
			get { return redGreenScl;}
			set { redGreenScl=value;}
		}

		/// <summary>
		/// Factor to correct for green being stronger than blue as applied by the camera
		/// </summary>
		public virtual double BlueGreenScl
		{
			get { return blueGreenScl;}
			set { blueGreenScl=value;}
		}


		///<summary>
		/// If true, the dark subtraction is enabled
		///</summary>
		public bool DarkSubEnabled
		{
			get {return darkSubEnabled;}

			set 
			{
				// Enabling succeeds only if a matching dark file exists at the moment of the call;
				// otherwise the flag is forced false even when true was requested.
				if(value && CheckDarkDir())
				{
					darkSubEnabled=true;
					// The DarkSub is created once and keeps the imager name it was given here, so
					// a later Name change does not reach it.
					if(darkSub==null)
					{
						darkSub=new DarkSub();
						darkSub.ImagerName=this.Name;
					}
				}
				else
				{
					darkSubEnabled=false;
				}
			}
		}

		/// <summary>
		/// Check if there is a suitable darkfile
		/// </summary>
		/// <returns>True if there are any files with Dark in the file name</returns>
		public bool CheckDarkDir()
		{
			// Returns false rather than throwing when the dark directory is missing, so enabling
			// dark subtraction quietly stays off.
			if(!Directory.Exists(userSettings.DarkDir)) return false;

			DirectoryInfo di=new DirectoryInfo(userSettings.DarkDir);
			FileInfo[] fi;
			
			// Only FITS files whose name starts with the imager name followed by "Dark" count, so
			// renaming the imager hides its existing darks.
			fi=di.GetFiles("" + Name + "Dark" + "*" + ValvinexImage.FileTypeExt
				(ValvinexImage.FileType.Fits3P));
			// Any single match is enough; the files are not opened or checked for binning, size or
			// exposure here.
			if(fi.Length==0) return false;
				
			return true;
		}

		/// <summary>
		/// Stops the imager from aquiring an image. Will abort only
		/// if the imaging is by looping.
		/// </summary>
		public ErrorCode StopImaging()
		{
			// Only clears live, so the current exposure finishes and the loop ends after it;
			// AbortImaging is needed to cut a frame short.
			live=false;
			return ErrorCode.NoError ;

		}
		///<summary>
		/// Creates the thread for acquiring the image.
		///</summary>
		///<param name="continuous">
		///True for live imaging mode.
		///</param>
		public	ErrorCode	BeginImaging(bool continuous)
		{
			// These flags are set before the status check so a running thread sees the new live
			// mode and a cleared abort.
			live=continuous;
			abort=false;

			// A new thread starts only from Idle; a call while imaging, initializing or in error
			// just updates live and abort and still returns NoError.
			if(imagerStatus==ImagerStatusType.Idle)
			{
				// Status is set to Imaging before the thread starts so a second call cannot start
				// a second thread; the thread must set it back to Idle when it ends.
				imagerStatus=ImagerStatusType.Imaging;
				CreateImagingThread();
			}

			return ErrorCode.NoError;
		}

		/// <summary>
		/// Creates a thread for acquiring imagery from the device
		/// </summary>
		private void CreateImagingThread()
		{
			myThread = new Thread(new ThreadStart(imageThread));
			// Lowest priority keeps acquisition from starving the user interface thread.
			myThread.Priority	= ThreadPriority.Lowest;
			myThread.Start();
		}


		/// <summary>
		/// Simple base class that aborts a running exposure
		/// and waits for the imager to go to idle.
		/// </summary>
		///<returns>
		/// Always returns NoError since we are guaranteed to
		/// finish in relatively short time.
		///</returns>
		public virtual ErrorCode AbortImaging()
		{
			if(imagerStatus==ImagerStatusType.Imaging)
			{
				// Clearing live as well as setting abort stops a continuous loop from starting
				// another frame after the current one is dropped.
				live=false;
				abort=true;
				// This waits with no timeout; if imageThread never sets the status back to Idle,
				// the caller blocks forever.
				while(imagerStatus!=ImagerStatusType.Idle)
				{
					Thread.Sleep(10);
				}
			}
			return ErrorCode.NoError;
		}


		///<summary>
		/// Sends an OnNewImage event
		///</summary>
		///<param name="obj">
		/// The object on which the event is to occur, "this", in all cases
		///</param>
		///<param name="args">
		/// An image reference
		///</param>
		protected void SendOnNewImage(object obj, ImageEventArgs args)
		{
			// The handler runs on the calling thread, usually the imaging thread, so form
			// subscribers must marshal to the UI thread themselves.
			if(OnNewImage!=null)
				OnNewImage(obj, args);
		}

		/// <summary>
		/// Sends an error on the Status Change event
		/// </summary>
		/// <param name="stat"></param>
		protected void SendOnStatus(string stat)
		{
			if(OnStatus!=null)
				OnStatus(stat);
		}

		/// <summary>
		/// Called to find out if image acquistion is able to
		/// process an abort.
		/// </summary>
		public virtual bool Abortable
		{
			get { return false;}
		}

		/// <summary>
		/// Gets/Set the low value for the stretch function
		/// </summary>
		public virtual double LoStretch
		{
			get { return loStretch;}
			set { loStretch=value;}
		}

		/// <summary>
		/// Gets/Set the high value for the stretch function
		/// </summary>
		public virtual double HiStretch
		{
			get { return hiStretch;}
			set { hiStretch=value;}
		}

		/// <summary>
		/// Gets/Set Luminance correction factor
		/// </summary>
		public virtual double Gamma
		{
			get { return gamma;}
			set { gamma=value;}
		}

		/// <summary>
		/// Whether the display stretch is set automatically
		/// </summary>
		public bool AutoStretch;

		/// <summary>
		/// Value used by the automatic stretch
		/// </summary>
		public int AutoStretchVal;


		/// <summary>
		/// The class name of the imager
		/// </summary>
		protected string name;

		///<summary>
		/// Name of the imager.
		///</summary>
		///<value>
		/// The class name of the imager
		///</value>
		public virtual string Name
		{
			get {return name;}
			set {name=value;}
		}

		/// <summary>
		/// A string representing anonymity
		/// </summary>
		public static string NoName
		{
			get { return "emaNoN";}
		}

	}
}
