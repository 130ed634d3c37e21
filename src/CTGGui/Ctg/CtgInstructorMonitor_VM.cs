/*
 * Instructor-side monitor that receives the CTG stream through a CtgReceiver and shows it in a
 * compressed CtgGraph_VM. SetupParameters binds it to server-mirrored parameters: stream address,
 * display region, profile alarm levels, draw delay, the session clock in centiseconds, a
 * new-session event, preset strings and the current FHR. Clock changes drive the display's Tick
 * once per whole second, and the new-session event resets both display and receiver. Buffer
 * updates bind the receiver to the display and, on the UI dispatcher, create a history generator
 * once both data and clock exist. The preset editor is opened from here, and static fields keep
 * only one editor open across all instances.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Input;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;
using NetClientLib;
using NetDataLib;
using NetParamLibCS;
using CtgStreaming;
using System.ComponentModel;
using SapsCommonResources;
using System.Windows.Threading;

namespace CtgGUI.Ctg
{
    public class CtgInstructorMonitor_VM : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Parameter list name resolved once for the type and used for every parameter created
        /// here.
        /// </summary>
        private static string ParameterListName = Common.Get().GetApplicationParameterListName("CL");

        /// <summary>
        /// Set by SetupShowEFMEditor to the latest instance's SetupExecute, so the static
        /// ShowEFMEditor opens the editor for that instance.
        /// </summary>
        protected static Action showEFMEditorAction = null;

        private CtgGraph_VM _ctgDisplay = new CtgGraph_VM(true);

        private CtgStreaming.CtgReceiver data;
        private CtgHistoryGenerator historyGen;

        /// <summary>
        /// Set once the receiver has reported data; ApplyCtgHistory waits for it.
        /// </summary>
        private bool buffersUpdated;

        private ParameterDocValue<string> ipDoc;
        private ParameterDocValue<int> portDoc;
        private ParameterDocValue<string> regionDoc;
        private ParameterDocValue<string> mActiveProfileDoc;
        private ParameterDocValue<int> drawtimeDoc;
        private ParameterDocEvent prepareForNewSession;
        private ParameterVariableInteger centiSeconds;
        private ParameterDocValue<string> serverPresetsDoc;
        private ParameterDocValue<string> simulationPresetsDoc;
        private ParameterDocValue<int> _currentFHR;
        private ParameterDocValue<bool> _isSimStoreScenario;
        private bool _hasLicense = true;

        public CtgInstructorMonitor_VM()
        {
           
            // The BuffersUpdated handler is attached at construction, so data can be bound to the
            // display before SetupParameters runs.
            data = new CtgStreaming.CtgReceiver(null);
            data.BuffersUpdated += new Action(OnBuffersUpdated);
        }

        private void OnBuffersUpdated()
        {
            // Locks on the receiver, as PrepareForNewScenario does, so binding the data and
            // resetting it cannot overlap.
            lock (data)
            {
                CtgDisplay.CtgData = data;
                buffersUpdated = true;
            }
            // ApplyCtgHistory is queued on the application dispatcher so the history generator is
            // created on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyCtgHistory(); }), DispatcherPriority.Normal, null);
        }

        /// <summary>
        /// Detaches the handler; a new delegate to the same method on this instance matches the one
        /// added. It then disposes the receiver and nulls it, so the IP, port and new-session
        /// handlers return early afterwards.
        /// </summary>
        public void Dispose()
        {
            if (data != null)
            {
                data.BuffersUpdated -= new Action(OnBuffersUpdated);
                data.Dispose();
                data = null;
            }
        }

        /// <summary>
        /// Setup access to NetLib parameters and downloads.
        /// </summary>
        public void SetupParameters()
        {
            // Order matters. CentiSecondsChanged reads the draw delay as soon as it is attached,
            // and PrepareForNewScenario reads the centisecond clock, so both parameters are
            // created before their users. An exception skips all later steps and is reported.
            try
            {
                SetupIsSimStoreDoc();
                SetupRegion();
                SetupDrawTime();
                SetupPort();
                SetupIP();
                SetupCentiSeconds();
                SetupPrepareForNewSession();
                SetupServerPresets();
                SetupSimulationPresets();
                SetupCurrentFHR();
                SetupShowEFMEditor();
			}
			catch (Exception ex)
			{
				ClientWarningManager.get().reportException(ex);
			}
		}

        /// <summary>
        /// Each setup method follows one pattern: create the mirrored parameter, attach a listener,
        /// then call the listener once to apply the value already present.
        /// </summary>
        protected void SetupIP()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            ipDoc = (ParameterDocValue<string>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.StreamIP", ParameterType.String);
            if (ipDoc != null)
            {
                ipDoc.AddValueListener(IPChanged);
                IPChanged(null, null);
            }
        }

        protected void IPChanged(object sender, EventArgs args)
        {
            if (data == null) return;
            // Pushes the current stream address to the receiver.
            data.MulticastIP = ipDoc.paramValue;
        }

        protected void SetupPort()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            portDoc = (ParameterDocValue<int>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.StreamPort", ParameterType.String);
            if (portDoc != null)
            {
                portDoc.AddValueListener(PortChanged);
                PortChanged(null, null);
            }
        }

        protected void PortChanged(object sender, EventArgs args)
        {
            if (data == null) return;
            // Pushes the current stream port to the receiver.
            data.MulticastPort = portDoc.paramValue;
        }

        #region SetupRegion

        protected void SetupRegion()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            regionDoc = (ParameterDocValue<string>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.Region", ParameterType.String);
            if (regionDoc != null)
            {
                regionDoc.AddValueListener(RegionChanged);
                RegionChanged(null, null);
            }

            // The active profile parameter is bound here as well, so the alarm levels refresh
            // whenever the profile changes.
            mActiveProfileDoc = (ParameterDocValue<string>)netMake.createServerMirrorParameter(ParameterListName, "SAPS_activeProfileId", ParameterType.String);
            if (mActiveProfileDoc != null)
            {
                mActiveProfileDoc.AddValueListener(OnProfileChanged);
                OnProfileChanged(null, null);
            }
        }

        protected void RegionChanged(object sender, EventArgs args)
        {
            // Maps the region string to the display region. DisplayRegion ignores an unchanged
            // value, so repeated notifications do not rebuild the graph setups.
            switch (regionDoc.paramValue)
            {
                case "US":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.US;
                    break;
                case "NonUS":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.NonUS;
                    break;
                case "CH":
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.CH;
                    break;
                default:
                    //Fall-back "safety net", if the region parameter is somehow corrupted.
                    _ctgDisplay.DisplayRegion = CtgDisplayRegion.NonUS;
                    break;
            }
        }

        protected void OnProfileChanged(object sender, EventArgs args)
        {
            // An empty profile id leaves the current levels untouched.
            if (mActiveProfileDoc.paramValue.Length > 0)
            {
                //Read changed values from saps parameter list
                Grid_VM.UpperRedLevel = NetClientManager.sGet().easyGetInt("fetalMonitorUpperRedLevel", "");
                Grid_VM.UpperYellowLevel = NetClientManager.sGet().easyGetInt("fetalMonitorUpperYellowLevel", "");
                Grid_VM.LowerYellowLevel = NetClientManager.sGet().easyGetInt("fetalMonitorLowerYellowLevel", "");
                Grid_VM.LowerRedLevel = NetClientManager.sGet().easyGetInt("fetalMonitorLowerRedLevel", "");
            }
        }
        /// <summary>
        /// Does nothing until some instance has run SetupParameters.
        /// </summary>
        public static void ShowEFMEditor()
        {
            if (showEFMEditorAction != null)
            {
                showEFMEditorAction();
            }
        }

        protected void SetupShowEFMEditor()
        {
            showEFMEditorAction = () => SetupExecute();
        }
        #endregion

        protected void SetupDrawTime()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            // No listener is attached; the draw delay is read fresh each time the clock changes or
            // a session is prepared.
            drawtimeDoc = (ParameterDocValue<int>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.DrawDelay", ParameterType.String);
        }

        #region Reset Data when entering setup screen (Up/Down key)
        protected void SetupPrepareForNewSession()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            prepareForNewSession = netMake.createServerMirrorParameter(ParameterListName, "Session Ready For Start", ParameterType.String) as ParameterDocEvent;
            if (prepareForNewSession != null)
            {
                prepareForNewSession.AddEventListener(PrepareForNewScenario);
                PrepareForNewScenario(null, null);
            }
        }
        /// <summary>
        /// Resets the display at the delayed clock time in ms; for example, centiSeconds 0 with a
        /// 2000 ms delay gives −2000. It then clears the receiver and rebuilds the history if a
        /// generator exists.
        /// </summary>
        private void PrepareForNewScenario(object o, PropertyChangedEventArgs args)
        {
            if (data == null) return;
            //We have to lock the data while reseting it. As setting CTG data to display will not work while cleaning data.
            lock (data)
            {
                _ctgDisplay.Reset(centiSeconds.paramValue * 10 - drawtimeDoc.paramValue);
                data.Reset();
                if (historyGen != null)
                {
                    historyGen.UpdateHistory();
                }
            }
        }
        #endregion

        protected void SetupCentiSeconds()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            centiSeconds = netMake.createServerMirrorParameter(ParameterListName, "centiSeconds", ParameterType.Byte) as ParameterVariableInteger;
            if (centiSeconds != null)
            {
                centiSeconds.AddValueListener(CentiSecondsChanged);
                CentiSecondsChanged(null, null);
            }
        }
        protected void CentiSecondsChanged(object sender, EventArgs args)
        {
            // When the clock is at zero, the history generator is created if it is still missing.
            if (centiSeconds.paramValue == 0)
            {
                ApplyCtgHistory();
            }
            // Clock in ms minus the draw delay; the display ticks only on whole seconds. For
            // example, 12350 cs with a 3500 ms delay gives 120000 and ticks, while 12345 cs gives
            // 119950 and is skipped.
            var ctgMilliSec = centiSeconds.paramValue * 10 - drawtimeDoc.paramValue;
            if ((ctgMilliSec % 1000) == 0)
            {
                _ctgDisplay.Tick(ctgMilliSec);
            }
        }
        /// <summary>
        /// Creates the history generator at most once, only after data has arrived and the clock
        /// parameter exists. It is called from the dispatcher after buffer updates and when the
        /// clock is at zero.
        /// </summary>
        private void ApplyCtgHistory()
        {
            if (historyGen == null)
            {
                if (buffersUpdated && centiSeconds != null)
                {
                    historyGen = new CtgHistoryGenerator(_ctgDisplay);
                }
            }
        }

        /// <summary>
        /// Preset strings are only read when the editor opens; no listener is attached.
        /// </summary>
        protected void SetupServerPresets()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            serverPresetsDoc = (ParameterDocValue<string>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.ServerPresets", ParameterType.String);
        }
        protected void SetupSimulationPresets()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            simulationPresetsDoc = (ParameterDocValue<string>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.SimulationPresets", ParameterType.String);
        }

        protected void SetupCurrentFHR()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            _currentFHR = (ParameterDocValue<int>)netMake.createServerMirrorParameter(ParameterListName, "Zalrevel.Response.CTG.FHR.Rate", ParameterType.String);
            if (_currentFHR != null)
            {
                _currentFHR.AddValueListener(FhrChanged);
                FhrChanged(null, null);
            }
        }
        /// <summary>
        /// Only re-announces CurrentFHR; the getter reads the parameter value.
        /// </summary>
        protected void FhrChanged(object sender, EventArgs args)
        {
            NotifyPropertyChanged(() => CurrentFHR);
        }

        private void SetupIsSimStoreDoc()
        {
            ParameterMaker netMake = ParameterMaker.sGet();
            // Read when the editor opens and passed to the presets view model.
            _isSimStoreScenario = (ParameterDocValue<bool>)netMake.createServerMirrorParameter(ParameterListName, "SimSW_IsSimStoreScenario", ParameterType.String);
        }

        public CtgGraph_VM CtgDisplay
        {
            get
            {
                return _ctgDisplay;
            }
        }

        public bool HasLicense
        {
            get
            {
                return _hasLicense;
            }
            set
            {
                _hasLicense = value;
                NotifyPropertyChanged(() => HasLicense);
            }
        }

        /// <summary>
        /// Returns 0 until SetupCurrentFHR has created the parameter.
        /// </summary>
        public int CurrentFHR
        {
            get
            {
                if (_currentFHR != null)
                {
                    return _currentFHR.paramValue;
                }
                return 0;
            }
        }

        /// <summary>
        /// Static, so one editor window is shared by every instance; the lock serializes opening,
        /// closing and the close callback.
        /// </summary>
        private static object _setupDialogLock = new object();
        private static IDialog _setupDialog = null;

        public void SetupExecute()
        {
            lock (_setupDialogLock)
            {
                try
                {
                    if (_setupDialog != null)
                    {
                        //Setup window is already open. Simply bring it to front.
                        _setupDialog.BringToFront();
                        return;
                    }

                    // Local presets come from CtgPresets.xml in the user CTG directory; a missing
                    // file yields an empty string.
                    var localPatterns = "";
                    var serverPresets = serverPresetsDoc.paramValue;
                    var simulationPresets = simulationPresetsDoc.paramValue;

                    string localPatternPath = Common.Get().GetUserCtgDirectory() + "/CtgPresets.xml";
                    if (System.IO.File.Exists(localPatternPath))
                    {
                        localPatterns = System.IO.File.ReadAllText(localPatternPath);
                    }

                    var vm = new CtgManagePresets_VM(localPatterns, serverPresets, simulationPresets, 500.0, false, _isSimStoreScenario.paramValue);

                    var dlg = WindowManager.CreateOldStyleDialog(vm, false, false, 540, 600, false);
                    vm.DisplayRegion = CtgDisplay.DisplayRegion;
                    // On close, the local presets are written back only if the editor changed
                    // them. The dialog is then closed and the static slot cleared, so the next
                    // request opens a new one.
                    vm.RequestClose += () =>
                    {
                        lock (_setupDialogLock)
                        {
                            if (!vm.LocalPatterns.Equals(localPatterns))
                            {
                                localPatterns = vm.LocalPatterns;
                                System.IO.File.WriteAllText(localPatternPath, localPatterns);
                            }
                            dlg.Close();
                            _setupDialog = null;
                        }
                    };

                    dlg.Show();
                    // Recorded only after Show returns; if anything above throws, the exception is
                    // reported and no dialog is remembered.
                    _setupDialog = dlg;
                }
                catch (Exception ex)
                {
                    ClientWarningManager.get().reportException(ex);
                }
            }
        }

        /// <summary>
        /// Closes the editor from anywhere. Exceptions are swallowed, and the slot is cleared only
        /// if Close returns.
        /// </summary>
        public static void CloseEFMEditor()
        {
            lock (_setupDialogLock)
            {
                try
                {
                    if (_setupDialog != null)
                    {
                        _setupDialog.Close();
                        _setupDialog = null;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a new command on each read; the command opens the editor for this instance.
        /// </summary>
        public ICommand SetupCommand
        {
            get
            {
                return new RelayCommand(
                    (o) =>
                    {
                        SetupExecute();
                    }
                    );
            }

        }
    }
}
