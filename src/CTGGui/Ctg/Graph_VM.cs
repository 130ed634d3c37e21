using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using Lleap.Ui.Base.Bases;

namespace CtgGUI.Ctg
{
	/// <summary>
	/// Maps milliseconds and values to pixels. The visible time is derived so that one major X tick
	/// spans as many pixels as one major Y tick.
	/// </summary>
	public class GraphSetup
	{
		/// <summary>
		/// Non-basic. Standard we use for TOCO
		/// </summary>
		public double YMin = 0;

		/// <summary>
		/// Non-basic. Needed for label centering in value defined sections
		/// </summary>
		public double YLabelTickOffset = 0;

		public double _height = 200;
		public double Height
		{
			get { return _height; }
			set
			{
				if (_height == value)
					return;
				_height = value;
				UpdateVisibleTimeXAxis();
			}
		}

		public double YMax = 100;

		public double _width = 400;
		public double Width
		{
			get { return _width; }
			set
			{
				if (_width == value)
					return;
				_width = value;
				UpdateVisibleTimeXAxis();
			}
		}

		public double VisibleTimeXAxis_ms;  //This is visible time and is calculated in the UpdateVisibleTimeXAxis fn.

		/// <summary>
		/// One grid line in the major grid is made of several minor lines.
		/// XMin is how often we should draw these lines in our graph's time unit. In our case we use milliseconds
		/// </summary>
		public int XMinorTick;


		/// <summary>
		/// YMin is how often we should draw these minor lines for our range unit. In our case it is bpm 
		/// Both of these can be adjusted to pixel count, if we want to improve visuals.
		/// </summary>
		public int YMinorTick;

		/// <summary>
		/// XMajor is how often we should draw these shorter horisontal grid lines. Our case is 60 seconds.
		/// </summary>
		public double XMajorTick = 60000; //Must be 60000 to work with MinuteGrid.

		/// <summary>
		/// YMajor is how often we should draw these shorter vertical lines. Our case is 10bpm
		/// </summary>
		public double YMajorTick = 10;

		/// <summary>
		/// In our case we have labels along Y-axis, and the Y ticks are not the same as label ticks
		/// </summary>
		public double YLabelTick = 20;

		/// <summary>
		/// XLabels are also different, and should only be along X-Axis
		/// </summary>
		public double XLabelTick = 240000;    //Different tick for the time label - only used in the Minutes label fn. yet.

		public double XTimeLabelTick = 300000;  //Default was every 5 mins. Must be multiples of 60000 - or adjust code below.

		public double MajorTickCountsForYAxis
		{
			get
			{
				return (YMax - YMin) / YMajorTick;
			}
		}

		/// <summary>
		/// True only when YMax is above 100, so the default of 100 counts as not FHR.
		/// </summary>
		public bool IsFHRSetup
		{
			get
			{
				return (YMax > 100);
			}
		}

		/// <summary>
		/// Downsampling interval in ms.
		/// </summary>
		public int RefreshRate = 1800;

		public GraphSetup()
		{
			UpdateVisibleTimeXAxis();
		}

		/// <summary>
		/// With the defaults (height 200, range 0 to 100, YMajorTick 10), a major line is 20 px
		/// apart, so width 400 shows 400 × 60000 / 20 = 1200000 ms. A height of 0 keeps the
		/// previous value.
		/// </summary>
		void UpdateVisibleTimeXAxis()
		{
			if (Height == 0)
				return;
			double pixPerMajorLine = Height / MajorTickCountsForYAxis;  //Major y pixels per major tick.
			VisibleTimeXAxis_ms = (Width * XMajorTick) / pixPerMajorLine; //Width is in pixels
		}

		//Convert time in ms to pixels (x), where timestamps are assumed to be in ms.
		//All our samples are assumed to be at least 1000ms. Otherwise we need floats to get the correct actual sample rate.
		public double GetX(double timestamp)
		{
			UpdateVisibleTimeXAxis();
			return (timestamp * Width) / VisibleTimeXAxis_ms;
		}

		public double GetXInv( double x )
		{
			UpdateVisibleTimeXAxis();
			return (x * VisibleTimeXAxis_ms) / Width;
		}

		public double GetY(double y)
		{
			// Flips the axis so that YMin lands at the bottom edge and YMax at 0. With the
			// defaults, 50 maps to 100.
			return Height - ((y - YMin) * Height / (YMax - YMin));
		}

		public double GetYInv(double y)
		{
			return ((Height - y) * (YMax - YMin) / Height) + YMin;
		}

		//Adjust to fit grid - no values outside of YMax-YMin is shown
		public double GetLimitedY(double y)
		{
			if (y > YMax)
				y = YMax;
			if (y < YMin)
				y = YMin;
			return GetY(y);
		}

		// Simple function that combines the GetX and GetY functions to give us points on the graph
		public Point GetPoint(double x, double y)
		{
			return new Point(GetX(x), GetY(y));
		}
		public Point GetLimitedPoint(double x, double y)
		{
			//Will not draw anything outside of YMin/YMax
			return new Point(GetX(x), GetLimitedY(y));
		}
	}

	public class Graph_VM : PropertyChangedBase
	{
		public Graph_VM(string id)
		{
			CurveId = id;
		}

		string _id;
		public string CurveId
		{
			get { return _id; }
			set
			{
				_id = value;
				Curve.Id = _id;
			}
		}

		double offset = 0; //this is set in ms.
		/// <summary>
		/// Milliseconds, forwarded unchanged to the curve, grid and labels.
		/// </summary>
		public double Offset
		{
			get { return offset; }
			set {
				offset = value;
				Curve.Offset = offset;
				GraphGrid.Offset = offset;
				Labels.Offset = offset;
                NotifyPropertyChanged("Offset");
            }
		}

		public double Width
		{
			set {
                width = value;
                // Reassigning through Setup pushes the same instance to the labels, grid and
                // curve, and rebuilds the grid geometry for the new size.
                GraphSetup tempSetup = _setup;
				_setup = null;
				tempSetup.Width = width;
				Setup = tempSetup;
			}
		}

        public double Height
        {
			set {
                height = value;
                GraphSetup tempSetup = _setup;
                _setup = null;
                tempSetup.Height = height;
                Setup = tempSetup;
            }
        }


        double width = 0;
        double height = 0;

        GraphSetup _setup = new GraphSetup();

		public void Reset()
		{
			Curve.Reset();
			NotifyPropertyChanged("Curve");
		}

		public double MajorTickCountsForYAxis
		{
			get
			{
				return _setup.MajorTickCountsForYAxis;
			}
		}

		public GraphSetup Setup
		{
			get { return _setup; }
			set
			{
				_setup = value;
				Labels.Setup = _setup;
				GraphGrid.Setup = _setup;
				Curve.Setup = _setup;
			}
		}

		Labels_VM _labels = new Labels_VM();
		public Labels_VM Labels
		{
			get { return _labels; }
		}

		Grid_VM _grid = new Grid_VM();
		public Grid_VM GraphGrid
		{
            get { return _grid; }
			set
			{
				if (value != _grid)
				{
					_grid = value;
					NotifyPropertyChanged("GraphGrid");
				}
			}
        }
        Curve_VM _line = new Curve_VM();
		public Curve_VM Curve
		{
			get { return _line; }
			set
			{
				if (value != _line)
				{
					_line = value;
					NotifyPropertyChanged("Curve");
				}
			}
		}

		public void Tick(Int32 timestamp)
		{
			Labels.Tick();
			GraphGrid.Tick();
			Curve.Tick(timestamp);
		}
	}

	public class Grid_VM : PropertyChangedBase
	{
		GraphSetup _setup = new GraphSetup();

		public GraphSetup Setup
		{
			get { return _setup; }
			set
			{
				_setup = value;

				// UpperRedLevel is static and shared by every grid. At -1 the grid and bands are
				// left as they were.
				if (UpperRedLevel == -1)
					return;

                    double xTick = _setup.XMajorTick;
                    double yTick = _setup.YMajorTick;
                    // Lines extend one major tick past both ends, so scrolling by up to one tick
                    // never exposes an edge.
                    double startX = -xTick;
                    double endX = _setup.VisibleTimeXAxis_ms + xTick;

                    double startY = (Math.Floor(_setup.YMin / yTick)) * yTick;
                    double endY = _setup.YMax;

                    Point p1, p2, p3, p4;

                    PointCollection grid = new PointCollection();

                    xTick = _setup.XMinorTick;
                    yTick = _setup.YMinorTick;

                    // One polyline covers a vertical line at every minor tick, joined along the
                    // top and bottom borders. XMinorTick and YMinorTick must be positive before a
                    // Setup is assigned, or these loops never end.
                    for (double j = startX; j <= endX; j += 2.0 * xTick)
                    {
                        p1 = _setup.GetPoint(j - xTick, _setup.YMin);
                        p2 = _setup.GetPoint(j, _setup.YMin);
                        p3 = _setup.GetPoint(j, _setup.YMax);
                        p4 = _setup.GetPoint(j + xTick, _setup.YMax);

                        grid.Add(p1);
                        grid.Add(p2);
                        grid.Add(p3);
                        grid.Add(p4);
                    }

                    for (double i = endY; i >= startY; i -= yTick)
                    {
                        p1 = _setup.GetPoint(startX, i);
                        p2 = _setup.GetPoint(endX, i);

                        // Going out to the left edge and back keeps the polyline at the right edge
                        // for the next line.
                        grid.Add(p2);
                        grid.Add(p1);
                        grid.Add(p2);
                    }

                    Minor = grid;

                    grid = new PointCollection();
                    xTick = 60000;
                    // Moves the start to a whole minute, at least one minute further left. For
                    // example, -60000 becomes -120000.
                    startX -= (xTick - Math.Abs(startX % xTick));
                    for (double i = startX; i <= (endX+xTick) ; i += 2.0 * xTick)
                    {
                        p1 = _setup.GetPoint(i - xTick, _setup.YMin);
                        p2 = _setup.GetPoint(i, _setup.YMin);
                        p3 = _setup.GetPoint(i, _setup.YMax);
                        p4 = _setup.GetPoint(i + xTick, _setup.YMax);

                        grid.Add(p1);
                        grid.Add(p2);
                        grid.Add(p3);
                        grid.Add(p4);

                    }

                    //Box:
                    p1 = _setup.GetPoint(startX, _setup.YMax);
                    p2 = _setup.GetPoint(startX, _setup.YMin);
                    p3 = _setup.GetPoint(endX + xTick, _setup.YMin);

                    grid.Add(p1);
                    grid.Add(p2);
                    grid.Add(p3);

                    Minutes = grid;

				// Width is derived from the setup, so it changes with every new setup.
				NotifyPropertyChanged("Width");

				if (_setup.IsFHRSetup)  //100-200 bpm?
				{
					UpperRedHeight = _setup.GetY(UpperRedLevel);
					UpperYellowHeight = Math.Max(0, _setup.GetY(UpperYellowLevel) - UpperRedHeight);
					// Example with range 50 to 210, height 320 and red level 180: the bands are
					// 60, 40, 100, 60 and 60 px, which add up to the full 320.
					NormalWhiteHeight = _setup.GetY(Math.Max(LowerYellowLevel, LowerRedLevel)) - _setup.GetY(Math.Min(UpperYellowLevel, UpperRedLevel));

					LowerYellowHeight = Math.Max(0, _setup.GetY(LowerRedLevel) - _setup.GetY(LowerYellowLevel));
					LowerRedHeight = _setup.GetY(_setup.YMin) - _setup.GetY(LowerRedLevel);
				}
				else
				{
					UpperRedHeight = 0;
					UpperYellowHeight = 0;
					NormalWhiteHeight = 0;
					LowerYellowHeight = 0;
					LowerRedHeight = 0;
				}
			}
		}

		public double Width
		{
			get { return _setup.Width + 200 ; }
		}

		public static int UpperRedLevel = -1; // -1 Means that no grid and no thresholds are drawn
		public static int UpperYellowLevel = 160;
		public static int LowerYellowLevel = 110;
		public static int LowerRedLevel = 80;

		double upperRedHeight = 0;
		public double UpperRedHeight
		{
			get { return upperRedHeight; }
			set
			{
				upperRedHeight = value;
				NotifyPropertyChanged("UpperRedHeight");
			}
		}

		double upperYellowHeight = 0;
		public double UpperYellowHeight
		{
			get { return upperYellowHeight; }
			set
			{
				upperYellowHeight = value;
				NotifyPropertyChanged("UpperYellowHeight");
			}
		}

		double normalWhiteHeight = 0;
		public double NormalWhiteHeight
		{
			get { return normalWhiteHeight; }
			set
			{
				normalWhiteHeight = value;
				NotifyPropertyChanged("NormalWhiteHeight");
			}
		}

		double lowerYellowHeight = 0;
		public double LowerYellowHeight
		{
			get { return lowerYellowHeight; }
			set
			{
				lowerYellowHeight = value;
				NotifyPropertyChanged("LowerYellowHeight");
			}
		}

		double lowerRedHeight = 0;
		public double LowerRedHeight
		{
			get { return lowerRedHeight; }
			set
			{
				lowerRedHeight = value;
				NotifyPropertyChanged("LowerRedHeight");
			}
		}

		public double MaxValue
		{
			get { return _setup.YMax; }
		}

		public double MinValue
		{
			get { return _setup.YMin; }
		}

		public bool IsFHRSetup
		{
			get { return _setup.IsFHRSetup; }
		}

		PointCollection _minorGrid = new PointCollection();
		public PointCollection Minor
		{
			get { return _minorGrid; }
			set
			{
				_minorGrid = value;
				NotifyPropertyChanged("Minor");
			}
		}

		PointCollection _minuteGrid = new PointCollection();
		public PointCollection Minutes
		{
			get { return _minuteGrid; }
			set
			{
				_minuteGrid = value;
				NotifyPropertyChanged("Minutes");
			}
		}

        double offset = 0;
		public double Offset
        {
            get
            {
                return offset;
            }
            set
            {
                if (offset == value)
                    return;
                offset = value;
                NotifyPropertyChanged("Offset");
                NotifyPropertyChanged("DrawOffset");
				NotifyPropertyChanged("MinutesDrawOffset");
            }
        }

        public double DrawOffset
        {
            get {
                // The grid shifts by less than one major tick; for example, an offset of 150000
                // becomes 30000 ms before conversion. A negative offset keeps its sign.
                return _setup.GetX(Offset % _setup.XMajorTick);
            }
        }

		public double MinutesDrawOffset
		{
			get
			{
				// Fixed at 60000 to match the minute lines, which are built on 60000 regardless of
				// XMajorTick.
				return _setup.GetX(Offset % 60000);
			}
		}

		internal void Tick()
		{
		}
	}
}
