using System; 

namespace Valvinex.Imaging
{
	/// <summary>
	/// Contains methods to calculate new exposures such that
	/// each exposure is the latest (returned) * 2^x geometric series
	/// where x is the multiplier.
	/// </summary>
	/// <remarks>
	/// For instance with x = 1 an initial exposure of 1 would give
	/// a sequence that would be (e.g.) 1,2,4,8,16,32...
	/// x can be fractional as well.
	/// Also maxExp and minExp define the end-values of the range
	/// that the sequence is to be applied to.
	/// </remarks>
	public class ExposureInc {
		//Local vars
		const double xOver = 0.0625;				//Crossover at 1/16

		/// <summary>
		/// Defaults are set by the constructor: 3600 maximum and 0.0001 minimum, in the same units
		/// as the exposures passed in.
		/// </summary>
		private double maxExp;
		private double minExp;
		/// <summary>
		/// Stored as the multiplying factor 2^x rather than x. The default of 2^0.5 (about 1.414)
		/// makes two steps double an exposure.
		/// </summary>
		private double incVal = Math.Pow(2, 0.5);
		/// <summary>
        /// These values should be the increments in an ascending powers of 2 sequence
		/// and that particular exposure value should appear.
        /// </summary>
		private double [] refVal = {1e-3, 0.0625, 1.0, 11.3136, 15.0000, 
								    60.000, 678.8225, 900.000};

		/// <summary>
		/// Constructor
		/// </summary>
		public ExposureInc() {
			maxExp = 3600.0;
			minExp = 0.0001;
		}

		public double MaxExp {get{return(maxExp);} set{maxExp = value;}}
		public double MinExp {get{return(minExp);} set{minExp = value;}}
		/// <summary>
		/// The fractional increment to be applied to the exposure
		/// growth.
		/// </summary>
		public double IncVal {
			// Reads and writes x, the power of two, so setting 1 stores a factor of 2 and reading
			// it back gives 1 again.
			get{return(Math.Log(incVal, 2));}
			set{incVal = Math.Pow(2, value);}
		}

		/// <summary>
		/// Returns the next number in the increasing exposure unit
		/// sequence beginning with an exposure.
		/// </summary>
		/// <remarks>
		/// Simple formula; exposure * 2^IncVal
		/// 1 * 2 = 2, 2 * 2 = 4, 4 * 2 = 8, 8 * 2 = 16
		/// The maxExp and minExp params define the range in which
		/// that the sequence must fit (mod 2 will progressively
		/// include a different number as the seuqence enters the
		/// range and move out at the end...), to bound the sequence,
		/// Also, the refVal array brings the value into proper alignment.
		/// </remarks>
		public double incExp(double exp) {


			//Move to 'minExp' first if we aren't there
			if (exp < minExp) {exp = minExp;}

			//factor
			exp *= incVal;		

			// A single step from the minimum never lands closer to it than twice the minimum; with
			// the defaults that floor is 0.0002.
			if (exp < (minExp * 2.0)) {exp = minExp * 2.0;}
			if (exp > maxExp) {exp = maxExp;}

			//Adjust the value to be in line with a power of 2.
			exp = fixVal(exp);

			return(exp);
		}

		/// <summary>
		/// Returns the next number in the max-min exposure unit
		/// sequence.
		/// </summary>
		/// <remarks>
		/// Simple formula; exposure / 2^IncVal
		/// 16 / 2 = 8, 8 / 2 = 4, 4 / 2 = 2, 2 / 2 = 1
		/// </remarks>
		public double decExp(double exp) {
			//Exp reduce
			exp /= incVal;
			// Anything below 1.5 times the minimum is snapped down to the minimum itself. There is
			// no upper clamp here, so a value above maxExp just shrinks by one factor.
			if (exp < (minExp * 1.5)) {exp = minExp;}

			//Adjust the value to be in line with a power of 2.
			exp = fixVal(exp);

			return(exp);
		}

		/// <summary>
		/// Finds a number in the 'refVal' array that is
		/// close to the exp variable
		/// </summary>
		/// <remarks>
		/// Thisk the array good enough so rounding
		/// is not necessary.
		/// </remarks>
		private double fixVal(double exp) {
			// Snaps to the first reference value whose window contains exp. The half-width is half
			// the gap to the step below: with the factor 1.414, 1.0 accepts values within about
			// 0.146. Values outside every window are returned unchanged.
			for (int i=0; i < refVal.GetLength(0); i++) {
				if (Math.Abs(exp - refVal[i]) < ((refVal[i] - refVal[i] / incVal) / 2.0)) {
					exp = refVal[i];
					break;
				}
			}

			return(exp);
		}		
	} 
}
