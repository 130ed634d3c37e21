/*
 * Holds one titled group of CTG parameters for display: the parameter collection, whether the
 * group takes part in the current pattern, and whether several of its parameters may be selected
 * at once. Each setter raises a property change only when the value actually changes.
 */
using System.Collections.ObjectModel;



namespace CtgGUI.Ctg

{

    public class CtgPatternGroup_VM : Lleap.Ui.Base.Bases.PropertyChangedBase

    {

        private string _header;



        private bool _isMultiSelect;



        /// <summary>
        /// Filled by the caller; the group only exposes the collection.
        /// </summary>
        private ObservableCollection<CtgParameter_VM> _parameters = new ObservableCollection<CtgParameter_VM>();



        public CtgPatternGroup_VM(string header, bool canMultiSelect = false)

        {

            Header = header;



            IsMultiSelect = canMultiSelect;

        }



        public string Header

        {

            get { return _header; }

            set

            {

                if (_header == value) return;



                _header = value;

                NotifyPropertyChanged("Header");

            }

        }

        public ObservableCollection<CtgParameter_VM> Parameters { get { return _parameters; } }



        /// <summary>
        /// Starts as included; pattern editors switch it per group.
        /// </summary>
        private bool _isIncludedInPattern = true;

        public bool IsIncludedInPattern

        {

            get { return _isIncludedInPattern; }

            set

            {

                if (_isIncludedInPattern == value) return;



                _isIncludedInPattern = value;

                NotifyPropertyChanged("IsIncludedInPattern");

            }

        }



        public bool IsMultiSelect

        {

            get { return _isMultiSelect; }

            set

            {

                if (_isMultiSelect == value) return;



                _isMultiSelect = value;

                NotifyPropertyChanged("IsMultiSelect");

            }

        }

    }

}
