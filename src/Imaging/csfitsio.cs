using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


// C# wrapper for cfitsio.dll which is a Dll for fits IO written in C.


namespace Valvinex.Imaging 
{
    //CSFITSIO
   public class Csfitsio
   {
    public const string fitsdll= "cfitsio.dll";

   /// <summary>
   /// The FITS file handle is held as a native pointer and passed as-is to every call.
   /// </summary>
   private IntPtr fitsPtr=IntPtr.Zero;  // pointer to fits file
   public 	IntPtr FitsPtr{get{return(fitsPtr);}}

   private System.Exception lastExcep=null;
   private int fitsStat=0;

   public void ResetStat()
   {
     fitsStat=0;
   }

   public int Stat
   {
     get {return(fitsStat);}
   }

   /// <summary>
   /// Values match the FITS BITPIX keyword, where negative means floating point.
   /// </summary>
   public enum fitsBitpix
   {
      BYTE_IMG=8,
      SHORT_IMG=16,
      USHORT_IMG=20,
      LONG_IMG=32,
      LONGLONG_IMG=64,
      FLOAT_IMG=-32,
      DOUBLE_IMG=-64
   }
   private fitsBitpix bPix;
   private IntPtr intConvData=(IntPtr)0;
/**
    * <P> typedefs. A BIT array column is treated as a byte datatype
       in FITS<BR>
       The C implementation using cfitsio defines these variables as integer <BR>
       on 64 bit systems, need to take note of this in the header
    */
   public enum fitsDataType
   {
      TBIT       =1,
      TBYTE      =11,
      TLOGICAL   =14,
      TSTRING    =16,
      TUSHORT    =20,
      TSHORT     =21,
      TUINT      =30,
      TINT       =31,
      TULONG     =40,
      TLONG      =41,
      /// <summary>
      /// Shares the value of TLONG, so both names map to the same library type code.
      /// </summary>
      TINT32BIT =41,  
      TFLOAT     =42,
      TLONGLONG  =81,
      TDOUBLE    =82,
      TCOMPLEX   =83,
      TDBLCOMPLEX=163
   }

   public enum ioMode
   {
      READONLY=0,
      READWRITE=1
   }

   /// <summary>
   /// File names are passed as char arrays, so the caller must supply whatever terminator the
   /// library expects.
   /// </summary>
   [DllImport(fitsdll)]
   private static unsafe extern int
   	ffopen
   	(   
   	   IntPtr *fptr,                     
   	   char[] filename,             
   		int iomode,                  
       	int *status 
   	);  

       
        [DllImport(fitsdll)]
	private static unsafe extern int
	ffinit
	(   
	   IntPtr *fptr,                     
	   char[] filename,             
	   int *status                   
	);

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffcrim
	(   
	   IntPtr fptr,                    
	   int bitpix,                    
	   int naxis,                     
	   long *naxes,                      
	   int *status                     
	);



        /// <summary>
        /// Two overloads of the key update call, one with a raw pointer value and one with a string
        /// value.
        /// </summary>
        [DllImport(fitsdll)]
        private static unsafe extern  int
	ffuky( IntPtr fptr, 
	       int datatype,
	       char[] keyname,
               void *kvalue,
	       char[] comm,
	       int *status
        );

         [DllImport(fitsdll)]
	private static unsafe extern int
	ffuky
	(
	   IntPtr fptr,
	   int datatype,
	   char[] keyname,
            char[] kvalue,
	   char[] comm,
	   int *status
	);  

       

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffppr
	(
	   IntPtr fptr,
	   int datatype,
	   long firstelem,
	   long nelem,
           void *array,
	   int *status
	);

       
        /// <summary>
        /// Reads pixels converted to the given datatype, with nulval substituted for undefined ones
        /// and anynul flagging that this happened.
        /// </summary>
        [DllImport(fitsdll)]
	private static unsafe extern int
	ffgpv
	(
	   IntPtr fptr,
	    int datatype,
	    long firstelem,
	    long nelem,
	    void *nulval,
            void* array,
	    int *anynul,
	    int *status
	);   

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffclos
	(
	   IntPtr fptr, 
	   int *status
	);   


        [DllImport(fitsdll)]
	private static unsafe extern int
	ffgipr
	(
	  IntPtr fptr,
	  int maxdim,
	  int *bitpix,
	  int *naxis,
	  long *naxes,
	  int *status
	);    

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffgky
	(
	   IntPtr fptr,
	   int datatype,
	   char[] keyname,
	   void *value,
	   sbyte *comm,
	   int *status
	);

   private const int KEY_NO_EXIST=202;

   /// <summary>
   /// Ends a name with the terminator the library expects
   /// </summary>
   private static char[] cString(string s)
   {
      return((s+"\0").ToCharArray());
   }

   /// <summary>
   /// Keeps an exception from a call, such as a missing library, as the last error
   /// </summary>
   private void failed(System.Exception ex)
   {
      lastExcep=ex;
      if (fitsStat==0)
         fitsStat=-1;
   }

   /// <summary>
   /// Opens an existing file; true while the status is zero, as for every call below
   /// </summary>
   public unsafe bool Open(string fileName, ioMode mode)
   {
      try
      {
         IntPtr f=IntPtr.Zero;
         int s=fitsStat;
         ffopen(&f,cString(fileName),(int)mode,&s);
         fitsPtr=f;
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Creates a new file, replacing any file of that name
   /// </summary>
   public unsafe bool Create(string fileName)
   {
      try
      {
         IntPtr f=IntPtr.Zero;
         int s=fitsStat;
         ffinit(&f,cString("!"+fileName),&s);
         fitsPtr=f;
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Writes the primary image header, naxes giving the size of each axis
   /// </summary>
   public unsafe bool CreateImage(fitsBitpix bitpix, long[] naxes)
   {
      bPix=bitpix;
      try
      {
         int s=fitsStat;
         fixed (long *n=naxes)
            ffcrim(fitsPtr,(int)bitpix,naxes.Length,n,&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Reads the image's BITPIX and the size of each axis
   /// </summary>
   public unsafe bool GetImageParams(out int bitpix, out long[] naxes)
   {
      int b=0, naxis=0;
      long *n=stackalloc long[3];
      try
      {
         int s=fitsStat;
         ffgipr(fitsPtr,3,&b,&naxis,n,&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      bitpix=b;
      naxes=new long[Math.Min(naxis,3)];
      for (int i=0;i<naxes.Length;i++)
         naxes[i]=n[i];
      return(fitsStat==0);
   }

   public unsafe bool WriteKey(string name, double value, string comment)
   {
      try
      {
         int s=fitsStat;
         ffuky(fitsPtr,(int)fitsDataType.TDOUBLE,cString(name),&value,cString(comment),&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// A null value writes nothing
   /// </summary>
   public unsafe bool WriteKey(string name, string value, string comment)
   {
      if (value==null)
         return(fitsStat==0);
      try
      {
         int s=fitsStat;
         ffuky(fitsPtr,(int)fitsDataType.TSTRING,cString(name),cString(value),cString(comment),&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Returns the keyword's value, or def when the header lacks it
   /// </summary>
   public unsafe double ReadKey(string name, double def)
   {
      double v=def;
      return(readKey(name,fitsDataType.TDOUBLE,&v)?v:def);
   }

   public unsafe string ReadKey(string name, string def)
   {
      sbyte *v=stackalloc sbyte[72];
      return(readKey(name,fitsDataType.TSTRING,v)?new string(v):def);
   }

   /// <summary>
   /// A missing keyword leaves the status clear and returns false
   /// </summary>
   private unsafe bool readKey(string name, fitsDataType type, void *value)
   {
      if (fitsStat!=0)
         return(false);
      try
      {
         int s=0;
         ffgky(fitsPtr,(int)type,cString(name),value,null,&s);
         if (s==KEY_NO_EXIST)
            return(false);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Writes count doubles from data, starting at the 1-based element first
   /// </summary>
   public unsafe bool WritePixels(IntPtr data, long first, long count)
   {
      try
      {
         int s=fitsStat;
         ffppr(fitsPtr,(int)fitsDataType.TDOUBLE,first,count,data.ToPointer(),&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Reads count pixels as doubles into data, starting at the 1-based element first
   /// </summary>
   public unsafe bool ReadPixels(IntPtr data, long first, long count)
   {
      try
      {
         int s=fitsStat;
         int any=0;
         double nul=0;
         ffgpv(fitsPtr,(int)fitsDataType.TDOUBLE,first,count,&nul,data.ToPointer(),&any,&s);
         fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      return(fitsStat==0);
   }

   /// <summary>
   /// Closes the file, keeping the first error status
   /// </summary>
   public unsafe bool Close()
   {
      if (fitsPtr==IntPtr.Zero)
         return(fitsStat==0);
      try
      {
         int s=0;
         ffclos(fitsPtr,&s);
         if (fitsStat==0)
            fitsStat=s;
      }
      catch (System.Exception ex) {failed(ex);}
      fitsPtr=IntPtr.Zero;
      return(fitsStat==0);
   }

    }
}
