/*
 * Base and number view-models for the CTG screens. CtgBase_VM adds a change-notifying Title and
 * exposes the shared SessionResources. CtgDouble_VM and CtgInt_VM each hold a Value clamped to Min
 * and Max, a Step for editing controls, an Id and a ModelId. Each also has an IsSelected flag that
 * UpdateIsSelected derives from a deactivation value. The two number classes behave the same apart
 * from the value type and their automatic step rules.
 */
using Lleap.Ui.Base.Tools;
using SapsCommonResources;

namespace CtgGUI.Ctg
{
    public class CtgBase_VM : Lleap.Ui.Base.Bases.PropertyChangedBase
    {
        private string _title = "";
        /// <summary>
        /// The getter always returns SessionResources.Get(); the setter stores nothing and only
        /// raises a change notification so bindings read it again.
        /// </summary>
        public SessionResources Resources { get { return SessionResources.Get(); } set { NotifyPropertyChanged(() => Resources); } }
        /// <summary>
        /// A change notification fires only when the text actually differs.
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                {
                    return;
                }

                _title = value;
                NotifyPropertyChanged(() => Title);
            }
        }
    }

    public class CtgDouble_VM : CtgBase_VM
    {
        private double _value;
        private double _min;
        private double _max;
        private double _step;

        private string _id = "";
        private string _modelId = "";
        private bool _isSelected = true;

        /// <summary>
        /// Min and Max are set before Value so a new value is clamped to the given range. Without
        /// an explicit step, the step follows the range width: 0 to 1 gives 0.01, 0 to 20 gives
        /// 0.1, and 0 to 100 gives 1.0.
        /// </summary>
        public CtgDouble_VM(string id, double value, double min, double max)
        {
            Id = id;
            IsSelected = true;
            Min = min;
            Max = max;
            Value = value;
            double diff = max - min;

            if (diff <= 1)
            {
                Step = 0.01;
            }
            else if (diff <= 20)
            {
                Step = 0.1;
            }
            else
            {
                Step = 1.0;
            }
        }

        public CtgDouble_VM(string id, double value, double min, double max, double step)
        {
            Id = id;
            IsSelected = true;
            Min = min;
            Max = max;
            Value = value;
            Step = step;
        }

        /// <summary>
        /// The entry counts as selected unless its value equals deactivationValue exactly.
        /// </summary>
        public void UpdateIsSelected(double deactivationValue)
        {
            IsSelected = Value != deactivationValue;
        }

        /// <summary>
        /// Id and ModelId notify on every assignment, even when the text is the same.
        /// </summary>
        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                NotifyPropertyChanged(() => Id);
            }
        }
        public string ModelId
        {
            get { return _modelId; }
            set
            {
                _modelId = value;
                NotifyPropertyChanged(() => ModelId);
            }
        }
        public virtual bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// A value equal to the stored one is ignored before clamping. Anything else is stored and
        /// then limited, so with Min 0 and Max 10, assigning 15 stores 10. Changing Min or Max
        /// later does not re-clamp a stored value.
        /// </summary>
        public double Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                {
                    return;
                }
                _value = value;
                if (_value > Max)
                {
                    _value = Max;
                }
                else if (_value < Min)
                {
                    _value = Min;
                }
                NotifyPropertyChanged(() => Value);
            }
        }

        public double Min
        {
            get { return _min; }
            set
            {
                if (_min != value)
                {
                    _min = value;
                    NotifyPropertyChanged("Min");
                }
            }
        }

        public double Max
        {
            get { return _max; }
            set
            {
                if (_max != value)
                {
                    _max = value;
                    NotifyPropertyChanged("Max");
                }
            }
        }

        public double Step
        {
            get { return _step; }
            set
            {
                if (_step != value)
                {
                    _step = value;
                    NotifyPropertyChanged("Step");
                }
            }
        }
    }


    public class CtgInt_VM : CtgBase_VM
    {
        private int _value;
        private int _min;
        private int _max;
        private int _step;

        private string _id = "";
        private string _modelId = "";
        private bool _isSelected = true;

        /// <summary>
        /// Without an explicit step, a range of 20 or less, such as 0 to 20, steps by 1, and a
        /// wider one, such as 0 to 100, steps by 5.
        /// </summary>
        public CtgInt_VM(string id, int value, int min, int max)
        {
            Id = id;
            IsSelected = true;
            Min = min;
            Max = max;
            Value = value;
            if ((max - min) <= 20)
            {
                Step = 1;
            }
            else
            {
                Step = 5;
            }
        }

        public CtgInt_VM(string id, int value, int min, int max, int step)
        {
            Id = id;
            IsSelected = true;
            Min = min;
            Max = max;
            Value = value;
            Step = step;
        }

        /// <summary>
        /// Same rule as the double version: the entry is selected unless Value equals
        /// deactivationValue.
        /// </summary>
        public void UpdateIsSelected(int deactivationValue)
        {
            IsSelected = Value != deactivationValue;
        }

        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                NotifyPropertyChanged(() => Id);
            }
        }
        public string ModelId
        {
            get { return _modelId; }
            set
            {
                _modelId = value;
                NotifyPropertyChanged(() => ModelId);
            }
        }
        public virtual bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Clamps like CtgDouble_VM.Value: with Min 60 and Max 200, assigning 250 stores 200.
        /// </summary>
        public int Value
        {
            get { return _value; }
            set
            {
                if (_value == value)
                {
                    return;
                }

                _value = value;
                if (_value > Max)
                {
                    _value = Max;
                }
                else if (_value < Min)
                {
                    _value = Min;
                }

                NotifyPropertyChanged(() => Value);
            }
        }

        public int Min
        {
            get { return _min; }
            set
            {
                if (_min != value)
                {
                    _min = value;
                    NotifyPropertyChanged("Min");
                }
            }
        }

        public int Max
        {
            get { return _max; }
            set
            {
                if (_max != value)
                {
                    _max = value;
                    NotifyPropertyChanged("Max");
                }
            }
        }

        /// <summary>
        /// Step is only stored and announced; Value is not snapped to it.
        /// </summary>
        public int Step
        {
            get { return _step; }
            set
            {
                if (_step != value)
                {
                    _step = value;
                    NotifyPropertyChanged("Step");
                }
            }
        }
    }
}
