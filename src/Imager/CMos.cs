/*
 * Drives a CMOS imager through a native library and delivers its frames through the shared imager
 * pipeline. The constructor reads the library's version, revision, date and description, and sets
 * ready only when both version calls succeed and the version lies in the supported range.
 * InitImager opens the device, reads the gain, offset and exposure control ranges used to scale
 * user values, and sets a starting exposure. imageThread then grabs frames into two alternating
 * image objects, waits out repeated or skipped frames by checksum, and runs raw processors, dark
 * subtraction and processors in that order before raising a new-image event. Each native call sits
 * in a Call* wrapper that turns a thrown exception into a false return. The control properties
 * talk to the driver only while the status is not Closed; otherwise they just store or return the
 * cached field.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using Valvinex.Imaging;

namespace Valvinex.Imager
{
public partial class CMos : AImager
{

   const string            dll="cmosImagerMFC.dll";

   /// <summary>
   /// Handlers added and removed through OnStatus.
   /// </summary>
   private StatusHandler   status=null;
   private bool            ready;
   private uint            version;
   private uint            revision;
   private string          date;
   private string          description;
   /// <summary>
   /// Minimum and span of the driver's integer range for gain and offset, filled by InitImager; a
   /// user value v is sent as (int)(v*Fac+Os), so with a gain range of 0..255 a gain of 0.5 gives
   /// 127.5, truncated to 127.
   /// </summary>
   private double          gainOs;
   private double          gainFac;
   private double          offsetOs;
   private double          offsetFac;
   private double          expOs;
   private double          expFac;
   /// <summary>
   /// Two image objects that imageThread fills in turn, so the frame just delivered is not the
   /// object refilled on the next pass.
   /// </summary>
   private ValvinexImage[]    currentImage;
   /// <summary>
   /// Checksum of the last delivered frame; a new grab with the same non-zero checksum is treated
   /// as a repeat and re-read.
   /// </summary>
   private int				  lastCheckSum=0;
   private int             currentImageIdx=0;
   private static readonly uint        minVersionSupported=1;
   private static readonly uint        maxVersionSupported=1;

   /// <summary>
   /// Each member's number (Offset 0 through ResolutionDialog 6) is passed to the native control
   /// calls as the control ID, so the order of the members decides what the driver receives.
   /// </summary>
   private enum Control
   {
      Offset=0,
      Gain,
      Binning,
      ROI,
      Exposure,
      ControlDialog,
      ResolutionDialog
   }
          
   #region imports
    [DllImport(dll)]
    private static extern uint GetApiVersion();

    [DllImport(dll)]
    private static extern uint GetApiRevision();

    [DllImport(dll)]
    private static unsafe extern bool GetApiDate(sbyte *buffer, uint bufLeng, uint *copied);

    [DllImport(dll)]
    private static unsafe extern bool GetApiDescription(sbyte *buffer, uint bufLeng, uint *copied);

    [DllImport(dll)]
    private static extern uint InitImagerDirect();

    [DllImport(dll)]
    private static extern void ShutdownImager();

    [DllImport(dll)]
    private static unsafe extern uint GetImage(ulong *buffer, uint *width,
                                               uint *height, uint *bpp);

    [DllImport(dll)]
    private static unsafe extern bool GetImagerControl(uint control, int *val,
                                                       sbyte *auto);

    [DllImport(dll)]
    private static extern bool SetImagerControl(uint control, int val, sbyte auto);

    [DllImport(dll)]
    private static unsafe extern bool GetImagerControlRange(uint control, int *min,
                                                            int *max);
    #endregion

   /// <summary>
   /// The Synchronized accessors lock the instance while handlers are added or removed.
   /// </summary>
   public override event StatusHandler OnStatus
   {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add {status+=value;}
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove {status-=value;}
   }

   /// <summary>
   /// The same name is handed to DarkSub, which only accepts dark files whose names contain it.
   /// </summary>
   public override string Name{get{return("LPI");}}
  
   public bool Ready 
   {
      get {return(ready);}
   }

   public uint Revision
   {
      get {return(revision);}
   }

   public string Date
   {
      get {return(date);}
   }

   public string Description
   {
      get {return(description);}
   }

   //******************************** constructor ****************************
   // Check the validity of the version to the expected version
   // and initialize the version array
   //*************************************************************************

   private void InitMembers(bool constructing)
   {
      // ready stays false unless the constructor's version check passes, so if the native calls
      // fail, Version reports the bad-library text.
      ready      =false;
      version    =0;
      revision   =0;
      date       ="";
      description="";
      isColor=true;     // force color settings
   }

   private DateTime lastTime=DateTime.Now;
   /// <summary>
   /// Number of changed frames still to discard; the ExposureTime setter sets it to 6 for exposures
   /// over 1 s, and the grab loop in imageThread counts it down.
   /// </summary>
   private int skipImage=0;
   public CMos():base()
   {
       userSettings=new UserSettings();
       InitMembers(true);

      // get apo version
      bool    retCode;
      // retCode is false if the library cannot be loaded or the call throws; in that case version
      // keeps the 0 set by InitMembers.
      retCode=CallGetApiVersion(ref version);

      // get api revsion
      bool    retCode2;
      retCode2=CallGetApiRevision(ref revision);
        
      // get apo date
      CallGetApiDate(ref date,50);
         
      // get api desription
      CallGetApiDescription(ref description,100);

      // Only version and revision decide readiness; a failed date or description read leaves those
      // strings empty. With both calls succeeding, version 1 sets ready, while 0 or 2 leaves it
      // false.
      if (retCode)
      {
        if (retCode2 && version>=minVersionSupported && 
            version<=maxVersionSupported)
          ready=true;
      }

      // Created here so imageThread can use it as soon as dark subtraction is enabled.
      darkSub=new DarkSub();

   }

   public override void ControlDialog(Form parent)
   {
      bool bRet=true;
      bool auto;
      int val;
      // Reads the ControlDialog control from the driver; the returned value, auto flag and success
      // flag are discarded.
      CallGetImagerControl(ref bRet,(uint)Control.ControlDialog,out val,out auto);
   }

   public override void Dispose()
   {
      // The wrapper swallows any exception from the shutdown call, so Dispose does not throw from
      // it.
      CallShutdownImager();
   }
          
   //******************************** Version ********************************
   // Return a string of the current version and revision
   // number
   //*************************************************************************
   public override string Version 
   {
      get
      {
         return(ready)?"Ver:"+version.ToString()+
                     " Rev:"+revision.ToString()+
                     " On:"+date+
                     " What:"+description:"Bad cmosImagerMFC dll";
      }
   }

   

   //******************************** CurrentImage ***************************
   // Return a ValvinexImage class of the current Image
   //*************************************************************************

   public override ValvinexImage CurrentImage
   {
      // Gives the object imageThread filled last; until the first frame is grabbed the array is
      // null.
      get{return(currentImage[currentImageIdx]);}
   }

   //******************************* SerialNum *******************************
   // Return a the serial number of the LPI Modell
   //*************************************************************************
   public override ulong SerialNum {get{return(0);}}

   //******************************* exposureTime **************************
   // Sets and Gets the exposure time in seconds
   //***********************************************************************
   public override double ExposureTime
   {
     set
     {
       exposureTime=value;
        // While Closed the value is only stored; InitImager later sets ExposureTime itself from
        // the saved settings, replacing it.
        if (imagerStatus!=ImagerStatusType.Closed)
        {
          bool bRet=true;
          // Seconds are sent as rounded milliseconds, so 1.5 s becomes 1500, and the current
          // exposure mode is sent as the auto flag with the same control.
          int expTime=(int)System.Math.Round(exposureTime*1000,0);
          CallSetImagerControl(ref bRet,(uint)Control.Exposure,expTime,exposureSetting==ExposureType.AutoExposure);
          // Only exposures above 1 s set the skip count; exactly 1 s does not.
          if (exposureTime>1)
             skipImage=6;
          UserSettings us=new UserSettings();
          us.Exposure=value;
        }
     }
     get							
     { 
        return exposureTime;
     }
   }

      //******************************* exposureSetting **************************
      // Sets and Gets the exposure setting of Timed or AutoExposure
      public override ExposureType ExposureSetting
      {
        set
        {
          // Exposure time and auto mode share one control, so changing the mode resends the cached
          // time with the new flag.
          exposureSetting=value;
          if (imagerStatus!=ImagerStatusType.Closed)
          {
	      bool bRet=true;
             int expTime=(int)System.Math.Round(exposureTime*1000,0);
             CallSetImagerControl(ref bRet,(uint)Control.Exposure,expTime,exposureSetting==ExposureType.AutoExposure);
          }
        }
        get
        { 
           int val;
           bool auto;
           bool bRet=true;
		
           if (imagerStatus!=ImagerStatusType.Closed)
           {
             // When the read succeeds, both cached fields are refreshed from the driver: 1500 ms
             // becomes 1.5 s (rounded to three decimals), and a non-zero auto byte selects
             // AutoExposure.
             CallGetImagerControl(ref bRet,(uint)Control.Exposure,out val,out auto);
             if (bRet)
             {
                 exposureTime=System.Math.Round(val/1000d,3);
                 if (auto)
                   exposureSetting=ExposureType.AutoExposure;
                 else exposureSetting=ExposureType.Timed;
             }
          }
          return exposureSetting;
       }
       }

      //******************************* Gain ******************************
      // Sets and Gets the Gain
      //********************************************************************
      public override double Gain
      {
        get 
        {
           int val;
           bool auto;
           bool bRet=true;
           if (imagerStatus!=ImagerStatusType.Closed)
           {
             CallGetImagerControl(ref bRet,(uint)Control.Gain,out val,out auto);
             // Inverts the setter's scaling: a raw 127 with range 0..255 gives (127-0)/255, about
             // 0.498.
             gain=(val-gainOs)/gainFac;
          }
          return gain;
        }
        set
        {
          gain=value;
          if (imagerStatus!=ImagerStatusType.Closed)
          {
             bool bRet=true;
             // The cast truncates toward zero, so reading back a set value can return slightly
             // less than was written.
             CallSetImagerControl(ref bRet,(uint)Control.Gain,
                                  (int)(gain*gainFac+gainOs),false);
          }
        }
      }

      //******************************* Offset ******************************
      // Sets and Gets the Offset
      //********************************************************************
      public override double Offset
      {
        get 
        {
           int val;
           bool auto;
           bool bRet=true;
           if (imagerStatus!=ImagerStatusType.Closed)
           {
	           CallGetImagerControl(ref bRet,(uint)Control.Offset,out val,out auto);
              // Same inverse scaling as Gain, using the offset range read by InitImager.
              offset=(val-offsetOs)/offsetFac;
           }
           return offset;
        }
        set
        {
          offset=value;
          if (imagerStatus!=ImagerStatusType.Closed)
          {
             bool bRet=true;
             CallSetImagerControl(ref bRet,(uint)Control.Offset,
                                  (int)(offset*offsetFac+offsetOs),false);
          }
        }
      }

     public override ErrorCode InitImager(string ImagerName)
     {
        bool bRet=true;
        
        if (imagerStatus==ImagerStatusType.Closed)
        { 
           // A thrown native call reports BadConnection, while a zero result from the driver
           // reports ImagerError; in both cases the status stays Closed.
           if (CallInitImagerDirect(ref bRet)==false)
             return(ErrorCode.BadConnection);
           if (bRet==false)
              return(ErrorCode.ImagerError);

           // Set before the range reads because the ExposureTime setter used below only reaches
           // the driver when the status is not Closed.
           imagerStatus=ImagerStatusType.Idle;

                      // set gain,offset, and exposure
           int min;
           int max;
           // Each range is stored as minimum and span; the success flag of these reads is not
           // checked here.
           CallGetImagerControlRange(ref bRet,(uint)Control.Gain,out min,out max);
           gainOs=min;
           gainFac=max-min;
           CallGetImagerControlRange(ref bRet,(uint)Control.Offset,out min,out max);
           offsetOs=min;
           offsetFac=max-min;
           CallGetImagerControlRange(ref bRet,(uint)Control.Exposure,out min,out max);
           expOs=min;
           expFac=max-min;

           UserSettings us=new UserSettings();
           // A saved exposure under 1 s is reused, for example 0.2 s; anything from 1 s up, for
           // example 5 s, is replaced by 1 s in both the driver and the saved settings.
           if (us.Exposure<1)
              ExposureTime=us.Exposure;
           else
           {
              // The chained assignment runs the ExposureTime setter with 1 and then stores 1 in
              // us.Exposure.
              us.Exposure=ExposureTime=1;
           }
       }
       else if (imagerStatus==ImagerStatusType.Error)
          return(ErrorCode.ImagerError);
       return(ErrorCode.NoError);
     }    
         
    /// <summary>
    /// Runs one grab per pass while live stays true and abort stays false; it is the only code
    /// shown that advances currentImageIdx or the checksum state.
    /// </summary>
    protected override void imageThread()
    {
       do
       {
          uint width,height,bpp;

          unsafe
          {
            void *buffer;
            // A failed grab or a set abort both land in the else branch, which clears live and
            // ends the loop.
            if (CallGetImage(out buffer,out width,out height,out bpp)==true && abort==false)
            {
                       // setup storage for current and last images
               if (currentImage==null || currentImage[0].Width!=width ||
                                         currentImage[0].Height!=height)
               {
                  // A new pair is built on the first frame or when the size changes, and the
                  // checksum, index, stretch (full 0..255) and gamma are reset so nothing from the
                  // old size is reused.
                  currentImage=new ValvinexImage[2];
                  currentImage[0]= new ValvinexImage((int)width,(int)height,
                                             (int)width);
                  currentImage[1]= new ValvinexImage((int)width,(int)height,
                                             (int)width);
                  lastCheckSum=0;
                  currentImageIdx=0;
                  loStretch=0;
                  hiStretch=255;
                  gamma=1;
               }
               else
               {
                  // Same size: flip between slots 0 and 1.
                  if (currentImageIdx==0) currentImageIdx=1;
                  else currentImageIdx=0;
               }

               // The driver's buffer address is handed to the image object; the driver keeps that
               // address only until the next grab.
               currentImage[currentImageIdx].Format32ImageData=(IntPtr)buffer;
               // The stats carry the cached exposure time, not a value read back from the driver.
               currentImage[currentImageIdx].theStats.Exposure=exposureTime;
               currentImage[currentImageIdx].theStats.numStacked=1;
               currentImage[currentImageIdx].theStats.camera="LPI";
               lastTime=DateTime.Now;

               int retryCount=0;
               // Re-reads 100 ms apart while frames are still being skipped, and up to ten times
               // while the checksum equals the previous frame, so at most about one second is
               // spent here once the skipping is done.
               while (((currentImage[currentImageIdx].CheckSum()!=0 && 
                        currentImage[currentImageIdx].CheckSum()== lastCheckSum) || skipImage>0)
                       && (retryCount<10 || skipImage>0))
               {
                       // if check sum is the same, then we tried to read
                       // the image before the frame grabber was done. In this
                       // case re-read the image
                  if (abort==true)
                     break;
                  retryCount++;
                  Thread.Sleep(100);
                  CallGetImage(out buffer, out width, out height, out bpp);
                  currentImage[currentImageIdx].Format32ImageData=(IntPtr)buffer;

                  // A discarded frame only counts when its checksum differs from the last
                  // delivered frame, so skipImage 6 needs six distinct frames, however many
                  // retries that takes.
                  if (skipImage>0 && currentImage[currentImageIdx].CheckSum()!=lastCheckSum)
                     skipImage--;
               }
               // Stored after the waiting loop, so the next frame is compared with the one
               // actually delivered.
               lastCheckSum=currentImage[currentImageIdx].CheckSum();

                  // setup stretch in iamge class
               ValvinexImage image=currentImage[currentImageIdx];
               image.LoStretch=loStretch;
               image.HiStretch=hiStretch;
               image.Gamma=gamma;

                  // perform raw image operations if present 
               ImageEventArgs iea;
               if (TheRawImageProcessorList!=null && abort==false)
               {
                  // The processor lists are walked under the instance lock, and a processor that
                  // sets the image to null stops the rest of the chain, and the frame is dropped.
                  lock(this)
                  {
                  foreach (IImageProcessable iip in TheRawImageProcessorList)
                  {
                     iip.ProcessImage(ref image,null);
                     if (image==null)
                        break;
                  }
                  }
               }
               // Applied after the raw processors and before the null check, to the slot object
               // rather than to any replacement a processor returned.
               if (Mono) currentImage[currentImageIdx].IsColor=false;
               // continue jumps to the loop condition, so a dropped frame still ends the loop if
               // live or abort changed.
               if (image==null)
                  continue;


                  // perform dark-sub, if constructed and requested
               if (darkSubEnabled)
               {
                  // For exposures under 1 s DarkSub returns without searching and DarkFound keeps
                  // its earlier value; if no dark frame was ever found, subtraction is switched
                  // off by the check below.
                  darkSub.ImagerName=Name;
                  darkSub.ProcessImage(ref image,null);
                  // Switching off here means DarkSub's message about a missing dark frame is shown
                  // once per enable, not once per frame.
                  if (darkSub.DarkFound==false)
                     darkSubEnabled=false;
               }
                  // perform image operations if present 
               if (TheImageProcessorList!=null && abort==false)
               {
                  lock(this)
                  {
                  foreach (IImageProcessable iip in TheImageProcessorList)
                  {
                     iip.ProcessImage(ref image,null);
                     if (image==null)
                        break;
                  }
                  }
               }
                           
                  // send event for new image
               if (!abort)
               {
                  // The event carries whatever image the processors left, which can be an object
                  // other than the slot.
                  iea =new ImageEventArgs(image);
                  SendOnNewImage(this,iea);
               }

            }
            else // some error in capture image, turn off live
               live=false;
            Thread.Sleep(0);
         }
         }while (live==true && abort==false);

         // Reset on every exit path of the loop, so the next capture starts Idle with abort and
         // live cleared.
         imagerStatus=ImagerStatusType.Idle;
         abort=false;
         live=false;
    }

      //********************** ImagerList **********************
      // Returns a array of all possible Imager Names. With this
      // imager, there is not enough support to call more than one
      // imager, so always return just one name
      //********************************************************
      public override string[] ImagerList()
      {
         // Listing opens the imager as a side effect; the single name is returned only when
         // InitImager succeeds, otherwise the array is empty.
         if (InitImager(null)==ErrorCode.NoError)
         {
            string[] ra=new string[1];
            ra[0]="LPI1";
            return(ra);
         }
         else return (new string[0]);
      }

      protected bool CallInitImagerDirect(ref bool success)
      {
          bool retCode = true;
          try
          {
              // Any non-zero result from the driver counts as success.
              if (InitImagerDirect() != 0)
                  success = true;
              else success = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected bool CallShutdownImager()
      {
          bool retCode = true;
          try
          {
              ShutdownImager();
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected bool CallGetApiVersion(ref uint version)
      {
          bool retCode = true;
          try
          {
              version = GetApiVersion();
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected bool CallGetApiRevision(ref uint revision)
      {
          bool retCode = true;
          try
          {
              revision = GetApiRevision();
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected bool CallSetImagerControl(ref bool success, uint control, int val,bool auto)
      {
          bool retCode = true;
          // The auto flag is passed to the driver as a signed byte, 1 or 0.
          sbyte a = (sbyte)(auto?1:0);
          try
          {
              if (SetImagerControl(control, val,a))
                  success = true;
              else success = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected unsafe bool CallGetApiDate(ref string date, uint bufLeng)
      {
          bool retCode = true;
          // One byte more than bufLeng is reserved; the constructor asks for 50 characters of
          // date, giving 51 bytes.
          sbyte* buffer = stackalloc sbyte[(int)bufLeng + 1];
          uint copied = 0;
          try
          {
              // The driver copies at most bufLeng characters and reports how many.
              if (GetApiDate(buffer, bufLeng, &copied))
                  date = new string(buffer, 0, (int)System.Math.Min(copied, bufLeng));
              else retCode = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected unsafe bool CallGetApiDescription(ref string description, uint bufLeng)
      {
          bool retCode = true;
          sbyte* buffer = stackalloc sbyte[(int)bufLeng + 1];
          uint copied = 0;
          try
          {
              if (GetApiDescription(buffer, bufLeng, &copied))
                  description = new string(buffer, 0, (int)System.Math.Min(copied, bufLeng));
              else retCode = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          return (retCode);
      }

      protected unsafe bool CallGetImagerControl(ref bool success, uint control, out int val, out bool auto)
      {
          bool retCode = true;
          int v = 0;
          sbyte a = 0;
          try
          {
              if (GetImagerControl(control, &v, &a))
                  success = true;
              else success = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          // The outputs are always assigned, even when the call threw, and then hold 0 and false.
          val = v;
          auto = a != 0;
          return (retCode);
      }

      protected unsafe bool CallGetImagerControlRange(ref bool success, uint control, out int min, out int max)
      {
          bool retCode = true;
          int lo = 0;
          int hi = 0;
          try
          {
              if (GetImagerControlRange(control, &lo, &hi))
                  success = true;
              else success = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          // Like CallGetImagerControl, a thrown call leaves min and max at 0.
          min = lo;
          max = hi;
          return (retCode);
      }

      /// <summary>
      /// Grabs a frame; true only when the call worked and the driver returned a frame, whose
      /// address the driver keeps until the next grab.
      /// </summary>
      protected unsafe bool CallGetImage(out void* buffer, out uint width, out uint height, out uint bpp)
      {
          bool retCode = true;
          ulong b = 0;
          uint w = 0, h = 0, p = 0;
          try
          {
              if (GetImage(&b, &w, &h, &p) == 0)
                  retCode = false;
          }
          catch (Exception)
          {
              retCode = false;
          }
          // On failure the address is 0, so the caller gets a null pointer and zero sizes.
          buffer = (void*)b;
          width = w;
          height = h;
          bpp = p;
          return (retCode);
      }


        public override bool IsColor
        {
            get
            {
                // isColor is forced true by InitMembers; mono output is handled per frame in
                // imageThread through Mono.
                return (isColor);
            }
        }
    }
}
