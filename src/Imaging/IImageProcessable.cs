using Valvinex.Imager;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Raised when a processor wants its last image shown again
	/// </summary>
	public delegate void RedisplayImageHandler(object sender, ImageEventArgs e);

	/// <summary>
	/// Raised when a processor has finished its work
	/// </summary>
	public delegate void ProcessingCompleteHandler(object sender, ImageEventArgs e);

	/// <summary>
	/// An image processor that an imager runs on every new image
	/// </summary>
	public interface IImageProcessable
	{
		event RedisplayImageHandler OnRedisplay;
		event ProcessingCompleteHandler OnProcessComplete;
		event AImager.StatusHandler OnStatus;

		/// <summary>
		/// The last image processed
		/// </summary>
		ValvinexImage LastImage {get;}

		/// <summary>
		/// Prepares the processor for a new run; a non-zero return means it cannot run
		/// </summary>
		int InitProcess();

		/// <summary>
		/// Processes one image, within the ROI when one is given; a processor may replace the
		/// image or set it to null
		/// </summary>
		void ProcessImage(ref ValvinexImage image, ROI roi);
	}

	/// <summary>
	/// A processor that follows a star in a region with a centroid
	/// </summary>
	public interface ITrackRegion
	{
		ROI Roi {get; set;}
		Centroid Cent {get; set;}
	}
}
