namespace Valvinex.Imaging
{
	/// <summary>
	/// ImageProcessorCollection creates an object to hold
	/// a set of related image processing functions.
	/// </summary>
	public class ImageProcessingCollection: System.Collections.ArrayList {
		/// <summary>
		/// Returned by ToString, so it is the text shown when the collection is listed.
		/// </summary>
		public string Name;				//The name of the image processing pipeline

		public ImageProcessingCollection(string name) {
			this.Name = name;
		}

		public override string ToString() {
			return(Name);
		}
	}

}
