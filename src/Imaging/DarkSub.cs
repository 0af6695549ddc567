/*
 * Subtracts a stored dark frame from exposures of 1 s or more. For each such image it scans the
 * dark directory for files with the Fits3P extension whose names carry an exposure and, when a
 * temperature is set, a temperature, and picks the one closest in exposure within 25%. The chosen
 * file is loaded only when it differs from the one already held, and is used only if its size
 * matches the image. When nothing fits, a message is shown and DarkFound is cleared, which CMos
 * uses to switch subtraction off.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Valvinex.Imager;

namespace Valvinex.Imaging 
{
   public class DarkSub:IImageProcessable  
   {

      public event RedisplayImageHandler  OnRedisplay;
      public event ProcessingCompleteHandler  OnProcessComplete;
      public event AImager.StatusHandler  OnStatus;
      ValvinexImage  lastImage=null;

      public ValvinexImage LastImage {get{return lastImage;}}

      private string DarkFrameName;
      private ValvinexImage DarkFrame;
      private UserSettings userSettings;

      /// <summary>
      /// Reused image object that dark files are loaded into; DarkFrame refers to it once a file is
      /// accepted.
      /// </summary>
      private ValvinexImage dFrame;

      // if desired temperature is set the the exposurr time should be
      // max within this number of degrees
      public double MaxTempDiff=5;

      //  will become true if dark frame found
      public  bool DarkFound=false;

      private double badPixLim=100;

      public string ImagerName="";
      /// <summary>
      /// -99 means no temperature is known and selects the name layout without a temperature field.
      /// </summary>
      public double ImagerTemp=-99;
      public DarkSub()
      {
         userSettings=new UserSettings();
      }

      public int InitProcess()
      {
          return 0;
      }

      public void ProcessImage(ref ValvinexImage image, ROI roi)
      {
         // The early return leaves DarkFound and DarkFrame as they were.
         if (image.theStats.Exposure<1)
            return;  // don't apply to exposures less than 1 sec

			// Set before the search because FindDarkFrame compares the dark frame's size with
			// lastImage.
			lastImage=image;
		  FindDarkFrame(image.theStats.Exposure);
		   
		  if (DarkFrame!=null)
		  {
			  image.math(ValvinexImage.mathType.SubDark,DarkFrame,0,0);
			  lastImage=image;
		  }

      }

      private void FindDarkFrame(double exp)
      {
		 try
		 {
			 DirectoryInfo di=new DirectoryInfo(userSettings.DarkDir);
			 FileInfo []fi=di.GetFiles("*"+ValvinexImage.FileTypeExt(ValvinexImage.FileType.Fits3P));
			 double diff=1.0E6;
			 string fileFound="none";
             double lastTemp = -99;
			 foreach (FileInfo f in fi)
			 {
                // With an imager name the file name must contain it anywhere; without one the name
                // must start with "Dark".
                if (ImagerName!="" && f.Name.IndexOf(ImagerName)==-1)
                  continue;
                if (ImagerName=="" && f.Name.IndexOf("Dark")!=0)
                  continue;

                int pos=0;
                // Without an imager name "Dark" is at 0, so after the skip pos is 4:
                // "Dark010.00.fit" yields "010.00", read as 10 s.
                if (ImagerName!="")
                   pos=f.Name.IndexOf("Dark");
                pos+=4;   // got past "Dark"
                // The six characters after "Dark" are read as the exposure in seconds; names too
                // short to hold them, or where they do not parse, are skipped.
                if (f.Name.Length<pos+6)
                  continue;
                string expS=f.Name.Substring(pos,6);
                double expF;
                try {expF=Double.Parse(expS);}
                catch (Exception e) {continue;}

                // Names without a temperature must have fewer than 12 characters after "Dark";
                // with a temperature set, names must have more than 12, so each layout is only
                // read in its own mode.
                if (ImagerTemp==-99 && f.Name.Length-pos<12)
                  {
				    // For a 10 s image a 12 s dark (difference 2, under 2.5) is accepted and a 13
				    // s dark is not; the smallest difference wins, and a tie keeps the file found
				    // first.
				    if (Math.Abs(expF-exp)<diff && Math.Abs(expF-exp)<exp*0.25 ) 
				    {
					  diff=Math.Abs(expF-exp);
                      fileFound=f.Name;
				    }
                   }
                   else if (ImagerTemp!=-99 && f.Name.Length-pos>12)
                   {
                      // Skips the six exposure characters plus one separator; in
                      // "Dark010.00_-10.0.fit" the temperature "-10.0" starts at index 11.
                      pos+=7;
                      string tempS=f.Name.Substring(pos,5);
                      double tempF;
                      try {tempF=Double.Parse(tempS);}
                      catch (Exception e) {continue;}
  				      // The temperature must lie within MaxTempDiff, 5 degrees by default, before
  				      // the exposure rule is even compared.
  				      if (Math.Abs(ImagerTemp-tempF)<MaxTempDiff &&
                          Math.Abs(expF-exp)<diff && Math.Abs(expF-exp)<exp*0.25) 
				      {
					        diff=Math.Abs(expF-exp);
                            fileFound=f.Name;
                            lastTemp=tempF;
				      }
                   }
             }
			 if (fileFound!="none")
			 {
                 // When the same file is already loaded and accepted, it is kept without
                 // rereading.
                 if(dFrame==null)
                    dFrame=new ValvinexImage(userSettings.DarkDir+Path.DirectorySeparatorChar+fileFound);
                 else if (DarkFrame!=null && fileFound==DarkFrameName)
                    return;
                         // ref did not update, so read image
					dFrame.Open(userSettings.DarkDir+Path.DirectorySeparatorChar+fileFound);
                  // A dark of a different size is not used, and DarkFrame is cleared, which leads
                  // to the message below.
                  if (dFrame.Width==lastImage.Width &&
                      dFrame.Height==lastImage.Height)
                  {
                     DarkFrame=dFrame;
                     // The dark's stats take the image's exposure, not the value parsed from the
                     // file name.
                     DarkFrame.theStats.Exposure=exp;
                     DarkFrame.theStats.temperature=lastTemp;
					     DarkFound=true;
                     DarkFrameName=fileFound;
                  }
                  else DarkFrame=null;
			 }
			 else
			 {
                DarkFrame=null;
			 }
             if (DarkFrame==null)
             {
                if (ImagerTemp==-99)
                   MessageBox.Show("No Dark Frame of "+exp.ToString("F1")+" sec found\n"+
                                "Take more dark frames","Dark Subtract turned off");
                else MessageBox.Show("No Dark Frame of "+exp.ToString("F1")+" sec @ "+
                                     ImagerTemp.ToString("F1")+"C found\n"+
                                     "Take more dark frames","Dark Subtract turned off");
   				// CMos reads this false and turns dark subtraction off, so the message is not
   				// repeated every frame.
   				DarkFound=false;
             }
		 }
		 catch (FormatException)
		 {
                MessageBox.Show("Take new dark frames","Dark Frame Load Error");
				DarkFrame=null;  // a problem with load, so clear out variable
				DarkFound=false;
		 }

      }

   }
}
