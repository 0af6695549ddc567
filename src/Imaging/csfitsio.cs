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
   /// The FITS file handle is held as a 32-bit value and passed as-is to every call.
   /// </summary>
   private uint fitsPtr=0;  // pointer to fits file
   public 	uint FitsPtr{get{return(fitsPtr);}}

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
   	   uint *fptr,                     
   	   char[] filename,             
   		int iomode,                  
       	int *status 
   	);  

       
        [DllImport(fitsdll)]
	private static unsafe extern int
	ffinit
	(   
	   uint *fptr,                     
	   char[] filename,             
	   int *status                   
	);

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffcrim
	(   
	   uint fptr,                    
	   int bitpix,                    
	   int naxis,                     
	   int *naxes,                      
	   int *status                     
	);



        /// <summary>
        /// Two overloads of the key update call, one with a raw pointer value and one with a string
        /// value.
        /// </summary>
        [DllImport(fitsdll)]
        private static unsafe extern  int
	ffuky( uint fptr, 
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
	   uint fptr,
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
	   uint fptr,
	   int datatype,
	   int firstelem,
	   int nelem,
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
	   uint fptr,
	    int datatype,
	    int firstelem,
	    int nelem,
	    float nulval,
            void* array,
	    int *anynul,
	    int *status
	);   

        [DllImport(fitsdll)]
	private static unsafe extern int
	ffclos
	(
	   uint fptr, 
	   int *status
	);   


        [DllImport(fitsdll)]
	private static unsafe extern int
	ffgipr
	(
	  uint fptr,
	  int maxdim,
	  int *bitpix,
	  int *naxis,
	  int *naxes,
	  int *status
	);    

    }
}
