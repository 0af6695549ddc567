/*
 * Keeps a rectangular pixel region inside a sensor of HighestX by HighestY. For each axis it
 * stores min, max and size and keeps them consistent as edges are set or the box is moved. MoveTo
 * recentres the box on a point and slides it back inside the limits; IsWithin, NumPix, Diag and
 * the centre properties read the current box.
 */
using System;

namespace Valvinex.Imaging
{
	public class ROI
	{
        public int HighestX;
        public int HighestY;
        
        /// <summary>
        /// Invariant: xMax equals xMin plus xSize, and likewise for y; each setter restores it in
        /// its own way.
        /// </summary>
        int xMin, xMax, xSize;
        int yMin, yMax, ySize;
        
		public ROI()
		{
		}

        /// <summary>
        /// Corners are clamped to 0 and the limits, so the size can shrink; x1 -5 and x2 50 with hX
        /// 40 give 0 to 40, size 40.
        /// </summary>
        public ROI(int x1, int y1, int x2, int y2, int hX, int hY)
        {
            HighestX = hX;
            HighestY = hY;
            // make sure inside the CCD limits
            xMin = x1>0 ? x1 : 0;
            yMin = y1 > 0 ? y1 : 0;
            xMax = x2 < HighestX ? x2 : HighestX;
            yMax = y2 < HighestY ? y2 : HighestY;
            xSize = xMax - xMin;
            ySize = yMax - yMin;
        }

        public int NumPix
        {
            get
            {
                return xSize * ySize;
            }
        }

        public double Diag
        {
            get
            {
                return Math.Sqrt(Math.Pow(xSize,2)+Math.Pow(ySize,2));
            }
        }

        
        /// <summary>
        /// Setting XMin keeps the size and moves XMax with it, XMax changes the size, and XSize
        /// moves XMax; the Y trio behaves the same.
        /// </summary>
        public int XMin
        {
            get { return xMin; }
            set 
            {
                xMin = value;
                xMax = xMin + xSize;
            }
        }

        public int XMax
        {
            get { return xMax; }
            set
            {
                xMax = value;
                xSize= xMax - xMin;
            }
        }

        public int XSize
        {
            get { return xSize; }
            set
            {
                xMax = xMin + value;
                xSize = value;
            }
        }
 
        public int YMin
        {
            get { return yMin; }
            set
            {
                yMin = value;
                yMax = yMin + ySize;
            }
        }

        public int YMax
        {
            get { return yMax; }
            set
            {
                yMax = value;
                ySize = yMax - yMin;
            }
        }

        public int YSize
        {
            get { return ySize; }
            set
            {
                yMax = yMin + value;
                ySize = value;
            }
        }
        /// <summary>
        /// Centres the box on the point with its size kept, then shifts it inward; with xSize 20
        /// and HighestX 100, x 95 gives 85 to 105, then 80 to 100.
        /// </summary>
        public void MoveTo(int x, int y)
        {
            xMin = x - xSize / 2;
            if (xMin < 0)  // Adjust for too close to top/left
            {
                xMax += -xMin;
                xMin = 0;
            }
            yMin = y - ySize / 2;
            if (yMin < 0)
            {
                yMax += -yMin;
                yMin = 0;
            }
            xMax = xMin + xSize;  // Adjust for too close to bottom/right
            if (xMax > HighestX)
            {
                xMin -= xMax - HighestX;
                xMax = HighestX;
            }
            yMax = yMin + ySize;
            if (yMax > HighestY)
            {
                yMin -= yMax - HighestY;
                yMax = HighestY;
            }
        }

        /// <summary>
        /// Both edges are inclusive, so a box from 0 to 10 spans 11 positions here while NumPix
        /// counts 10.
        /// </summary>
        public bool IsWithin(int x, int y)
        {
            if (x >= xMin && x <= xMax && y >= yMin && y <= yMax)
                return true;
            return false;
        }

        public override string ToString()
        {
            return String.Format("XY({0},{1})({2},{3})", xMin, yMin,xMax,yMax);
        }

        public int XCent
        {
            get
            {
                // Integer halving rounds down, so xMin 10 with size 5 centres at 12.
                return xMin + xSize / 2;
            }
        }

        public int YCent
        {
            get
            {
                return yMin + ySize / 2;
            }
        }
	}
}
