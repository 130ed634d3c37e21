/*
 * Drives a scrolling CTG chart made of a fetal heart rate graph, a uterine activity graph and a
 * timeline, and keeps all three on one time offset. Tick stores the current timestamp and forwards
 * it to each child. While AutoScroll is on, Tick also moves Offset so the visible window follows
 * the latest timestamp. Scroll, XScale, Width and Height each end by calling Tick again with the
 * stored timestamp. DisplayRegion swaps the axis setups for three regional paper speeds and then
 * reapplies the stored width and height, so the scale and the height split follow the new grid.
 * The skip commands are created lazily, and their enabled state is refreshed whenever Offset,
 * Scroll or AutoScroll change.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CtgStreaming;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;

namespace CtgGUI.Ctg
{
    public class CtgGraph_VM : PropertyChangedBase
    {
        /// <summary>
        /// Source of the named curve buffers; assigning it through CtgData rebinds both graphs.
        /// </summary>
        private ICtgData _data;
        /// <summary>
        /// Time shift in ms shared by the timeline and both graphs. It is written through the
        /// Offset property everywhere except Reset, which zeroes it directly and sends no
        /// notification.
        /// </summary>
        private double offset = 0;
        private double scroll = 0; //when AutoScroll is disabled    
        /// <summary>
        /// Last width and height passed to the setters, kept so that a region change can reapply
        /// them to the new axis setups.
        /// </summary>
        private double width;
        private CtgDisplayRegion _region;
        private double height;
        /// <summary>
        /// Latest timestamp given to Tick; setters that re-render call Tick with it so they redraw
        /// at the same moment.
        /// </summary>
        private int _currentTimestamp;

        /// <summary>
        /// Created lazily by the command getters and null until first requested, hence the null
        /// checks before raising CanExecuteChanged.
        /// </summary>
        private RelayCommand _skipToEndCmd, _skipToStartCmd;

        /// <summary>
        /// Assigns NonUS as the starting region through the DisplayRegion setter.
        /// </summary>
        public CtgGraph_VM(bool isCompressedView = false)
        {
            CompressedView = isCompressedView;
            DisplayRegion = CtgDisplayRegion.NonUS;
        }

        public bool CompressedView { get; set; }

        /// <summary>
        /// Clears both graphs and restarts the view at the given timestamp. The offset field is
        /// zeroed and the FHR and UA bindings are refreshed. Tick then stores the new timestamp,
        /// and SkipToEnd turns AutoScroll back on so the view follows live data again.
        /// </summary>
        public void Reset(int timestamp)
        {
            FHR.Reset();
            UA.Reset();
            offset = 0;
            NotifyPropertyChanged("FHR");
            NotifyPropertyChanged("UA");
            Tick(timestamp);
            SkipToEnd();
        }

        public ICtgData CtgData
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;

                // A null value only replaces the reference; the graphs keep the buffers they
                // already had.
                if (_data != null)
                {
                    // Buffers are looked up by the same names the Graph_VM instances are built
                    // with.
                    FHR.Curve.Buffer = _data.GetBuffer("FHR");
                    UA.Curve.Buffer = _data.GetBuffer("UA");
                }
            }
        }

        public double Offset
        {
            get
            {
                return offset;
            }
            set
            {
                // Every assignment pushes the shift to all three children so grid lines, timeline
                // labels and curves stay aligned.
                offset = value;
                Timeline.Offset = offset;
                UA.Offset = offset;
                FHR.Offset = offset;
                NotifyPropertyChanged("Offset");
                // Skip-to-start is enabled by comparing Offset with the buffer start, so it must
                // be re-evaluated after every change.
                if (_skipToStartCmd != null)
                {
                    _skipToStartCmd.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Scale exposed to the view; recomputed from the UA axis setup whenever width or height
        /// changes.
        /// </summary>
        private double xScale = 2;

        public double XScale
        {
            get
            {
                return xScale;
            }
            set
            {
                // A NaN or infinite scale is dropped and the previous value kept, with no
                // notification or redraw.
                if (double.IsNaN(value) ||
                    double.IsInfinity(value))
                {
                    return;
                }
                xScale = value;

                NotifyPropertyChanged(() => XScale);

                Tick(_currentTimestamp);
            }
        }

        /// <summary>
        /// Scroll bar position in pixels. Internally the value is a time offset, converted with the
        /// UA setup's GetX and GetXInv.
        /// </summary>
        public double Scroll
        {
            get
            {
                // While following live data the bar mirrors the live Offset; otherwise it shows
                // the last manual position.
                if (AutoScroll)
                {
                    return UA.Setup.GetX(offset);
                }
                return UA.Setup.GetX(scroll);
            }
            set
            {
                // If the conversion gives NaN, the stored position is reset to zero and the rest
                // of the change is ignored.
                scroll = UA.Setup.GetXInv(value);
                if (double.IsNaN(scroll))
                {
                    scroll = 0;
                    return;
                }

                
                // A position at or below the live offset (VisibleTimeXAxis_ms minus the current
                // timestamp) means live data has been reached, so following resumes. For example,
                // with a 600000 ms window at timestamp 900000 the threshold is -300000.
                if (scroll <= UA.Setup.VisibleTimeXAxis_ms - _currentTimestamp)
                {
                    AutoScroll = true;
                }
                else
                {
                    // Any position above the live offset pins the view to the chosen time and
                    // stops following.
                    AutoScroll = false;
                    //Prevent scrolling beyond CTG start.
                    int startTime = UA.Curve.Buffer?.GetBufferStartTime() ?? 0;
                    // Example: with a buffer starting at 5000 ms, any position above -5000 is cut
                    // to -5000.
                    if (scroll > -startTime)
                    {
                        scroll = -startTime;
                    }
                    Offset = scroll;
                }
                NotifyPropertyChanged("Scroll");
                if (_skipToStartCmd != null)
                {
                    _skipToStartCmd.RaiseCanExecuteChanged();
                }

                // Redraws at the current timestamp; when following has resumed, this Tick moves
                // Offset back to the live value.
                Tick(_currentTimestamp);
            }
        }

        /// <summary>
        /// The timeline shares the FHR axis setup object, which is assigned in DisplayRegion.
        /// </summary>
        private TimeLine_VM _timeline = new TimeLine_VM();

        public TimeLine_VM Timeline
        {
            get
            {
                return _timeline;
            }
        }

        private Graph_VM _fhr = new Graph_VM("FHR");

        public Graph_VM FHR
        {
            get
            {
                return _fhr;
            }
        }

        private Graph_VM _ua = new Graph_VM("UA");

        public Graph_VM UA
        {
            get
            {
                return _ua;
            }
        }


        private bool showSteps = true;
        public bool ShowSteps
        {
            get
            {
                return showSteps;
            }
            set
            {
                showSteps = value;
                NotifyPropertyChanged(() => ShowSteps);
            }
        }

        /// <summary>
        /// Write-only. Pushes the width to all three children and stores it for region changes. It
        /// then recalculates XScale from the UA setup; that setter calls Tick, and the final Tick
        /// redraws again.
        /// </summary>
        public double Width
        {
            set
            {

                FHR.Width = value;
                UA.Width = value;
                Timeline.Width = value;
                width = value;
                XScale = UA.Setup.GetX(1);

                Tick(_currentTimestamp);
            }
        }

        private double maxGridHeight = 10000;  // Arbitrary large value to limit height of graph
        public double MaxGridHeight
        {
            get
            {
                return maxGridHeight;
            }
            set
            {
                // Skips the notification when the value is unchanged, as happens when CH or NonUS
                // reassign 10000.
                if (value == maxGridHeight)
                    return;

                maxGridHeight = value;
                NotifyPropertyChanged(() => MaxGridHeight);
            }
        }

        public string SpeedTooltip
        {
            get
            {
                // Picks the learner or instructor wording of the speed tooltip from the
                // translation table.
                if (!Common.Get().IsInstructorApplication)
                {
                    return SapsCommonResources.Translator.gettextTranslate("EFMSpeedTooltipLearner", false);
                }
                return SapsCommonResources.Translator.gettextTranslate("EFMSpeedTooltipInstructor", false);
            }
        }

        public CtgDisplayRegion DisplayRegion
        {
            get
            {
                return _region;
            }
            set
            {
                // Reassigning the current region does nothing, so setups are rebuilt only on a
                // real change.
                if (_region == value)
                {
                    return;
                }
                _region = value;

                switch (_region)
                {
                    // Major x ticks are spaced so that each one is 1 cm at the speed shown by
                    // RegionText: 3 cm/min × 20 s, 2 cm/min × 30 s and 1 cm/min × 60 s each give 1
                    // cm.
                    case CtgDisplayRegion.US:

                        //FHR Settings
                        var fhrSetup = new GraphSetup
                        {
                            YMin = 30,
                            YMax = 240,
                            YMajorTick = 20,
                            YMinorTick = 10,
                            XMajorTick = 20000,
                            XMinorTick = 10000,
                            XLabelTick = 300000,
                            XTimeLabelTick = 300000,
                            YLabelTick = 30
                        };
                        // FHR and the timeline receive the same setup instance, so timeline labels
                        // follow the FHR grid.
                        FHR.Setup = fhrSetup;
                        Timeline.Setup = fhrSetup;

                        //UA Settings
                        UA.Setup = new GraphSetup
                        {
                            YMin = 0,
                            YMax = 100,
                            YMajorTick = 20,
                            YMinorTick = 10,
                            XMajorTick = 20000,
                            XMinorTick = 10000,
                            XLabelTick = 300000,
                            YLabelTick = 20
                        };
                        // Only the US region in PM mode limits the height; outside PM the US case
                        // leaves MaxGridHeight at its previous value.
                        if (Common.IsPM())
                        {
                            //In PM full-screen is 5119 px, half-screen is 2559.5 px.
                            //4 seconds is assumed as minimum FHR record length. 
                            //Both length directions of CTG are drawn, so 8 seconds is maximum length. 
                            //If we have 8 seconds to draw and we devide it by 2559.5, TimeBasedScaleTransform comes as 0.312988. 
                            //Its 1 based inverse is 3192.3925790348377 (approximately 3193) which result the maximum graph width to be performed on half screen.
                            MaxGridHeight = SystemParameters.PrimaryScreenWidth / 2;
                        }
                        break;
                    case CtgDisplayRegion.CH:

                        //FHR Settings
                        fhrSetup = new GraphSetup
                        {
                            YMin = 50,
                            YMax = 210,
                            YMajorTick = 20,
                            YMinorTick = 5,
                            XMajorTick = 30000,
                            XMinorTick = 15000,
                            XLabelTick = 300000,
                            YLabelTick = 20,
                            YLabelTickOffset = 10
                        };
                        FHR.Setup = fhrSetup;
                        Timeline.Setup = fhrSetup;

                        //UA Settings
                        UA.Setup = new GraphSetup
                        {
                            YMin = 0,
                            YMax = 100,
                            YMajorTick = 20,
                            YMinorTick = 10,
                            XMajorTick = 30000,
                            XMinorTick = 15000,
                            XLabelTick = 300000,
                            YLabelTick = 20
                        };
                        MaxGridHeight = 10000;  // Arbitrary Large value for no Max Height
                        break;
                    case CtgDisplayRegion.NonUS:

                        //FHR Settings
                        fhrSetup = new GraphSetup
                        {
                            YMin = 50,
                            YMax = 210,
                            YMajorTick = 20,
                            YMinorTick = 5,
                            XMajorTick = 60000,
                            XMinorTick = 30000,
                            XLabelTick = 300000,
                            YLabelTick = 20,
                            YLabelTickOffset = 10
                        };

                        FHR.Setup = fhrSetup;
                        Timeline.Setup = fhrSetup;


                        //UA Settings
                        UA.Setup = new GraphSetup
                        {
                            YMin = 0,
                            YMax = 100,
                            YMajorTick = 20,
                            YMinorTick = 10,
                            XMajorTick = 60000,
                            XMinorTick = 30000,
                            XLabelTick = 300000,
                            YLabelTick = 20
                        };
                        MaxGridHeight = 10000;  // Arbitrary Large value for no Max Height
                        break;
                }

                // Reapplying the stored size makes XScale and the FHR/UA height split follow the
                // new setups, whose tick counts differ by region.
                Width = width;
                Height = height;
                // RegionText and the graph properties are re-announced so bindings reread the
                // speed label and the new setups.
                NotifyPropertyChanged("RegionText");
                NotifyPropertyChanged(() => FHR);
                NotifyPropertyChanged(() => UA);
            }
        }

        /// <summary>
        /// Builds a new command on each read; the command calls ToggleRegion.
        /// </summary>
        public ICommand ToggleRegionCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        ToggleRegion();
                    }
                    );
            }
        }

        public void ToggleRegion()
        {
            // Cycles the enum's numeric value through 1, 2 and 3: (3 % 3) + 1 gives 1, (1 % 3) + 1
            // gives 2 and (2 % 3) + 1 gives 3. A value such as 0 also lands on 1.
            int region = ((int)DisplayRegion % 3) + 1;
            DisplayRegion = (CtgDisplayRegion)region;
        }

        public string RegionText
        {
            get
            {
                switch (DisplayRegion)
                {
                    case CtgDisplayRegion.US:
                        return "3 cm/min";
                    case CtgDisplayRegion.NonUS:
                        return "1 cm/min";
                    case CtgDisplayRegion.CH:
                        return "2 cm/min";
                    default:
                        return "Unknown scroll rate";
                }
            }
        }

        /// <summary>
        /// Write-only. Divides the height between FHR and UA in proportion to their major tick
        /// counts; for example, 8 and 5 ticks split 650 px into 400 and 250. The timeline gets the
        /// FHR share.
        /// </summary>
        public double Height
        {
            set
            {
                height = value;
                var total = FHR.MajorTickCountsForYAxis + UA.MajorTickCountsForYAxis;
                var fhrHeight = (FHR.MajorTickCountsForYAxis * value) / total;
                var uaHeight = (UA.MajorTickCountsForYAxis * value) / total;

                FHR.Height = fhrHeight;
                UA.Height = uaHeight;
                Timeline.Height = fhrHeight;

                // XScale is recomputed from the UA setup after the resize, and its setter redraws
                // as well.
                XScale = UA.Setup.GetX(1);

                Tick(_currentTimestamp);
            }
        }

        private bool _autoScroll = true;
        public bool AutoScroll
        {
            get
            {
                return _autoScroll;
            }
            set
            {
                // Only a real change updates the field, re-evaluates skip-to-end (enabled while
                // not following) and notifies.
                if (value == _autoScroll)
                {
                    return;
                }
                _autoScroll = value;
                if (_skipToEndCmd != null)
                {
                    _skipToEndCmd.RaiseCanExecuteChanged();
                }
                NotifyPropertyChanged("AutoScroll");
            }
        }

        /// <summary>
        /// Visible time window in ms, truncated to an int.
        /// </summary>
        public int TimeSpanLength
        {
            get
            {
                return (int)UA.Setup.VisibleTimeXAxis_ms;
            }
        }

        /// <summary>
        /// Stores the timestamp first so that later redraws reuse it, then forwards it to the
        /// timeline and both graphs. While following, it sets Offset to VisibleTimeXAxis_ms minus
        /// the timestamp; for example, 600000 − 900000 = −300000. Until the timestamp passes the
        /// window length, the offset stays positive.
        /// </summary>
        public void Tick(int timestamp)
        {
            _currentTimestamp = timestamp;
            Timeline.Tick(timestamp);
            FHR.Tick(timestamp);
            UA.Tick(timestamp);

            if (AutoScroll)
            {
                Offset = UA.Setup.VisibleTimeXAxis_ms - _currentTimestamp;
            }
        }

        public void SetupParameters()
        {
        }

        private bool CanSkipToEnd()
        {
            return !AutoScroll;
        }
        /// <summary>
        /// Scroll = 0 clears the manual position. AutoScroll is then forced on, because the Scroll
        /// setter turns it off whenever the converted position lies above the live offset. Tick
        /// moves Offset back to the live value.
        /// </summary>
        private void SkipToEnd()
        {
            Scroll = 0;
            AutoScroll = true;
            Tick(_currentTimestamp);
        }
        /// <summary>
        /// Created once so CanExecuteChanged is raised on the same instance the view is bound to.
        /// </summary>
        public ICommand SkipToEndCmd
        {
            get
            {
                if (_skipToEndCmd == null)
                {
                    _skipToEndCmd = new RelayCommand((o) => SkipToEnd(), (o) => CanSkipToEnd());
                }
                return _skipToEndCmd;
            }
        }
        /// <summary>
        /// Enabled while Offset is more than one second below the negated buffer start; the 1000 ms
        /// margin applies only when a buffer exists. A start of 5000 enables it while Offset &lt;
        /// −6000; with no buffer it is enabled while Offset &lt; 0.
        /// </summary>
        private bool CanSkipToStart()
        {
            double currentX = Offset;
            int beginBuffervalue = UA.Curve.Buffer == null ? 0 : UA.Curve.Buffer.GetBufferStartTime() + 1000;
            return currentX < -(beginBuffervalue);
        }
        /// <summary>
        /// Sends the buffer start position through the Scroll setter so its clamping and follow/pin
        /// decision apply; with no buffer, the start time is 0.
        /// </summary>
        private void SkipToStart()
        {
            Scroll = -UA.Setup.GetX(UA.Curve.Buffer?.GetBufferStartTime() ?? 0);
        }
        public ICommand SkipToStartCmd
        {
            get
            {
                if (_skipToStartCmd == null)
                {
                    _skipToStartCmd = new RelayCommand((o) => SkipToStart(), (o) => CanSkipToStart());
                }
                return _skipToStartCmd;
            }
        }
    }
}
