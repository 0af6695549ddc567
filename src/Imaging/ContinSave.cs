/*
 * Saves each processed image to a file under the user's image directory, numbered so that earlier
 * runs are not overwritten. InitProcess splits rootName at its last backslash into a subdirectory
 * and base name, creates the directory, and, when numbering is on, finds the first run number with
 * no matching files. ProcessImage builds each name from the directory, the prefix, a frame counter
 * and the file-type extension, and saves. With OverWrite on, the counter does not advance, so
 * every frame replaces the same file.
 */
using System;
using System.Windows.Forms;
using Valvinex.Imager;
using System.IO;

namespace Valvinex.Imaging 
{
   public class ContinSave:IImageProcessable  
   {


      public event RedisplayImageHandler  OnRedisplay;
      public event ProcessingCompleteHandler  OnProcessComplete;
      public event Valvinex.Imager.AImager.StatusHandler  OnStatus;
      UserSettings userSettings;
	   private	string	strDir;
	   private	string	modNum;
	   private	string	modNoNum;
      private	bool	noNumber;

      ValvinexImage  lastImage=null;
      public bool        OverWrite;
      public ValvinexImage.FileType FileType;

      private  int num;
      private  string rootName;
      private  string modName;

      /// <summary>
      /// noNumber is set after InitProcess has run, so this constructor always numbers.
      /// </summary>
      public ContinSave(string fileName,ValvinexImage.FileType ft, bool ow)
      {
         rootName=fileName;
         FileType=ft;
         OverWrite=ow;
         userSettings=new UserSettings();

         InitProcess();
         noNumber=false;

      }

      public ContinSave(string fileName,ValvinexImage.FileType ft, bool ow, bool noNum)
      {
         rootName=fileName;
         FileType=ft;
         OverWrite=ow;
         userSettings=new UserSettings();

         noNumber=noNum;
         InitProcess();
      }

 
      public int InitProcess()
      {
	      num=0;

	      // Only a backslash is read as a separator: "sub\\img" gives directory ImageDir/sub and
	      // base name "img".
	      if (rootName.LastIndexOf('\\')==-1)
	      {
             strDir=userSettings.ImageDir;
		       modName=rootName;
	      }
	      else
	      {
             strDir=userSettings.ImageDir+Path.DirectorySeparatorChar+rootName.Substring(0,rootName.LastIndexOf('\\')).Replace('\\',Path.DirectorySeparatorChar);
		       modName=rootName.Substring(rootName.LastIndexOf('\\')+1);
	      }
	      if (!Directory.Exists(strDir))
	            Directory.CreateDirectory(strDir);
	      strDir=strDir+Path.DirectorySeparatorChar;
	   				// modify name to include constant file number
	      modNoNum=modName;
	      modNum="";
	      if (!noNumber)
             FindFileNum();
	      if (!OverWrite && !noNumber)
	      {
		      // When not overwriting and numbering, the free run number becomes part of the prefix,
		      // for example "img" and 3 give "img3-", and per-frame numbering restarts at zero.
		      modNum = num.ToString() + "-";
		      modName+=modNum;
                      num=0;
	      }
	      return 0;
      }

      public ValvinexImage LastImage {get{return lastImage;}}

      private void FindFileNum()
      {
         FileInfo[] fia;
         DirectoryInfo strDirInfo=new DirectoryInfo(strDir);
         do
         {
	         num++;
	         // Names beginning with the base name plus the number, or with "R" between them, both
	         // mark a number as used; with img1.fit and imgR2.fit present, num ends at 3.
	         fia=strDirInfo.GetFiles(modName+num.ToString()+"*");
	         if (fia.Length==0)
	            fia=strDirInfo.GetFiles(modName+"R"+num.ToString()+"*");
         }
         while (fia.Length>0);
      }

      public string FileName
      {
         get
         {
	    		  if (noNumber)
				     return Path.GetFileNameWithoutExtension(modName);
            else return Path.GetFileNameWithoutExtension(modName) + num.ToString();
         }
         set
         {
			 // Only rootName changes; the directory and prefix follow at the next InitProcess.
			 rootName=value;
         }
      }

    public void ProcessImage(ref ValvinexImage image, ROI roi)
    {
       if (image!=null)
       {
           // With prefix "img3-" the frames are saved as img3-1, img3-2 and so on; with OverWrite
           // on, num keeps the value FindFileNum found, so every frame is written to img3.
           if (!OverWrite)
              num++;
           string	fileName;
	       if (noNumber)
                  fileName=strDir+modName+ValvinexImage.FileTypeExt(FileType);
           else fileName=strDir+modName+num.ToString()+
                ValvinexImage.FileTypeExt(FileType);
            int ret=image.SaveToFile(fileName,FileType);
            if (ret!=0)
            {
               // On failure lastImage keeps the previous successfully saved image.
               MessageBox.Show("File save Error Status="+ret.ToString());
               return;
            }
            lastImage=image;
       }
    }

    }
}
