/*
 * Builds the axis labels for one graph strip from a GraphSetup, with one vertical column per X
 * label tick holding the strip title and its value ticks.
 */
using System.Collections.ObjectModel;
using Lleap.Ui.Base.Bases;
using System.Windows;

namespace CtgGUI.Ctg
{
    public class Labels_VM : PropertyChangedBase
    {
        GraphSetup _setup = new GraphSetup();

        public GraphSetup Setup
        {
            set
            {
                _setup = value;
                Labels.Clear();
                // Columns run one tick past the visible time so that a spare column is ready while
                // labels shift by DrawOffset. XLabelTick must be positive or the loop never ends.
                for (double i = 0; i < _setup.VisibleTimeXAxis_ms + _setup.XLabelTick; i += _setup.XLabelTick)
                {
                    var x = _setup.GetX(i);
                    var label = new Label_VM { X = x, Y = _setup.GetY(_setup.YMin), Text = _setup.IsFHRSetup ? "FHR" : "UA"};
                    Labels.Add(label);
                    // The first number sits one offset above YMin, leaving YMin to the title. For
                    // example, YMin 50, YMax 210, tick 30 and no offset give 80, 110, 140, 170 and
                    // 200.
                    var yTickOffset = _setup.YLabelTickOffset > 0 ? _setup.YLabelTickOffset : _setup.YLabelTick;
                    for (var v = _setup.YMin + yTickOffset; v <= _setup.YMax; v += _setup.YLabelTick)
                    {

                        label = new Label_VM { X = x, Y = _setup.GetY(v), Text = v.ToString("#0") };
                        Labels.Add(label);
                    }
                }
            }
        }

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
                this.NotifyPropertyChanged("Offset");
                this.NotifyPropertyChanged("DrawOffset");
            }
        }
        private double offset = 0;

        public double DrawOffset
        {
            // Offset wraps within one tick, so with a tick of 20000 an offset of 45000 is drawn at
            // GetX(5000).
            get { return _setup.GetX(Offset % _setup.XLabelTick); }
        }

        internal void Tick()
        {

        }
    }
}
