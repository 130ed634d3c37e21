/*
 * Builds and renames the time axis labels under the graph. Setup places labels one XTimeLabelTick
 * apart. Offset drives both their drawn shift and their texts, which UpdateLabels rewrites as
 * hh:mm times, so a fixed set of labels can stand for any scrolled time span.
 */
using System;
using System.Collections.ObjectModel;
using Lleap.Ui.Base.Bases;

namespace CtgGUI.Ctg
{
    public class TimeLine_VM : PropertyChangedBase
    {
        GraphSetup _setup = new GraphSetup();

        public double Width {
            set
            {
                width = value;
                var set = _setup;
                // Reassigning the setup through Setup rebuilds the label positions for the new
                // width.
                _setup = null;
                set.Width = width;
                Setup = set;
                UpdateLabels();
            }
        }

        public double Height
        {
            set
            {
                height = value;
                var set = _setup;
                _setup = null;
                set.Height = height;
                Setup = set;
                UpdateLabels();
            }
        }

        public GraphSetup Setup
        {
            set
            {
                _setup = value;
                Labels.Clear();
                // Two spare ticks beyond the visible time cover the shift while scrolling. The
                // texts set here are replaced by UpdateLabels.
                for (double i = 0; i < _setup.VisibleTimeXAxis_ms + 2*_setup.XTimeLabelTick; i += _setup.XTimeLabelTick)
                {
                    var x = _setup.GetX(i);
                    var label = new Label_VM { X = x, Y = 0, Text = (i/60).ToString("#0") };
                    Labels.Add(label);
                }
                UpdateLabels();
            }
        }

        private double width;
        private double height;

        public ObservableCollection<Label_VM> Labels
        {
            get { return _labels; }
        }

        ObservableCollection<Label_VM> _labels = new ObservableCollection<Label_VM>();

        public double Offset
        {
            get { return offset; }
            set
            {
                offset = value;
                UpdateLabels();
                this.NotifyPropertyChanged("Offset");
                this.NotifyPropertyChanged("DrawOffset");
                this.NotifyPropertyChanged("ContinousOffset");
            }
        }
        private double offset = 0;

        public double ContinousOffset
        {
            get { return _setup.GetX(Offset); }
        }

        public double DrawOffset
        {
            // This offset wraps within one tick, while ContinousOffset keeps the whole scroll
            // distance.
            get { return _setup.GetX(Offset % _setup.XTimeLabelTick); }
        }

        public void Tick(int timestamp)
        {
            _timestamp = timestamp;
        }

        private void UpdateLabels()
        {
            // The first label shows the tick just before the scrolled origin. With a 60000 ms
            // tick, Offset -150000 gives floor(-2.5) = -3, so i is 3, lowered to 2, and the labels
            // read 00:02, 00:03 and onward. Offset 90000 gives i = -1 and "-00:01".
            var i = -(int)(Math.Floor(Offset / _setup.XTimeLabelTick));

            if (i > 0) i--;

            foreach (var label in Labels)
            {
                // Dividing by 1000 turns the tick milliseconds into seconds for the TimeSpan. The
                // text shows hours and minutes only, dropping seconds.
                var seconds = (i * _setup.XTimeLabelTick)/1000;
                var ts = new TimeSpan(0, 0, (int)seconds);
                var sign = ts.Ticks < 0 ? "-" : "";
                label.Text = sign + Math.Abs(ts.Hours).ToString("D2") + ":" + Math.Abs(ts.Minutes).ToString("D2");
                i += 1;
            }
        }

        private int _timestamp;
    }
}
