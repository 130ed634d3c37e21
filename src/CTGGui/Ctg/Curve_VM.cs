/*
 * Turns buffered samples into polyline segments for drawing. UpdatePoints reads the buffer over
 * the visible time window at RefreshRate spacing and maps each sample to a point through the
 * shared GraphSetup. It starts a new segment at each gap sample, then replaces Segments as a
 * whole. Offset shifts the window in raw milliseconds and realigns the segment draw offsets.
 */
using System;
using System.Collections.ObjectModel;
using CtgStreaming;
using System.Windows.Media;
using Lleap.Ui.Base.Bases;
using System.Collections.Generic;

namespace CtgGUI.Ctg
{
	public class Curve_VM : PropertyChangedBase
	{
		/// <summary>
		/// One unbroken run of points; each gap in the samples starts a new segment.
		/// </summary>
		public class CurveSegment : PropertyChangedBase
		{
			GraphSetup setup;
			public CurveSegment(GraphSetup _setup)
			{
				setup = _setup;
			}

			PointCollection _points = new PointCollection();
			public PointCollection Points
			{
				get { return _points; }
				set
				{
					_points = value;
					NotifyPropertyChanged("Points");
				}
			}

            double _segmentOffset = 0;
			/// <summary>
			/// The value is stored in milliseconds and read back in pixels through GraphSetup.GetX.
			/// </summary>
			public double SegmentDrawOffset
			{
				get { return setup.GetX(_segmentOffset); }
				set
				{
					_segmentOffset = value;
					NotifyPropertyChanged("SegmentDrawOffset");
				}
			}
		}

		string _id;
		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		GraphSetup _setup = new GraphSetup();
		public GraphSetup Setup
		{
			set { _setup = value; }
		}

		ObservableCollection<CurveSegment> _segments = new ObservableCollection<CurveSegment>();
		public ObservableCollection<CurveSegment> Segments
		{
			get { return _segments; }
			set {
				_segments = value;
				NotifyPropertyChanged("Segments");
			}
		}

        //These are in raw units - we convert inside.
        double offset = 0;
        /// <summary>
        /// The first segment takes the offset. Each later segment takes the running total plus its
        /// first point's X converted back to milliseconds.
        /// </summary>
        public double Offset
        {
            get
            {
                return offset;
            }
            set
            {
                offset = value;
                if (Segments.Count > 0)
                {
                    double ts = offset;
                    Segments[0].SegmentDrawOffset = ts;
                    for (int index = 1; index < Segments.Count; index++)
                    {
                        ts = ts + _setup.GetXInv(Segments[index].Points[0].X);
                        Segments[index].SegmentDrawOffset = ts;
                    }
                }
                NotifyPropertyChanged("Offset");
                NotifyPropertyChanged("DrawOffset");
            }
        }

        /// <summary>
        /// With the default setup (height 200, range 0 to 100, major tick 10, width 400), the
        /// visible time is 400 * 60000 / 20 = 1,200,000 ms, so an offset of 600,000 ms draws at 200
        /// px.
        /// </summary>
        public double DrawOffset
        {
            get
            {
                return _setup.GetX(Offset);
            }
        }

		ICurveBuffer buffer;
		public ICurveBuffer Buffer
		{
			get
			{
				return buffer;
			}
			set
			{
				if (buffer == value)
					return;
				buffer = value;
			}
		}

		/// <summary>
		/// Only the segments are dropped; the buffer and offset are kept.
		/// </summary>
		public void Reset()
		{
			_segments = new ObservableCollection<CurveSegment>();
			NotifyPropertyChanged("Segments");
		}

		internal void Tick(Int32 timestamp)
		{
            UpdatePoints(timestamp);
        }

        /// <summary>
        /// The right edge is the visible time minus the offset, and the left edge is one visible
        /// span earlier, clamped to the buffer start. The left edge is then truncated to a multiple
        /// of RefreshRate. Integer division rounds toward zero, so -5000 with rate 1800 becomes
        /// -3600.
        /// </summary>
        public void UpdatePoints(Int32 timestamp)
		{
			if (buffer == null)
				return;

            int timeright = (int)_setup.VisibleTimeXAxis_ms - (int)offset;
            int timeleft = timeright - (int) (_setup.VisibleTimeXAxis_ms);
            if (timeleft < buffer.GetBufferStartTime())
                timeleft = buffer.GetBufferStartTime();

            //Our curves don't exist until they reach a certain time. Make sure we only show them for the time they actually exist.
			timeleft = (timeleft / _setup.RefreshRate) * _setup.RefreshRate;

			ObservableCollection<CurveSegment> newSegments = new ObservableCollection<CurveSegment>();

			CurveSegment newSegment = new CurveSegment(_setup);
			// curtime advances by RefreshRate per returned value, which assumes one value per step
			// from timeleft.
			List<Double> iter = buffer.GetSamplesArray(timeleft, timeright, _setup.RefreshRate);
			
			int curtime = timeleft;
			foreach (Double d in iter)
			{
				// Double.MaxValue marks a gap. It closes the current segment only if that segment
				// has points, so consecutive gaps add no empty segments.
				if (d != Double.MaxValue)
					newSegment.Points.Add(_setup.GetLimitedPoint(curtime, d));
				else
				{
					if (newSegment.Points.Count > 0)
					{
                        if (newSegments.Count == 0)
                        {
                            newSegment.SegmentDrawOffset = Offset;
                        }
                        else
                        {
                            newSegment.SegmentDrawOffset = _setup.GetXInv(newSegments[newSegments.Count - 1].SegmentDrawOffset + newSegment.Points[0].X);
                        }
                        newSegments.Add(newSegment);
						newSegment = new CurveSegment(_setup);
					}
				}
				curtime += _setup.RefreshRate;
			}
            if (newSegment.Points.Count > 0)
            {
                if (newSegments.Count == 0)
                {
                    newSegment.SegmentDrawOffset = Offset;
                }
                else
                {
                    newSegment.SegmentDrawOffset = _setup.GetXInv(newSegments[newSegments.Count - 1].SegmentDrawOffset + newSegment.Points[0].X);
                }
                newSegments.Add(newSegment);
            }

            // Assigned through the setter so the view gets a single change notification for the
            // new collection.
            Segments = newSegments;
		}

	}
}
