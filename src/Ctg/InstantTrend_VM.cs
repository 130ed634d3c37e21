/*
 * Backs a dialog that changes one numeric value, either at once or through a timed transition. The
 * first constructor ties it to a server-mirrored parameter for a response id, reads its current
 * value and allowed range for the manikin type, and fills the transition and duration choices. The
 * other constructors only hold a value, range and step. NewValue is what the user edits, and
 * ApplyCmd is enabled only while it differs from Value. Apply and Cancel both hide the dialog and
 * raise RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;
using NetParamLibCS;
using NetClientLib;
using Zalrevel.ManikinCapabilitiesHelper;
using static Zalrevel.ScenarioFileLib.Enumerations;
using Zalrevel.ManikinCapabilitiesLib.Enumerations;

namespace CtgGUI.Ctg
{
    public class InstantTrend_VM : PropertyChangedBase
    {
        public InstantTrend_VM(AllResponsesEnum id, ManikinNameEnum manikinType)
        {
            ParameterMaker maker = ParameterMaker.sGet();
            _responseId = id;
            String idString = Zalrevel.ScenarioFileLib.Enumerations.AllResponsesEnumToString(id);

            // The cast expects the created parameter to carry an Int32 value, matching the
            // kNumeric type requested.
            _doc = (ParameterDocValue<Int32>)maker.createServerMirrorParameter(ParameterListName, idString, ParameterType.kNumeric);
            var reader = ManikinCapabilitiesModel.get();

            // Min and Max come from the manikin capability range for the Windows PC platform, so
            // Value and NewValue below are clamped into it.
            ResponseRange range = reader.GetRange(id, PlatformNameEnum.MANI_PC_WINDOWS, manikinType, null);

            Id = idString;
            Min = range.Min;
            Max = range.Max;
            // Min and Max must be set before Value and NewValue, because those setters clamp
            // against the current bounds. With both bounds still 0, any value would become 0.
            Value = _doc.paramValue;
            // NewValue starts equal to Value, so ApplyCmd stays disabled until the user changes
            // it.
            NewValue = Value;
            Step = 1;

            // Each entry pairs a display name with the transition code sent to the server. The
            // list order is display order, not code order.
            Transitions.Add(new KeyValuePair<string, int>("LINEAR", 0));
            Transitions.Add(new KeyValuePair<string, int>("EXPONENTIAL", 2));
            Transitions.Add(new KeyValuePair<string, int>("INVERSE_EXPONENTIAL", 3));
            Transitions.Add(new KeyValuePair<string, int>("SINUS", 1));

            // Each entry pairs an m:ss label with its length in seconds, so "2:00" is 120.
            TransitionTimes.Add(new KeyValuePair<string, int>("0:10", 10));
            TransitionTimes.Add(new KeyValuePair<string, int>("0:20", 20));
            TransitionTimes.Add(new KeyValuePair<string, int>("0:40", 40));
            TransitionTimes.Add(new KeyValuePair<string, int>("1:00", 60));
            TransitionTimes.Add(new KeyValuePair<string, int>("2:00", 120));
            TransitionTimes.Add(new KeyValuePair<string, int>("3:00", 180));
            TransitionTimes.Add(new KeyValuePair<string, int>("4:00", 240));
            TransitionTimes.Add(new KeyValuePair<string, int>("5:00", 300));
            TransitionTimes.Add(new KeyValuePair<string, int>("10:00", 600));

            // The first entries, 0:10 and LINEAR, become the defaults.
            SelectedTime = TransitionTimes[0];
            SelectedTransition = Transitions[0];
        }

        public InstantTrend_VM(String id, double value, double min, double max)
        {
            Id = id;
            Min = min;
            Max = max;
            Value = value;
            // Step scales with the range: 0 to 1 gives 0.01, 0 to 20 gives 0.1, and 0 to 200 gives
            // 1.
            double range = max - min;
            if (range <= 1)
            {
                Step = .01;
            }
            else if (range <= 20)
            {
                Step = .1;
            }
            else
            {
                Step = 1;
            }
        }
        public InstantTrend_VM(String id, double value, double min, double max, double step)
        {
            Id = id;
            Min = min;
            Max = max;
            Value = value;
            Step = step;
        }

        /// <summary>
        /// Title mirrors Id, which is why the Id setter raises change notifications for both.
        /// </summary>
        public string Title
        {
            get
            {
                return Id;
            }
        }
        public String Id
        {
            get { return _id; }
            set
            {
                _id = value;
                this.NotifyPropertyChanged(() => Id);
                this.NotifyPropertyChanged(() => Title);
            }
        }

        public Double Value
        {
            get { return _value; }
            set
            {
                // The equality check runs on the unclamped input, so it only skips re-setting the
                // exact same number. An out-of-range value is then clamped: 250 with Max 210
                // stores 210.
                if (_value == value) return;
                _value = value;
                if (_value > Max)
                {
                    _value = Max;
                }
                else if (_value < Min)
                {
                    _value = Min;
                }
                this.NotifyPropertyChanged(() => Value);
            }
        }

        public Double NewValue
        {
            get { return _newValue; }
            set
            {
                if (_newValue == value) return;
                _newValue = value;
                if (_newValue > Max)
                {
                    _newValue = Max;
                }
                else if (_newValue < Min)
                {
                    _newValue = Min;
                }
                // Raising CanExecuteChanged here lets the Apply button follow every edit, since
                // its enabled state depends on NewValue.
                if(_applyCmd != null) _applyCmd.RaiseCanExecuteChanged();
                this.NotifyPropertyChanged(() => NewValue);
            }
        }

        public Double Min
        {
            get { return _min; }
            set
            {
                if (_min == value) return;
                _min = value;
                this.NotifyPropertyChanged(() => Min);
            }
        }

        public Double Max
        {
            get { return _max; }
            set
            {
                if (_max == value) return;
                _max = value;
                this.NotifyPropertyChanged("Max");
            }
        }

        public Double Step
        {
            get { return _step; }
            set
            {
                if (_step == value) return;
                _step = value;
                this.NotifyPropertyChanged("Step");
            }
        }

        public Boolean Visible
        {
            get { return _visible; }
            set
            {
                if (_visible == value) return;
                _visible = value;
                this.NotifyPropertyChanged(() => Visible);
            }
        }

        public ObservableCollection<KeyValuePair<String, Int32>> TransitionTimes
        {
            get { return _times; }
        }

        /// <summary>
        /// Selections are not checked against the lists, so any pair can be assigned.
        /// </summary>
        public KeyValuePair<String, Int32> SelectedTime
        {
            get { return _selectedTime; }
            set {
                _selectedTime = value;
                this.NotifyPropertyChanged(() => SelectedTime);
            }
        }

        public ObservableCollection<KeyValuePair<String, Int32>> Transitions
        {
            get { return _transitions; }
        }

        public KeyValuePair<String, Int32> SelectedTransition
        {
            get { return _selectedTransition; }
            set
            {
                _selectedTransition = value;
                this.NotifyPropertyChanged(() => SelectedTransition);
                this.NotifyPropertyChanged(() => UseTransition);
            }
        }

        /// <summary>
        /// A transition code of -1 would mean setting the value directly. None of the four listed
        /// transitions carries -1, and the default pair left by the other constructors has code 0.
        /// </summary>
        public Boolean UseTransition
        {
            get { return SelectedTransition.Value != -1; }
        }

        private void CancelExecute()
        {
            Visible = false;
            NotifyRequestClose();
        }

        public ICommand CancelCmd
        {
            get
            {
                if (_cancelCmd == null)
                {
                    _cancelCmd = new RelayCommand(o =>
                    {
                        CancelExecute();
                    });
                }
                return _cancelCmd;
            }
        }

        private Boolean CanApplyTransition()
        {
            return (NewValue != Value);
        }

        /// <summary>
        /// This relies on _doc and _responseId, which only the first constructor sets.
        /// </summary>
        private void ApplyTransitionExecute()
        {
            if (UseTransition)
            {
                // The server receives the change as an integer-truncated delta: Value 120 and
                // NewValue 140.5 send 20. The chosen duration in seconds and the transition code
                // go with it, and the parameter number is the response id offset by 100.
                NetClientManager.sGet().setNumericParameter(100 + (Int32)_responseId, (int)(NewValue - Value), 0, 0, SelectedTime.Value, SelectedTransition.Value);
            }
            else
            {
                // Without a transition, the mirrored parameter is written directly with NewValue
                // truncated to an integer.
                _doc.paramValue = (Int32)NewValue;
            }
            Visible = false;
            NotifyRequestClose();
        }

        public ICommand ApplyCmd
        {
            get
            {
                if (_applyCmd == null)
                {
                    _applyCmd = new RelayCommand(o =>
                    {
                        ApplyTransitionExecute();
                    }, o =>
                    {
                        return CanApplyTransition();
                    });
                }
                return _applyCmd;
            }
        }

        /// <summary>
        /// Raised with no arguments after Apply or Cancel has hidden the dialog.
        /// </summary>
        public event Action RequestClose;
        private void NotifyRequestClose()
        {
            if (RequestClose != null)
                RequestClose();
        }

        private ParameterDocValue<Int32> _doc;

        #region Private members

        private AllResponsesEnum _responseId;

        private String _id = "";

        private Double _value;

        private Double _newValue;

        private Double _min;

        private Double _max;

        private Double _step;

        private Boolean _visible = true;

        private KeyValuePair<String, Int32> _selectedTime;

        private KeyValuePair<String, Int32> _selectedTransition;

        ObservableCollection<KeyValuePair<String, Int32>> _times = new ObservableCollection<KeyValuePair<String, Int32>>();

        ObservableCollection<KeyValuePair<String, Int32>> _transitions = new ObservableCollection<KeyValuePair<String, Int32>>();

        private RelayCommand _cancelCmd = null;

        private RelayCommand _applyCmd = null;

        /// <summary>
        /// Resolved once for the type, when the class is first used.
        /// </summary>
        static private string ParameterListName = Common.Get().GetApplicationParameterListName("CL");
        #endregion
    }
}
