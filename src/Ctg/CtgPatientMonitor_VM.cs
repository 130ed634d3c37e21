/*
 * Drives a fetal monitor view. A stream receiver fills the graph's buffers, a heartbeat player
 * sounds the rate, and string-keyed unified ids let outside code read and set the monitor's state.
 * When the receiver reports new buffers, the graph is pointed at them and a history generator is
 * created once, on the application dispatcher. Tick advances the graph at most once per 1000
 * timestamp units and the sound on every call, both only while the probe is connected. Sound
 * playback is recomputed from mute, probe state and volume whenever one of them changes.
 * PrepareToClose disposes the receiver and clears the field, so it comes last.
 */
using System;


namespace CtgGUI.Ctg

{

    public class CtgPatientMonitor_VM : Lleap.Ui.Base.Bases.PropertyChangedBase

    {

        /// <summary>
        /// Receiver of the streamed trace; also used as the lock object when its buffers are handed
        /// to the graph.
        /// </summary>
        private CtgStreaming.CtgReceiver data;

        private CtgHeartBeatPlayer monitorSound;

        private CtgHistoryGenerator historyGen;

        /// <summary>
        /// Set once the receiver has delivered data; ApplyCtgHistory waits for it before building
        /// the history generator.
        /// </summary>
        private bool buffersUpdated = false;

        private NetParamLibCS.ParameterDocValue<string> mActiveProfileDoc;



        private bool _probeConnected = false;

        private bool _showVolume = false;

        private bool _mute = false;

        private bool _paused = false;

        private bool _debrief = false;

        /// <summary>
        /// Kept in 0..9 by the Volume setter; 0 stops playback.
        /// </summary>
        private int _volume = 5;

        private int _fhr;



        /// <summary>
        /// Timestamp of the last graph tick, used by Tick to throttle redraws; Reset puts it back
        /// to 0.
        /// </summary>
        private int lastTimeStamp = 0;



        private CtgGraph_VM _ctgDisplay = new CtgGraph_VM(false);



        private bool _showFhrNumeric = true;





        public CtgPatientMonitor_VM()

        {

            // The receiver connects to the address the network client manager reports at
            // construction time.
            data = new CtgStreaming.CtgReceiver(NetClientLib.NetClientManager.sGet().getServerAddress());



            data.BuffersUpdated += OnBuffersUpdated; 



            monitorSound = new CtgHeartBeatPlayer();

            // Starting rate for the sound until a Rate id arrives through SetUnified.
            monitorSound.HeartRate = 140;



            NetClientLib.ParameterMaker pm = NetClientLib.ParameterMaker.sGet();



            // Mirrors the server's active profile id so alarm levels can follow profile changes.
            mActiveProfileDoc = pm.createServerMirrorParameter(Common.Get().GetApplicationParameterListName("CL"), "SAPS_activeProfileId", NetParamLibCS.ParameterType.PT_STRING) as NetParamLibCS.ParameterDocValue<string>;



            if (mActiveProfileDoc != null)

            {

                mActiveProfileDoc.AddValueListener(new System.ComponentModel.PropertyChangedEventHandler(OnProfileChanged));

                // Called once directly with nulls so the current profile's levels apply before any
                // change event fires.
                OnProfileChanged(null, null);

            }

            // Usually does nothing yet, because no buffers have arrived at construction.
            ApplyCtgHistory();

        }



        private void OnBuffersUpdated()

        {

            // Handing the buffers to the graph and setting the flag happen under the receiver's
            // lock, so they change together.
            lock (data)

            {

                CtgDisplay.CtgData = data;

                buffersUpdated = true;

            }

            // The history generator is created through the WPF dispatcher, so it is built on the
            // UI thread and not inside this handler.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() => ApplyCtgHistory()));

        }



        private void ApplyCtgHistory()

        {

            // Creates the generator once only, and only after data exists; later calls do nothing.
            if (historyGen == null && buffersUpdated)

                historyGen = new CtgHistoryGenerator(_ctgDisplay);

        }



        public void PrepareToClose()

        {

            monitorSound.Dispose();

            // Unsubscribed before Dispose so no buffer event can reach this object while the
            // receiver shuts down.
            data.BuffersUpdated -=  OnBuffersUpdated;

            data.Dispose();

            data = null;

        }



        public event Action<string> UnifiedChanged;

        private void NotifyUnifiedChanged(string unifiedId)

        {

            if (UnifiedChanged != null) UnifiedChanged(unifiedId);

        }



        /// <summary>
        /// Clears the throttle timestamp, receiver and graph together so the next Tick redraws at
        /// once; the history is refreshed if a generator exists.
        /// </summary>
        public void Reset()

        {

            lastTimeStamp = 0;

            data.Reset();

            _ctgDisplay.Reset(0);

            historyGen?.UpdateHistory();

        }



        public bool ProbeConnected

        {

            get { return _probeConnected; }

            set

            {

                // Playback is set before the equality check, so assigning the same value still
                // brings sound in line with mute and volume.
                monitorSound.Play = !_mute && value && _volume > 0;



                if (_probeConnected == value) return;



                _probeConnected = value;



                if (value)

                {

                    // A newly connected probe starts from empty receiver buffers and a refreshed
                    // history.
                    data.Reset();

                    historyGen?.UpdateHistory();

                }



                NotifyPropertyChanged("ProbeConnected");

            }

        }

        public bool ShowVolume

        {

            get { return _showVolume; }

            set

            {

                if (_showVolume == value) return;



                _showVolume = value;

                NotifyPropertyChanged("ShowVolume");

            }

        }

        public bool Mute

        {

            get { return _mute; }

            set

            {

                // Mute raises no property change; it only switches playback, and unmuting restores
                // it only if the probe is connected and volume is above 0.
                _mute = value;



                if (_mute)

                    monitorSound.Play = false;

                else

                    monitorSound.Play = ProbeConnected && _volume > 0;

            }

        }

        public bool Paused

        {

            get { return _paused; }

            set

            {

                if (_paused == value) return;



                _paused = value;

                NotifyPropertyChanged("Paused");

            }

        }

        public bool Debrief

        {

            get { return _debrief; }

            set

            {

                if (_debrief == value) return;



                _debrief = value;

                NotifyPropertyChanged("Debrief");

            }

        }

        public int Volume

        {

            get { return _volume; }

            set

            {

                if (_volume == value) return;

                // Values outside 0..9 are dropped without notice; the commands below keep it
                // within 1..9.
                if (value > 9 || value < 0) return;



                _volume = value;

                // Volume 0 stops playback while leaving the probe connected.
                monitorSound.Play = ProbeConnected && _volume > 0;

                monitorSound.Volume = _volume;

                NotifyPropertyChanged("Volume");

            }

        }

        public CtgGraph_VM CtgDisplay { get { return _ctgDisplay; } }

        public string MulticastIP { set { data.MulticastIP = value; } }

        public int MulticastPort { set { data.MulticastPort = value; } }

        public CtgDisplayRegion DisplayRegion
        {

            get { return _ctgDisplay.DisplayRegion; }

            set

            {

                if (_ctgDisplay.DisplayRegion == value) return;



                _ctgDisplay.DisplayRegion = value;



                // Also notifies RegionText, a property bound to the region that is not declared in
                // this class.
                NotifyPropertyChanged("RegionText");

                NotifyPropertyChanged("DisplayRegion");

            }

        }

        public void ToggleRegion()

        {

            _ctgDisplay.ToggleRegion();

        }

        protected void OnProfileChanged(object sender, System.EventArgs args)

        {

            // A non-empty profile id loads all four alarm levels from the server; an empty one
            // resets only UpperRedLevel to 180 and leaves the other three levels as they were.
            if (mActiveProfileDoc.paramValue.Length > 0)

            {

                Grid_VM.UpperRedLevel = NetClientLib.NetClientManager.sGet().easyGetInt("fetalMonitorUpperRedLevel", "");

                Grid_VM.UpperYellowLevel = NetClientLib.NetClientManager.sGet().easyGetInt("fetalMonitorUpperYellowLevel", "");

                Grid_VM.LowerYellowLevel = NetClientLib.NetClientManager.sGet().easyGetInt("fetalMonitorLowerYellowLevel", "");

                Grid_VM.LowerRedLevel = NetClientLib.NetClientManager.sGet().easyGetInt("fetalMonitorLowerRedLevel", "");

            }

            else

            {

                Grid_VM.UpperRedLevel = 180;

            }

        }



        public bool ShowFhrNumeric { get { return _showFhrNumeric; } set { _showFhrNumeric = value; NotifyPropertyChanged(() => ShowFhrNumeric); } }



        public int CurrentFHR { get { return _fhr; } set { _fhr = value; NotifyPropertyChanged(() => CurrentFHR); } }



        /// <summary>
        /// Answers only the ProbeConnected and Volume ids, as bool or int text such as "True" or
        /// "5"; DrawDelay and unknown ids give "".
        /// </summary>
        public string GetUnified(string unifiedId)

        {

            string result = "";



            switch (unifiedId)

            {

                case "Zalrevel.Control.CTG.ProbeConnected":

                    result = ProbeConnected.ToString();

                    break;



                case "Zalrevel.Control.CTG.Monitor.Volume":

                    result = Volume.ToString();

                    break;



                case "Zalrevel.Control.CTG.DrawDelay":

                    break;

            }



            return result;

        }



        /// <summary>
        /// Applies one unified id and then raises UnifiedChanged, including for ids not handled
        /// here. Numeric and bool values go through int.Parse and bool.Parse, which throw on
        /// malformed text.
        /// </summary>
        public void SetUnified(string unifiedId, string value)

        {

            switch (unifiedId)

            {

                case "Zalrevel.Control.CTG.FHR.Baseline":

                    monitorSound.TargetHeartRate = int.Parse(value);

                    break;

                case "Zalrevel.Control.CTG.FHR.Rate":

                    // A Rate value sets the sound's rate and the displayed numeric FHR.
                    monitorSound.HeartRate = int.Parse(value);

                    CurrentFHR = int.Parse(value);

                    break;

                case "Zalrevel.Control.CTG.StreamIP":

                    MulticastIP = value;

                    break;

                case "Zalrevel.Control.CTG.StreamPort":

                    MulticastPort = int.Parse(value);

                    break;

                case "Zalrevel.Control.CTG.ProbeConnected":

                    bool probeConnected = bool.Parse(value);

                    // An unchanged probe state returns before UnifiedChanged, so listeners are not
                    // told about a change that did not happen.
                    if (probeConnected == ProbeConnected) return;

                    ProbeConnected = probeConnected;

                    break;

                case "Zalrevel.Control.CTG.Monitor.Volume":

                    Volume = int.Parse(value);

                    break;

                case "Zalrevel.Control.CTG.Region":

                    // Any text other than "NonUS" or "CH" selects the US region.
                    if (value == "NonUS")

                        DisplayRegion = CtgDisplayRegion.NonUS;

                    else if (value == "CH")

                        DisplayRegion = CtgDisplayRegion.CH;

                    else

                        DisplayRegion = CtgDisplayRegion.US;

                    break;

            }



            NotifyUnifiedChanged(unifiedId);

        }



        public void Tick(int timestamp)

        {

            if (ProbeConnected)

            {

                // Redraws once more than 1000 units have passed, or when the timestamp went
                // backwards. Example: last 5000, then 5800 is skipped, 6001 redraws and stores
                // 6001, and a later 200 redraws because the difference is negative.
                if (timestamp - lastTimeStamp > 1000 || timestamp - lastTimeStamp < 0)

                {

                    _ctgDisplay.Tick(timestamp);

                    lastTimeStamp = timestamp;

                }



                // The heartbeat sound is ticked on every call, unthrottled.
                monitorSound.Tick(timestamp);

            }

        }

        /// <summary>
        /// The first click connects the probe and announces it; later clicks only toggle the volume
        /// panel. Exceptions go to the client warning manager.
        /// </summary>
        private void ClickExecute()

        {

            try

            {

                if (_probeConnected)

                {

                    ShowVolume = !ShowVolume;

                }

                else

                {

                    ProbeConnected = true;

                    NotifyUnifiedChanged("Zalrevel.Control.CTG.ProbeConnected");

                }

            }

            catch (Exception ex) { NetDataLib.ClientWarningManager.get().reportException(ex); }

        }

        /// <summary>
        /// A new command object is built on each read.
        /// </summary>
        public System.Windows.Input.ICommand ClickCommand

        {

            get

            {

                return new Lleap.Ui.Base.Tools.RelayCommand(

                    o => ClickExecute());

            }

        }

        /// <summary>
        /// Upper bound matches the Volume setter's limit of 9.
        /// </summary>
        private bool CanIncreaseVolume()

        {

            return Volume < 9;

        }

        private void IncreaseVolumeExecute()

        {

            // Announced through the unified id so outside listeners learn of a change made from
            // the view.
            Volume++;

            NotifyUnifiedChanged("Zalrevel.Control.CTG.Monitor.Volume");

        }

        public System.Windows.Input.ICommand IncreaseVolumeCommand

        {

            get

            {

                return new Lleap.Ui.Base.Tools.RelayCommand(

                    o => IncreaseVolumeExecute(),

                    o => CanIncreaseVolume());

            }

        }

        private bool CanDecreaseVolume()

        {

            // Stops at 1, so these commands never reach the silent volume of 0.
            return Volume > 1;

        }

        private void DecreaseVolumeExecute()

        {

            Volume--;

            NotifyUnifiedChanged("Zalrevel.Control.CTG.Monitor.Volume");

        }

        public System.Windows.Input.ICommand DecreaseVolumeCommand

        {

            get

            {

                return new Lleap.Ui.Base.Tools.RelayCommand(

                    o => DecreaseVolumeExecute(),

                    o => CanDecreaseVolume());

            }

        }

    }

}
