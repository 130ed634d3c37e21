/*
 * Bindable tonus reading with an Id. Setting Value raises a change notification on every
 * assignment, even when the number is unchanged.
 */
using Lleap.Ui.Base.Bases;


namespace CtgGUI
{
    public class CtgUaTonus : PropertyChangedBase
    {
        public string Id { get; set; }
       
        private double _tonus = 0;
        public double Value
        {
            get
            {
                return _tonus;
            }
            set
            {
                _tonus = value;
                NotifyPropertyChanged(() => this.Value);
            }
        }
    }
}
