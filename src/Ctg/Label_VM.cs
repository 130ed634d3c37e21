/*
 * Holds one label's text and position for the graph views. Each setter raises a change
 * notification only when the value actually changes.
 */
using Lleap.Ui.Base.Bases;

namespace CtgGUI.Ctg
{
    public class Label_VM : PropertyChangedBase
    {
        public double X
        {
            get { return _x; }
            set
            {
                // Comparing first avoids redundant notifications when a whole label set is
                // refreshed with mostly unchanged values.
                if (_x != value)
                {
                    _x = value;
                    NotifyPropertyChanged("X");
                }
            }
        }

        public double Y
        {
            get { return _y; }
            set
            {
                if (_y != value)
                {
                    _y = value;
                    NotifyPropertyChanged("Y");
                }
            }
        }

        public string Text
        {
            get { return _text; }
            set
            {
                if (_text != value)
                {
                    _text = value;
                    NotifyPropertyChanged("Text");
                }
            }
        }

        private double _x;
        private double _y;
        private string _text;
    }
}
