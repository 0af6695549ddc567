using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Valvinex.Imaging
{
	/// <summary>
	/// An image held as doubles in unmanaged buffers: the mono (or luminance) plane, red, green and
	/// blue planes when IsColor, and the sensor's raw values when a camera keeps them. Pixels are
	/// indexed x + y*Pitch, Pitch counting pixels.
	/// </summary>
	public unsafe class ValvinexImage : IDisposable
	{
		/// <summary>
		/// Fits: the mono or luminance plane. FitsRaw: the raw sensor values when kept, else the
		/// mono plane. Fits3P: red, green and blue planes when colour, else the mono plane.
		/// </summary>
		public enum FileType {Fits, FitsRaw, Fits3P};

		public enum mathType {Copy, Add, Sub, SubDark, Div, Comb, HorzScale, ColorNTSC, ColorHoot};

		public enum calcType {avg, sd};

		public enum plainType {raw, luminance};

		/// <summary>
		/// What is known about how the image was taken; saved in and read from the FITS header
		/// </summary>
		public struct ImageStats
		{
			public double Exposure;
			public int numStacked;
			public double temperature;
			public string camera;
			public string mosaic;
		}

		public ImageStats theStats;

		/// <summary>
		/// Full scale pixel value: 255 for 8-bit data, 65535 for 16-bit
		/// </summary>
		public double MaxIntensity = 65535;

		public double LoStretch;
		public double HiStretch = 65535;
		public double Gamma = 1;
		public bool AutoStretch;
		public int AutoStretchVal;
		/// <summary>
		/// True when the pixel values are read with their two bytes swapped
		/// </summary>
		public bool ByteSwap;
		/// <summary>
		/// False once the pixels change, so a cached display bitmap is known to be stale
		/// </summary>
		public bool bmpValid;

		/// <summary>
		/// Hue shift in radians and saturation factor used by the ColorNTSC algorithm
		/// </summary>
		public double ClrHue = 0;
		public double ClrSat = 1;
		/// <summary>
		/// When set, the next colour conversion works out RedGreenScl and BlueGreenScl from the
		/// frame, so that red and blue average the same as green, then clears itself.
		/// </summary>
		public bool ColorBalNextImage;
		public double RedGreenScl = 1;
		public double BlueGreenScl = 1;

		private int width, height, pitch;
		private bool isColor;
		private IntPtr data, red, green, blue, raw;

		/// <summary>
		/// A blank image, pitch counted in pixels
		/// </summary>
		public ValvinexImage(int width, int height, int pitch)
		{
			allocate(width, height, pitch);
		}

		/// <summary>
		/// An image loaded from a FITS file
		/// </summary>
		public ValvinexImage(string fileName)
		{
			Open(fileName);
		}

		public int Width {get{return(width);}}
		public int Height {get{return(height);}}
		public int Pitch {get{return(pitch);}}

		public IntPtr ImageData {get{return(data);}}
		public IntPtr ImageDataRed {get{return(red);}}
		public IntPtr ImageDataGreen {get{return(green);}}
		public IntPtr ImageDataBlue {get{return(blue);}}

		/// <summary>
		/// Setting true makes the red, green and blue planes
		/// </summary>
		public bool IsColor
		{
			get {return(isColor);}
			set
			{
				isColor = value;
				if (isColor && red == IntPtr.Zero)
				{
					red = newPlane();
					green = newPlane();
					blue = newPlane();
				}
			}
		}

		/// <summary>
		/// True when the raw sensor values are kept beside the image
		/// </summary>
		public bool hasRaw()
		{
			return(raw != IntPtr.Zero);
		}

		public static string FileTypeExt(FileType type)
		{
			return(".fts");
		}

		public void Dispose()
		{
			free(ref data);
			free(ref red);
			free(ref green);
			free(ref blue);
			free(ref raw);
			isColor = false;
		}

		/// <summary>
		/// A sum over the mono plane that is 0 for an all-zero image and changes when pixels change
		/// </summary>
		public int CheckSum()
		{
			int sum = 0;
			double* d = (double*)data;
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
					unchecked {sum = sum * 31 + (int)d[x + y*pitch];}
			return(sum);
		}

#region FITS
		/// <summary>
		/// Loads a 2-D mono FITS file or one of three colour planes. Throws FormatException when
		/// the file cannot be read.
		/// </summary>
		public void Open(string fileName)
		{
			Csfitsio fits = new Csfitsio();
			int bitpix;
			long[] naxes;
			if (fits.Open(fileName, Csfitsio.ioMode.READONLY) && fits.GetImageParams(out bitpix, out naxes))
			{
				bool color = naxes.Length == 3 && naxes[2] == 3;
				if (naxes.Length != 2 && !color)
				{
					fits.Close();
					throw new FormatException(fileName + " is not a mono or 3 plane image");
				}
				if (naxes[0] != width || naxes[1] != height || pitch != width)
				{
					Dispose();
					allocate((int)naxes[0], (int)naxes[1], (int)naxes[0]);
				}
				free(ref raw);
				IsColor = color;
				long n = (long)width * height;
				if (color)
				{
					readPlane(fits, red, 1);
					readPlane(fits, green, n + 1);
					readPlane(fits, blue, 2*n + 1);
					luminance();
				}
				else
					readPlane(fits, data, 1);
				MaxIntensity = (bitpix == (int)Csfitsio.fitsBitpix.BYTE_IMG) ? 255 : 65535;
				theStats = new ImageStats();
				theStats.Exposure = fits.ReadKey("EXPTIME", 0.0);
				theStats.numStacked = (int)fits.ReadKey("NUMSTACK", 1.0);
				theStats.temperature = fits.ReadKey("CCD-TEMP", -99.0);
				theStats.camera = fits.ReadKey("INSTRUME", "");
				theStats.mosaic = fits.ReadKey("MOSAIC", "NONE");
				bmpValid = false;
			}
			int stat = fits.Stat;
			fits.Close();
			if (stat != 0)
				throw new FormatException(String.Format("Cannot read {0}, FITS status {1}", fileName, stat));
		}

		public int SaveToFile(string fileName, FileType type)
		{
			return(SaveToFile(fileName, type, false));
		}

		/// <summary>
		/// Saves the image as FITS, replacing any file of that name. Returns 0 or the FITS status;
		/// with showError a failure is also shown in a message box.
		/// </summary>
		public int SaveToFile(string fileName, FileType type, bool showError)
		{
			IntPtr[] planes;
			if (type == FileType.Fits3P && isColor)
				planes = new IntPtr[3]{red, green, blue};
			else if (type == FileType.FitsRaw && hasRaw())
				planes = new IntPtr[1]{raw};
			else
				planes = new IntPtr[1]{data};
			long[] naxes = (planes.Length == 3) ? new long[3]{width, height, 3} : new long[2]{width, height};
			double lo = 0, hi = 0;
			foreach (IntPtr plane in planes)
				for (int y=0; y < height; y++)
					for (int x=0; x < width; x++)
					{
						lo = Math.Min(lo, ((double*)plane)[x + y*pitch]);
						hi = Math.Max(hi, ((double*)plane)[x + y*pitch]);
					}
			Csfitsio.fitsBitpix bitpix = (lo < 0 || hi > 65535) ? Csfitsio.fitsBitpix.FLOAT_IMG :
				(MaxIntensity > 255 || hi > 255) ? Csfitsio.fitsBitpix.USHORT_IMG : Csfitsio.fitsBitpix.BYTE_IMG;

			Csfitsio fits = new Csfitsio();
			if (fits.Create(fileName) && fits.CreateImage(bitpix, naxes))
			{
				fits.WriteKey("EXPTIME", theStats.Exposure, "Exposure in seconds");
				fits.WriteKey("NUMSTACK", theStats.numStacked, "Frames stacked");
				fits.WriteKey("CCD-TEMP", theStats.temperature, "Sensor temperature in C");
				fits.WriteKey("INSTRUME", theStats.camera, "Camera");
				fits.WriteKey("MOSAIC", (type == FileType.FitsRaw && hasRaw()) ? theStats.mosaic : "NONE", "Colour mosaic");
				for (int p=0; p < planes.Length; p++)
				{
					double* d = (double*)planes[p];
					for (int y=0; y < height; y++)
						fits.WritePixels((IntPtr)(d + y*pitch), (long)p*width*height + (long)y*width + 1, width);
				}
			}
			fits.Close();
			int stat = fits.Stat;
			if (stat != 0 && showError)
				MessageBox.Show("File save Error Status=" + stat.ToString(), fileName);
			return(stat);
		}

		private void readPlane(Csfitsio fits, IntPtr plane, long first)
		{
			double* d = (double*)plane;
			for (int y=0; y < height; y++)
				fits.ReadPixels((IntPtr)(d + y*pitch), first + (long)y*width, width);
		}
#endregion

#region math
		public void math(mathType op, ValvinexImage other, int dx, int dy)
		{
			math(op, other, dx, dy, true, 1.0);
		}

		public void math(mathType op, ValvinexImage other, int dx, int dy, bool fraction)
		{
			math(op, other, dx, dy, fraction, 1.0);
		}

		/// <summary>
		/// this = this op other, other shifted by dx,dy, on every plane this has; a plane other
		/// lacks is taken from its mono plane. Pixels the shift leaves uncovered are left alone,
		/// except that Copy clears them and Comb adds this image's own mean so far (the sum over
		/// theStats.numStacked), so the stack divided by its count stays a mean. HorzScale
		/// instead resamples this image horizontally by scale into other. With fraction false
		/// each result is rounded to whole counts.
		/// </summary>
		public void math(mathType op, ValvinexImage other, int dx, int dy, bool fraction, double scale)
		{
			if (op == mathType.HorzScale)
			{
				other.horzScale(this, fraction, scale);
				return;
			}
			if (op == mathType.Copy)
			{
				IsColor = other.isColor;
				if (!other.hasRaw())
					free(ref raw);
				else if (raw == IntPtr.Zero)
					raw = newPlane();
			}
			int n = Math.Max(1, theStats.numStacked);
			IntPtr[] mine = planes();
			IntPtr[] its = other.planesFor(this);
			for (int p=0; p < mine.Length; p++)
			{
				double* d = (double*)mine[p];
				double* s = (double*)its[p];
				for (int y=0; y < height; y++)
				{
					int sy = y - dy;
					for (int x=0; x < width; x++)
					{
						int sx = x - dx;
						bool inside = sx >= 0 && sy >= 0 && sx < other.width && sy < other.height;
						double v = inside ? s[sx + sy*other.pitch] : 0;
						double* t = d + x + y*pitch;
						if (!inside)
						{
							if (op == mathType.Copy) *t = 0;
							else if (op == mathType.Comb) *t += *t / n;
						}
						else
							*t = apply(op, *t, v);
						if (!fraction) *t = Math.Round(*t);
					}
				}
			}
			bmpValid = false;
		}

		public void math(mathType op, double value)
		{
			math(op, value, true);
		}

		/// <summary>
		/// Applies value to every pixel of every plane. ColorNTSC and ColorHoot instead turn the
		/// CMYG mosaic into red, green and blue planes and luminance.
		/// </summary>
		public void math(mathType op, double value, bool fraction)
		{
			if (op == mathType.ColorNTSC || op == mathType.ColorHoot)
			{
				color(op == mathType.ColorHoot);
				return;
			}
			foreach (IntPtr plane in planes())
			{
				double* d = (double*)plane;
				for (int y=0; y < height; y++)
					for (int x=0; x < width; x++)
					{
						double* t = d + x + y*pitch;
						*t = apply(op, *t, value);
						if (!fraction) *t = Math.Round(*t);
					}
			}
			bmpValid = false;
		}

		private static double apply(mathType op, double a, double b)
		{
			switch (op)
			{
				case mathType.Copy: return(b);
				case mathType.Add:
				case mathType.Comb: return(a + b);
				case mathType.Sub: return(a - b);
				case mathType.SubDark: return(Math.Max(0, a - b));
				case mathType.Div: return(b != 0 ? a / b : a);
				default: return(a);
			}
		}

		/// <summary>
		/// Mean or standard deviation of the raw values (the mono plane when none are kept) or of
		/// the luminance
		/// </summary>
		public double calc(calcType type, plainType plane)
		{
			double* d = (double*)((plane == plainType.raw && hasRaw()) ? raw : data);
			double sum = 0, sumSq = 0;
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
				{
					double v = d[x + y*pitch];
					sum += v;
					sumSq += v*v;
				}
			double cnt = (double)width * height;
			double avg = sum / cnt;
			if (type == calcType.avg)
				return(avg);
			return(Math.Sqrt(Math.Max(0, sumSq / cnt - avg*avg)));
		}

		private void horzScale(ValvinexImage src, bool fraction, double scale)
		{
			IntPtr[] mine = planes();
			IntPtr[] its = src.planesFor(this);
			for (int p=0; p < mine.Length; p++)
			{
				double* d = (double*)mine[p];
				double* s = (double*)its[p];
				for (int y=0; y < Math.Min(height, src.height); y++)
					for (int x=0; x < width; x++)
					{
						// Centres map onto centres, so the trimmed edges are shared on both sides
						double xs = (x - (width - 1) / 2.0) * scale + (src.width - 1) / 2.0;
						int i = Math.Max(0, Math.Min(src.width - 2, (int)Math.Floor(xs)));
						double f = Math.Max(0, Math.Min(1, xs - i));
						double v = s[i + y*src.pitch] * (1 - f) + s[i + 1 + y*src.pitch] * f;
						d[x + y*pitch] = fraction ? v : Math.Round(v);
					}
			}
			bmpValid = false;
		}
#endregion

#region camera data
		/// <summary>
		/// Reads a DSI frame: rawWidth pixels a row, the image's first row at pixel imgStart and
		/// imgPad pixels before the image in each row, 16 bits each, rawSize bytes in all. The raw
		/// values are kept; a colour camera's CMYG mosaic is turned into colour by ColorNTSC or
		/// ColorHoot.
		/// </summary>
		public void ConvFromDSI(IntPtr imgBuff, IntPtr msgBuff, int rawSize, int rawWidth, int imgStart, int imgPad, bool isColor)
		{
			ushort* src = (ushort*)imgBuff;
			if (raw == IntPtr.Zero)
				raw = newPlane();
			IsColor = false;
			double* r = (double*)raw;
			double* d = (double*)data;
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
				{
					int i = imgStart + y*rawWidth + imgPad + x;
					double v = (2*i + 1 < rawSize) ? src[i] : 0;
					r[x + y*pitch] = d[x + y*pitch] = v;
				}
			theStats.mosaic = isColor ? "CMYG" : "NONE";
			bmpValid = false;
		}

		/// <summary>
		/// Takes a Width x Height frame of 32-bit pixels, 8 bits each of red, green and blue
		/// (0x00RRGGBB), into the colour planes and the luminance
		/// </summary>
		public IntPtr Format32ImageData
		{
			set
			{
				uint* src = (uint*)value;
				IsColor = true;
				MaxIntensity = 255;
				double* r = (double*)red, g = (double*)green, b = (double*)blue;
				for (int y=0; y < height; y++)
					for (int x=0; x < width; x++)
					{
						uint v = src[x + y*width];
						int i = x + y*pitch;
						r[i] = (v >> 16) & 0xFF;
						g[i] = (v >> 8) & 0xFF;
						b[i] = v & 0xFF;
					}
				luminance();
			}
		}

		/// <summary>
		/// The mosaic's 2x2 cell: cyan at even x and even y, yellow at odd x and even y, green at
		/// even x and odd y, magenta at odd x and odd y. Each colour is read from the 2x2 block
		/// whose corner is x0,y0: red = Y+M-C, blue = C+M-Y.
		/// </summary>
		private void demosaic(double* m, int x0, int y0, ref double r, ref double g, ref double b)
		{
			x0 = Math.Max(0, Math.Min(width - 2, x0));
			y0 = Math.Max(0, Math.Min(height - 2, y0));
			double c = 0, ye = 0, gr = 0, ma = 0;
			for (int y=y0; y < y0 + 2; y++)
				for (int x=x0; x < x0 + 2; x++)
				{
					double v = m[x + y*pitch];
					switch ((x & 1) + 2*(y & 1))
					{
						case 0: c = v; break;
						case 1: ye = v; break;
						case 2: gr = v; break;
						default: ma = v; break;
					}
				}
			r += ye + ma - c;
			g += gr;
			b += c + ma - ye;
		}

		/// <summary>
		/// ColorHoot (sharp) reads each pixel from the block it starts; ColorNTSC (soft) averages
		/// the four blocks around it and then turns the hue by ClrHue and scales the saturation by
		/// ClrSat in NTSC YIQ space. Both scale red by RedGreenScl and blue by BlueGreenScl.
		/// </summary>
		private void color(bool sharp)
		{
			if (raw == IntPtr.Zero)
			{
				raw = newPlane();
				copyPlane(data, raw);
			}
			IsColor = true;
			double* m = (double*)raw;
			double* rp = (double*)red, gp = (double*)green, bp = (double*)blue;
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
				{
					double r = 0, g = 0, b = 0;
					if (sharp)
						demosaic(m, x, y, ref r, ref g, ref b);
					else
					{
						for (int j=-1; j < 1; j++)
							for (int i=-1; i < 1; i++)
								demosaic(m, x + i, y + j, ref r, ref g, ref b);
						r /= 4;
						g /= 4;
						b /= 4;
					}
					int k = x + y*pitch;
					rp[k] = r;
					gp[k] = g;
					bp[k] = b;
				}
			if (ColorBalNextImage)
			{
				double sr = 0, sg = 0, sb = 0;
				for (int y=0; y < height; y++)
					for (int x=0; x < width; x++)
					{
						sr += rp[x + y*pitch];
						sg += gp[x + y*pitch];
						sb += bp[x + y*pitch];
					}
				RedGreenScl = sg / sr;
				BlueGreenScl = sg / sb;
				ColorBalNextImage = false;
			}
			double cosH = Math.Cos(ClrHue), sinH = Math.Sin(ClrHue);
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
				{
					int k = x + y*pitch;
					double r = rp[k] * RedGreenScl, g = gp[k], b = bp[k] * BlueGreenScl;
					if (!sharp)
					{
						double lum = 0.299*r + 0.587*g + 0.114*b;
						double ci = 0.596*r - 0.274*g - 0.322*b;
						double cq = 0.211*r - 0.523*g + 0.312*b;
						double i2 = ClrSat * (ci*cosH - cq*sinH);
						double q2 = ClrSat * (ci*sinH + cq*cosH);
						r = lum + 0.956*i2 + 0.621*q2;
						g = lum - 0.272*i2 - 0.647*q2;
						b = lum - 1.106*i2 + 1.703*q2;
					}
					rp[k] = r;
					gp[k] = g;
					bp[k] = b;
				}
			luminance();
		}

		private void luminance()
		{
			double* d = (double*)data, r = (double*)red, g = (double*)green, b = (double*)blue;
			for (int y=0; y < height; y++)
				for (int x=0; x < width; x++)
				{
					int k = x + y*pitch;
					d[k] = 0.299*r[k] + 0.587*g[k] + 0.114*b[k];
				}
			bmpValid = false;
		}
#endregion

#region buffers
		private void allocate(int w, int h, int p)
		{
			width = w;
			height = h;
			pitch = p;
			data = newPlane();
		}

		private IntPtr newPlane()
		{
			long n = (long)pitch * height;
			IntPtr plane = Marshal.AllocHGlobal((IntPtr)(n * sizeof(double)));
			double* d = (double*)plane;
			for (long i=0; i < n; i++)
				d[i] = 0;
			return(plane);
		}

		private void copyPlane(IntPtr from, IntPtr to)
		{
			double* s = (double*)from, d = (double*)to;
			for (long i=0; i < (long)pitch * height; i++)
				d[i] = s[i];
		}

		private static void free(ref IntPtr plane)
		{
			if (plane != IntPtr.Zero)
				Marshal.FreeHGlobal(plane);
			plane = IntPtr.Zero;
		}

		/// <summary>
		/// The planes in use: mono, then red, green and blue when colour, then raw when kept
		/// </summary>
		private IntPtr[] planes()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			list.Add(data);
			if (isColor)
			{
				list.Add(red);
				list.Add(green);
				list.Add(blue);
			}
			if (hasRaw())
				list.Add(raw);
			return((IntPtr[])list.ToArray(typeof(IntPtr)));
		}

		/// <summary>
		/// This image's planes matching the target's, its mono plane standing in for one it lacks
		/// </summary>
		private IntPtr[] planesFor(ValvinexImage target)
		{
			IntPtr[] its = target.planes();
			for (int p=1; p < its.Length; p++)
			{
				IntPtr mine = IntPtr.Zero;
				if (its[p] == target.raw) mine = raw;
				else if (isColor) mine = (its[p] == target.red) ? red : (its[p] == target.green) ? green : blue;
				its[p] = (mine != IntPtr.Zero) ? mine : data;
			}
			its[0] = data;
			return(its);
		}
#endregion
	}
}
