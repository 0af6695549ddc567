using System.Windows.Forms;

using Valvinex.Imager;


namespace Valvinex.Imaging
{
	/// <summary>
	/// Automatically adjusts the imager's offset and exposure.
	/// </summary>
	public class AutoAdjust: IImageProcessable
	{
		///<summary>
		/// State machine states
		///</summary>
		private enum	state
		{
			findOffset=0,
			exposureFwd=1,
			tweekExp=2,
			done=3,
		}

		private const int skipImgConst=1;

		/// <summary>
		/// Message handler
		/// </summary>
		public event RedisplayImageHandler OnRedisplay;
		
	
		public event ProcessingCompleteHandler OnProcessComplete;

		///<summary>
		/// Status messages associated with auto adjust
		///</summary>
		public event AImager.StatusHandler OnStatus;

		private AImager theImager;
		
		/// <summary>
		/// holds a histogram instance to get max min values
		/// </summary>
		private Histogram	histo;
		
		/// <summary>
		/// Used to get the next exposure value
		/// </summary>
		private ExposureInc expInc;
		
		/// <summary>
		/// keeps track of the last image exposure evaluated
		/// </summary>
		private double lastStdDev;
		
		/// <summary>
		/// saves the exposure time we are expecting from the log thread
		/// </summary>
		private double exposure;
		
		/// <summary>
		/// The last image aquired, used to display as we go
		/// through a multiple image exposure
		/// </summary>
		private ValvinexImage lastImage;
	
		/// <summary>
		/// number of iamges to skip after the command 
		/// so the exposure comes out right
		/// </summary>
		private int skipImg;
	
		/// <summary>
		/// Offset to be inserted to position the histogram center
		/// </summary>
		private double offset;
	
		/// <summary>
		/// slew factor
		/// </summary>
		private double oFact;
	
		/// <summary>
		/// last max min difference
		/// </summary>
		private int lastSpan;
	
		/// <summary>
		/// State machine variable
		/// </summary>
		private state	currState;
	
		/// <summary>
		/// Constant
		/// </summary>
		private const double offsetFactor=0.005;

		/// <summary>
		/// Constant
		/// </summary>
		private const int minSpan=180;

		///<summary>
		/// Constructor of an autoadjust
		///</summary>
		public AutoAdjust(AImager imgr)
		{
			theImager=imgr;
			histo=new Histogram();
			expInc=new ExposureInc();
		}
		#region IMEADEImageProcessManager members

		/// <summary>
		/// Exposure time determined by the auto adjust process
		/// </summary>
		public double	Exposure
		{
			get { return exposure; }
		}

		/// <summary>
		/// Initialize all the process variables used by the
		/// State machine
		/// </summary>
		public int InitProcess()
		{
			// first we need to set the gain to 1, offset to 0.5 exposure to 1
				theImager.Gain=1;
				
			// Don't lose the existing offset, or we might produce
			// false values
			offset=theImager.Offset;
			// Zero is treated as unset and replaced with 0.5; any other existing offset is kept as
			// the starting point.
			if(offset==0)
				offset=theImager.Offset=0.5;
			oFact=1;
			// Exposure starts at 1 second, which findOffset uses to detect a saturated first
			// frame.
			theImager.ExposureTime=exposure=1;
			theImager.RedGreenScl=1;
			theImager.BlueGreenScl=1;
			currState=state.findOffset;
			skipImg=skipImgConst;
			lastStdDev=0;

			if(OnStatus!=null)
				OnStatus("init");

			// The return value tells the caller how many images are skipped before the first one
			// is evaluated.
			return skipImgConst;
		}

		///<summary>
		/// Gets the last image acquired, used to display as we go through
		/// a multi exposure process.
		///</summary>
		///<value>
		/// A reference to the last image acquired
		///</value>
		public ValvinexImage LastImage
		{
			get { return lastImage; }
		}

		///<summary>
		/// Gets the last image offset that resulted from the current 
		/// auto adjust processing
		///</summary>
		public double Offset
		{
			get { return offset;}
		}

		/// <summary>
		/// Process an image
		/// </summary>
		public void ProcessImage(ref ValvinexImage image, ROI roi)
		{
			lastImage=image;	// in case we don't have another image to display
			
			
			// skip some number of images if required to 
			// let the exposure settle out after an offset or exposure change occured
			if(skipImg > 0)
			{
				// The skipped frame was taken with the old settings, so it is stored for display
				// but not analysed.
				skipImg--;
				return;
			}
			
			// get the maximum value of the image
			histo.ProcessImage(ref image, null);

			switch (currState)
			{
				case state.findOffset:
						// Only on the first pass at 1 second: if the brightest value is above 95%
						// of full scale, exposure drops to 0.0001 seconds before tuning offset.
						if(exposure == 1 && histo.MaxMonoTableValue > (image.MaxIntensity * .95))
						{
							exposure=theImager.ExposureTime=0.0001;
							skipImg=skipImgConst;
							return;
						}
					int expectedMinVal;
					// The target minimum depends on bit depth: 5000 for images over 256 levels,
					// else 15; the accepted band runs up to about 1.414 times that, e.g. 5000 to
					// 7070.
					if(image.MaxIntensity>256)
						expectedMinVal=5000;
					else
						expectedMinVal=15;

						// >20 to handle noise, sort of
						if(histo.MinMonoTableValue < expectedMinVal ||
							histo.MinMonoTableValue > expectedMinVal*1.414)
						{
							if(offset != 0)
							{
								// A zero minimum is clipped, so the error cannot be measured;
								// offset steps up by a fixed 0.1 instead.
								if(histo.MinMonoTableValue == 0)
									offset=offset+0.1;
							 else
								 offset=offset+(expectedMinVal - histo.MinMonoTableValue) / image.MaxIntensity * oFact;

								// oFact drops by 0.1 per correction (1.0, 0.9, ... 0.5); once it
								// reaches 0.5 the next correction also moves on to exposure
								// tuning, which bounds the offset loop to about six passes that
								// have a non-zero minimum.
								if(oFact> 0.5)
								{
									if(histo.MinMonoTableValue != 0)
										oFact=oFact-0.1;
								}
								else
								{
									currState=state.exposureFwd;
								}

								// Offset is never sent negative.
								if(offset < 0)
									offset = 0;

								theImager.Offset=offset;
								theImager.ExposureTime=exposure;
								skipImg=skipImgConst;
								if(OnStatus!=null)
									OnStatus("Adj offset:" + offset.ToString("F3"));
							}
							else
								currState = state.exposureFwd;
						}
						else
							currState=state.exposureFwd;
						break;

					case state.exposureFwd:
						
							// this means the exposure is timing, the camera has a complex
							// time base so you have to do repetitive cycles to get an exact
							// time. So increase by a multiplier until we get this condition.
						if(histo.MaxMonoTableValue < image.MaxIntensity * .7
							&& exposure < 1)
						{
							exposure=expInc.incExp(exposure);
							theImager.ExposureTime=exposure;
							skipImg=skipImgConst;
							if(OnStatus!=null)
								OnStatus("Adj exposure:" + exposure.ToString("F4"));
							lastStdDev=histo.StdDev;
						}
						else // done
						{
							// State done only logs status; it never changes settings again until
							// InitProcess is called.
							skipImg=skipImgConst;
							lastSpan=0;
							if(OnProcessComplete!=null)
								OnProcessComplete(this, null);
							if(OnStatus!=null)
								OnStatus("done");
							currState=state.done;
							theImager.ColorBalNextImage=true;
						}
						break;

					case state.done:
						if(OnStatus!=null)
							OnStatus("done state");
						break;

					default:
						break;	
			}
		}

		#endregion
	}
}
