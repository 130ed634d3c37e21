/*
 * Exposes three entries of the library's UaParams list, at indexes 1 to 3, as typed interval,
 * duration and intensity parameters, plus minute and second views of the interval. SetupParameters
 * prepares the library and, on its first pass that completes, subscribes to those entries'
 * PropertyChanged so that a change to their Value is raised again as change notifications of this
 * view model's own properties. The finalizer removes those subscriptions. The class also keeps the
 * synch-sound selection and on/off state, forwards their changes through two events, and provides
 * commands to toggle that state and open the EFM editor.
 */
using CtgGUI.Ctg;
using Lleap.Ui.Base.Bases;
using NetDataLib;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lleap.Ui.Base.Tools;
using CtgStreaming;
using System.ComponentModel;
using Zalrevel.ManikinCapabilitiesLib;
using System.Linq;

namespace CtgGUI
{
    public class CtgOptions_VM : PropertyChangedBase
    {
        /// <summary>
        /// Positions in Library.UaParams; the typed properties and subscriptions expect CtgInt_VM,
        /// CtgInt_VM and CtgDouble_VM at these indexes, in that order.
        /// </summary>
        public const int INTERVAL_INDEX = 1;
        public const int DURATION_INDEX = 2;
        public const int INTENSITY_INDEX = 3;

        public CtgOptions_VM(CtgLibraryViewModel ctgLibrary)
        {
            _library = ctgLibrary;
        }

        ~CtgOptions_VM()
        {
            // Checks that the list has more than INTENSITY_INDEX entries, and checks each entry's
            // type, before unsubscribing, so a short list or entries of other types are skipped
            // instead of throwing.
            if (_library?.UaParams.Count > INTENSITY_INDEX)
            {
                if (_library.UaParams[INTERVAL_INDEX] is CtgInt_VM)
                    (_library.UaParams[INTERVAL_INDEX] as CtgInt_VM).PropertyChanged -= _library_IntervalPropertyChanged;

                if (_library.UaParams[DURATION_INDEX] is CtgInt_VM)
                    (_library.UaParams[DURATION_INDEX] as CtgInt_VM).PropertyChanged -= _library_DurationPropertyChanged;

                if (_library.UaParams[INTENSITY_INDEX] is CtgDouble_VM)
                    (_library.UaParams[INTENSITY_INDEX] as CtgDouble_VM).PropertyChanged -= _library_IntensityPropertyChanged;
            }
        }

        /// <summary>
        /// An interval change affects the raw parameter and both derived minute and second
        /// properties, so all three are announced again.
        /// </summary>
        private void _library_IntervalPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
            {
                NotifyPropertyChanged("IntervalMinutes");
                NotifyPropertyChanged("IntervalSeconds");
                NotifyPropertyChanged("IntervalParameter");
            }
        }

        private void _library_DurationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
                NotifyPropertyChanged("DurationParameter");
        }

        private void _library_IntensityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Value")
                NotifyPropertyChanged("IntensityParameter");
        }

        bool initialized;

        public virtual void SetupParameters()
        {
            try
            {
                _library.SetupParameters();

                // The library is set up on every call, but handlers are attached only once;
                // initialized is set last, so when a cast or subscription throws, the exception
                // goes to ClientWarningManager and the flag stays false.
                if (!initialized)
                {
                    (_library.UaParams[INTERVAL_INDEX] as CtgInt_VM).PropertyChanged += _library_IntervalPropertyChanged;

                    (_library.UaParams[DURATION_INDEX] as CtgInt_VM).PropertyChanged += _library_DurationPropertyChanged;

                    (_library.UaParams[INTENSITY_INDEX] as CtgDouble_VM).PropertyChanged += _library_IntensityPropertyChanged;

                    // Announces every exposed parameter property once, so bindings that read them
                    // before setup refresh against the prepared entries.
                    NotifyPropertyChanged("IntervalMinutes");
                    NotifyPropertyChanged("IntervalSeconds");
                    NotifyPropertyChanged("IntervalParameter");
                    NotifyPropertyChanged("DurationParameter");
                    NotifyPropertyChanged("IntensityParameter");

                    initialized = true;
                }
            }
            catch (Exception ex)
            {
                ClientWarningManager.get().reportException(ex);
            }
        }

        /// <summary>
        /// Starts as true; the setter notifies even when the value does not change.
        /// </summary>
        bool compressedView = true;
        public bool CompressedView
        {
            get { return compressedView; }
            set
            {
                compressedView = value;
                NotifyPropertyChanged("CompressedView");
            }
        }

        private string soundClarification;
        public string SoundClarification
        {
            get { return soundClarification; }
            set 
            {
                soundClarification = value;
                NotifyPropertyChanged("SoundClarification");
            }
        }

        public CtgDouble_VM IntensityParameter
        {
            get
            {
                if (Library.UaParams[INTENSITY_INDEX] is CtgDouble_VM)
                    return Library.UaParams[INTENSITY_INDEX] as CtgDouble_VM;
                return null;
            }
        }

        public CtgInt_VM IntervalParameter
        {
            get
            {
                if(Library.UaParams[INTERVAL_INDEX] is CtgInt_VM)
                    return Library.UaParams[INTERVAL_INDEX] as CtgInt_VM;
                return null;
            }
        }

        public int IntervalSeconds
        {
            // Value holds a total in seconds: for 125 the minutes are 2 and the seconds 5. Setting
            // seconds caps them at 59 and keeps the minutes, so writing 70 gives 2*60+59 = 179.
            get { return IntervalParameter.Value % 60; }
            set { IntervalParameter.Value = Math.Min(value, 59) + (IntervalMinutes * 60); }
        }

        public int IntervalMinutes
        {
            get { return IntervalParameter.Value / 60; }
            // Keeps the current seconds: with Value at 125, setting the minutes to 3 gives 185.
            set { IntervalParameter.Value = (value * 60) + IntervalSeconds; }
        }

        public CtgInt_VM DurationParameter
        {
            get
            {
                if (Library.UaParams[DURATION_INDEX] is CtgInt_VM)
                    return Library.UaParams[DURATION_INDEX] as CtgInt_VM;
                return null;
            }
        }

        public ObservableCollection<string> SynchSounds
        {
            get { return synchSounds; }
        }
        /// <summary>
        /// The property has no setter, so this one collection is changed in place and bindings
        /// follow it through ObservableCollection notifications.
        /// </summary>
        ObservableCollection<string> synchSounds = new ObservableCollection<string>();

        public event Action<string> SynchSoundEnabledChangedEvent;

        public event Action<string> SynchSoundSelectionChangedEvent;

        private string selectedSyncSound;
        public string SelectedSynchSound
        {
            get { return selectedSyncSound; }
            set
            {
                selectedSyncSound = value;
                NotifyPropertyChanged("SelectedSynchSound");

                // Raised after the notification with the new selection on every set, including
                // when the value does not change.
                if (SynchSoundSelectionChangedEvent != null)
                {
                    SynchSoundSelectionChangedEvent(value);
                }
            }
        }

        private bool isSynchSoundEnabled;
        public bool IsSynchSoundEnabled
        {
            get { return isSynchSoundEnabled; }
            set
            {
                isSynchSoundEnabled = value;
                NotifyPropertyChanged("IsSynchSoundEnabled");

                // The enabled event carries the selected sound name, not the new flag; a handler
                // that needs the flag must read IsSynchSoundEnabled.
                if (SynchSoundEnabledChangedEvent != null)
                {
                    SynchSoundEnabledChangedEvent(SelectedSynchSound);
                }
            }
        }

        public ICommand ToggleSynchSoundCommand
        {
            get
            {
                // Each read of the property builds a new RelayCommand; it flips
                // IsSynchSoundEnabled, which then raises SynchSoundEnabledChangedEvent.
                return new RelayCommand(o =>
                {
                    IsSynchSoundEnabled = !IsSynchSoundEnabled;
                });
            }
        }

        public CtgLibraryViewModel Library
        {
            get { return _library; }
        }
        private CtgLibraryViewModel _library;

        public ICommand ShowEFMEditorCommand
        {
            get { return new RelayCommand(OnShowEFMEditor);}
        }

        protected void OnShowEFMEditor(object o)
        {
            // Delegates to the static ShowEFMEditor on CtgInstructorMonitor_VM; the command
            // parameter is ignored.
            CtgInstructorMonitor_VM.ShowEFMEditor();
        }
    }
}
