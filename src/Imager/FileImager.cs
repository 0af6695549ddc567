using System;
using System.Windows.Forms;

using Valvinex.Imaging;

namespace Valvinex.Imager
{
	/// <summary>
	/// This class will allow the simulation of an imager using a set
	/// of image files.  These images could be acquired from an actual
	/// imager or from a remote location and still saved for later
	/// playback.
	/// </summary>
	public class FileImager : AImager
	{
		/// <summary>
		/// Set only while imageThread runs; while it is set, assignments to FileList are silently
		/// ignored.
		/// </summary>
		private bool busy;
		private string[] fileList;
		private ValvinexImage currentImage;
		private string currentImageName = "";
		private DateTime lastTime = DateTime.Now;

		public FileImager() {
			busy = false;
		}

		/// <summary>
		/// Contains a string array specifying the full file
		/// names of the images to use for 'imaging'.
		/// </summary>
		public string[] FileList {
			get {
				return(fileList);
			}
			set {
				if (!busy) {
					fileList = value;
				}
			}
		}

		public override string Version{get{return("0.1");}}
		public override ValvinexImage CurrentImage {get{return(currentImage);}}

#region AImager overrides
		public override void ControlDialog(Form parent) {
		}

		//Not used
		public override string[] ImagerList() {
			// Always null; this imager has no device list.
			return(null);
		}

		/// <summary>
		/// Puts the 'imager' into Idle mode.
		/// </summary>
		/// <param name="ImagerName">Not used</param>
		/// <returns></returns>
		public override AImager.ErrorCode InitImager(string ImagerName) {
			imagerStatus = AImager.ImagerStatusType.Idle;
			return(AImager.ErrorCode.NoError);
		}
		
		/// <summary>
		/// Retrieves the image name from the current list.
		/// </summary>
		public string CurrentImageName {get{return(currentImageName);}}

		/// <summary>
		/// Starts the Imaging proces in the context of a new thread.
		/// </summary>
		/// <remarks>
		/// The routine runs until it reaches the end of the 'fileList'.
		/// Of course, an 'abort' can end the 'imaging early'.
		/// To restart (if the 'abort' was activated) just call
		/// StartImaging agin.
		/// </remarks>
		protected override void imageThread() {
			// FileList must be set before this runs, since the loop enumerates fileList directly.
			busy = true;

			//Execute the image processor pipeline
			ValvinexImage theImage;
			ImageEventArgs newImageEv;
			foreach (string fileName in fileList) {
				currentImageName = fileName;

				//Get the image
				if (currentImage == null) {
					currentImage = new ValvinexImage(fileName);
					loStretch = 0.0;
					hiStretch = currentImage.MaxIntensity;
					gamma = 1.0;
				}
				else {
					this.currentImage.Open(fileName);
					this.currentImage.LoStretch = this.loStretch;
					this.currentImage.HiStretch = this.hiStretch;
					this.currentImage.Gamma = this.gamma;
				}
				// theImage is passed by ref, so a processor may swap it for a different image
				// object; currentImage keeps the loaded file.
				theImage = this.currentImage;

				//Now, run the image through any pipeline processors
				if ((TheRawImageProcessorList != null) && (!this.abort)) {
					// Processors run under a lock on this imager, so code locking the same object
					// can hold off a change to a list until the frame is done. A processor that
					// sets theImage to null stops the rest of that list, and the frame is dropped.
					lock (this) {
						foreach(IImageProcessable imProc in TheRawImageProcessorList) {
							imProc.ProcessImage(ref theImage, null);
							if (theImage == null) {break;}
						}
					}
				}
				if ((TheImageProcessorList != null) && (!this.abort) && (theImage != null)) {
					lock (this) {
						foreach(IImageProcessable imProc in TheImageProcessorList) {
							imProc.ProcessImage(ref theImage, null);
							if (theImage == null) {break;}
						}
					}
				}

				//Send the new Image notice
				if (!this.abort && (theImage != null)) {
					newImageEv = new ImageEventArgs(theImage);
					this.SendOnNewImage(this, newImageEv);
				}

				//Abort mid-stream?
				if (this.abort) {break;}
			}
			// After the list ends, or after an abort, the flags are cleared so StartImaging can
			// run again from the first file.
			this.abort = false;
			this.live = false;

			busy = false;

			this.imagerStatus = ImagerStatusType.Idle;
			// A null event argument signals listeners that the playback has ended.
			this.SendOnNewImage(this, null);
		}

		/// <summary>
		/// Required overide (not used).
		/// </summary>
		public override string Name{get{return("Image Files");} set{}}
#endregion
	}
}
