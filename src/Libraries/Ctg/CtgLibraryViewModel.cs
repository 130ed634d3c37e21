/*
 * Keeps a CTG preset library in step with server-mirrored parameter docs. Preset XML from a server
 * doc, a simulation doc and a local CtgPresets.xml file is sorted into combined, FHR, BV and UA
 * lists. The selected preset, its current phase step and the individual parameter values are
 * mirrored both ways between those docs and bindable view-models. SetupParameters must run first:
 * it creates every doc, registers listeners, loads presets and starts a file watcher. With
 * ApplyDirectly true, user changes are written to the docs; otherwise the setters raise
 * SettingsUpdated and ApplySelections pushes the selections later. Shared flags stop the selection
 * setters and pattern handlers from recursing into each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using CtgGUI.Ctg;
using Zalrevel.ScenarioFileLib;
using static Zalrevel.ScenarioFileLib.Enumerations;
using LiquidTechnologies.Runtime;
using NetClientLib;
using NetParamLibCS;

namespace CtgGUI
{
    /// <summary>
    /// Property notifications come from the base class and are raised both with lambdas and with
    /// plain property-name strings.
    /// </summary>
    public class CtgLibraryViewModel : Lleap.Ui.Base.Bases.PropertyChangedBase
    {
        /// <summary>
        /// Computed once for the type; every doc this class creates lives in this one application
        /// parameter list.
        /// </summary>
        private static string ParameterListName = Common.Get().GetApplicationParameterListName("CL");
        /// <summary>
        /// True while SelectedCombinedPreset's setter runs. Nested sets of that property return at
        /// once, and the Update*Custom handlers skip their snapshot.
        /// </summary>
        private bool isUpdatingCombined = false;
        /// <summary>
        /// One flag shared by the FHR, BV and UA selection setters. While any of them runs, a set
        /// of any of the three from inside it is ignored.
        /// </summary>
        private bool isUpdatingPattern = false;
        /// <summary>
        /// Set around the forced SelectCustomFhr/Bv/Ua calls in the Update*Parameters methods. The
        /// *PatternChanged handlers return early instead of re-reading docs in the middle of an
        /// update.
        /// </summary>
        private bool isForcingPattern = false;
        /// <summary>
        /// True while a handler applies a value that came from a doc. The selection setters check
        /// it so that, in direct mode, they do not write the same value back.
        /// </summary>
        private bool incomingDocChange = false;
        /// <summary>
        /// Read only by SetupExecute. It may stay null if doc creation fails, and SetupExecute then
        /// uses its fallback.
        /// </summary>
        private ParameterDocValue<int> manikinTypeAsInt;

        /// <summary>
        /// Raised by the selection setters and by DelayHandler when ApplyDirectly is false.
        /// DelayHandler raises it on its BackgroundWorker thread, not on the UI thread.
        /// </summary>
        public event Action SettingsUpdated;

        /// <summary>
        /// Fills the model-id sets that GetPresetType uses to classify presets, and the fixed tonus
        /// choices. No doc is touched until SetupParameters runs.
        /// </summary>
        public CtgLibraryViewModel()
        {
            // These are short model ids as they appear in preset XML params, not doc ids. A phase
            // param whose id is in this set marks the pattern as touching FHR.
            FhrParameters.Add("FhrOffset");
            FhrParameters.Add("FhrAcc");
            FhrParameters.Add("FhrEarlyDecel");
            FhrParameters.Add("FhrLateDecel");
            FhrParameters.Add("FhrVariableDecel");
            FhrParameters.Add("FhrSynchedDecel");
            FhrParameters.Add("FhrSinusoid");
            FhrParameters.Add("FhrCustomDecel");

            // Model ids that mark a pattern as touching beat variability (BV).
            BvParameters.Add("LTVGain");
            BvParameters.Add("LTVFreq");
            BvParameters.Add("STVGain");

            // Model ids that mark a pattern as touching uterine activity (UA).
            UaParameters.Add("UaOffset");
            UaParameters.Add("UaInterval");
            UaParameters.Add("UaDuration");
            UaParameters.Add("UaHeight");

            // UpdateUaTonus matches these by Value. A baseline equal to neither selects the Custom
            // entry, which is added to this list only when first needed.
            UaTonusValues.Add(new CtgUaTonus { Id = "Normal", Value = 15 });
            UaTonusValues.Add(new CtgUaTonus { Id = "Increased", Value = 30 });
            // Built here but deliberately not added to UaTonusValues. UpdateUaTonus adds it the
            // first time the baseline matches no named entry.
            _customTonus = new CtgUaTonus();
            _customTonus.Id = "Custom";
            _customTonus.Value = 0;

        }

        private HashSet<string> FhrParameters = new HashSet<string>();
        private HashSet<string> BvParameters = new HashSet<string>();
        private HashSet<string> UaParameters = new HashSet<string>();

        /// <summary>
        /// Only the first call does the setup. SetupInt and SetupDouble use Dictionary.Add on docs,
        /// so a second full run would throw on duplicate ids; the FHR Baseline entry acts as the
        /// done marker.
        /// </summary>
        public void SetupParameters()
        {
            try
            {
                if (docs.ContainsKey("Zalrevel.Response.CTG.FHR.Baseline")) return;

                // Parameter view-models are built before SetupPatterns because its handlers look
                // them up through docs. The presets docs are created before LoadAllPresets reads
                // ServerPresets and SimulationPresets through them.
                SetupContractionPhase();
                SetupFhrParams();
                SetupUaParams();
                SetupBvParams();

                SetupServerPresets();
                SetupSimulationPresets();
                SetupPatterns();
                SetupMiscDocs();

                // Besides filling the four preset lists, this re-runs every pattern handler, so
                // the selections made during SetupPatterns are resolved again against the loaded
                // entries.
                LoadAllPresets();

                // Watches only CtgPresets.xml in the user CTG directory, and only last-write
                // changes. Creating, deleting or renaming the file raises nothing here.
                watcher = new FileSystemWatcher { Path = Common.Get().GetUserCtgDirectory(), Filter = "CtgPresets.xml" };
                watcher.Changed += new FileSystemEventHandler(LocalPresetFileChanged);
                watcher.NotifyFilter = NotifyFilters.LastWrite;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // Any exception stops the remaining setup steps and is only written to the
                // console. The docs guard is set once SetupFhrParams has run, so a later call
                // returns without finishing the rest.
                Console.WriteLine(ex.ToString());
            }

        }

        /// <summary>
        /// Rebuilds the selections from the docs' current strings. A non-empty combined pattern
        /// takes precedence; otherwise each individual pattern is applied on its own. A null
        /// paramValue also passes the != "" test, and the Update*Presets methods then treat it as
        /// empty.
        /// </summary>
        public void InitStartValuesForHistory()
        {
            if (_combinedPatternDoc?.paramValue != "")
            {
                UpdateCombinedPresets(_combinedPatternDoc.paramValue);
            }
            else
            {
                if (_fhrPatternDoc?.paramValue != "")
                {
                    UpdateFhrPresets(_fhrPatternDoc.paramValue);
                }
                if (_bvPatternDoc?.paramValue != "")
                {
                    UpdateBvPresets(_bvPatternDoc.paramValue);
                }
                if (_uaPatternDoc?.paramValue != "")
                {
                    UpdateUaPresets(_uaPatternDoc.paramValue);
                }
            }
            // Re-derives the tonus selection from the UA baseline view-model's current value.
            UpdateUaTonus();
        }

        // Held for the library's lifetime: a watcher nothing holds is collected and stops watching.
        private FileSystemWatcher watcher;

        /// <summary>
        /// FileSystemWatcher raises Changed on a thread-pool thread. The reload is posted to the
        /// WPF dispatcher because LoadAllPresets modifies ObservableCollections bound to the UI.
        /// One save can raise several Changed events, and each causes a full reload.
        /// </summary>
        private void LocalPresetFileChanged(object sender, FileSystemEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                LoadAllPresets();
            }),
                System.Windows.Threading.DispatcherPriority.Normal, null);

        }

        /// <summary>
        /// This doc gets no value listener. Its value is read only on demand, when SetupExecute
        /// builds the trend view.
        /// </summary>
        private void SetupMiscDocs()
        {
            ParameterMaker mk = ParameterMaker.sGet();
            manikinTypeAsInt = (ParameterDocValue<int>)mk.createServerMirrorParameter(ParameterListName, "ManikinTypeAsInt",
                ParameterType.INT);

        }

        /// <summary>
        /// Mirror of the pregnancy contraction-phase response doc.
        /// </summary>
        ParameterDocValue<string> _contractionPhaseDoc;

        private void SetupContractionPhase()
        {
            ParameterMaker pd = ParameterMaker.sGet();

            _contractionPhaseDoc = (ParameterDocValue<string>)pd.createServerMirrorParameter(ParameterListName,
                "Zalrevel.Response.Pregnant.ContractionPhase",
                ParameterType.INT);
            if (_contractionPhaseDoc != null)
            {
                _contractionPhaseDoc.AddValueListener(ContractionPhaseChanged);
            }
        }
        private void ContractionPhaseChanged(object sender, EventArgs args)
        {

        }

        #region CTG Pattern
        /// <summary>
        /// Reference-compared sentinel holding combined XML that matches no library entry.
        /// UpdateCombinedPresets overwrites its Data with that XML.
        /// </summary>
        private CtgLibraryPattern _customCombined = new CtgLibraryPattern { Id = "Custom", Data = "", Source = "" };

        /// <summary>
        /// Reference-compared sentinel meaning no combined preset. Its Data stays empty, so
        /// selecting it in direct mode writes "" to the combined pattern doc.
        /// </summary>
        private CtgLibraryPattern _noCombined = new CtgLibraryPattern { Id = "None", Data = "", Source = "" };

        /// <summary>
        /// Pattern docs carry a preset's XML. Step docs carry the zero-based index into that
        /// pattern's PhaseCol.
        /// </summary>
        ParameterDocValue<string> _combinedPatternDoc;
        ParameterDocValue<string> _fhrPatternDoc;
        ParameterDocValue<string> _bvPatternDoc;
        ParameterDocValue<string> _uaPatternDoc;
        ParameterDocValue<int> _combinedStepDoc;
        ParameterDocValue<int> _fhrStepDoc;
        ParameterDocValue<int> _bvStepDoc;
        ParameterDocValue<int> _uaStepDoc;

        /// <summary>
        /// Combined docs are set up first and UA docs last. Each Setup*Docs call invokes its own
        /// handlers once after registering them, so the view starts from the docs' current values.
        /// </summary>
        protected void SetupPatterns()
        {
            try
            {
                SetupCombinedDocs();
                SetupFhrDocs();
                SetupBvDocs();
                SetupUaDocs();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// The pattern handler runs before the step handler, so the step is applied to the preset
        /// the pattern handler has just selected.
        /// </summary>
        private void SetupCombinedDocs()
        {
            ParameterMaker mk = ParameterMaker.sGet();

            _combinedStepDoc = (ParameterDocValue<int>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.Combined.Step",
                ParameterType.INT);

            if (_combinedStepDoc != null)
            {
                _combinedStepDoc.AddValueListener(CombinedStepChanged);
            }

            _combinedPatternDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.Combined.Pattern",
                ParameterType.INT);
            if (_combinedPatternDoc != null)
            {
                _combinedPatternDoc.AddValueListener(CombinedPatternChanged);
            }

            CombinedPatternChanged(null, null);
            CombinedStepChanged(null, null);
        }

        private void SetupFhrDocs()
        {
            ParameterMaker mk = ParameterMaker.sGet();

            _fhrStepDoc = (ParameterDocValue<int>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.FHR.Step",
                ParameterType.INT);

            if (_fhrStepDoc != null)
            {
                _fhrStepDoc.AddValueListener(FhrStepChanged);
            }

            _fhrPatternDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.FHR.Pattern",
                ParameterType.INT);
            if (_fhrPatternDoc != null)
            {
                _fhrPatternDoc.AddValueListener(FhrPatternChanged);
            }

            FhrPatternChanged(null, null);
            FhrStepChanged(null, null);
        }

        private void SetupBvDocs()
        {
            ParameterMaker mk = ParameterMaker.sGet();
            _bvStepDoc = (ParameterDocValue<int>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.BV.Step",
                ParameterType.INT);

            if (_bvStepDoc != null)
            {
                _bvStepDoc.AddValueListener(BvStepChanged);
            }

            _bvPatternDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.BV.Pattern",
                ParameterType.INT);
            if (_bvPatternDoc != null)
            {
                _bvPatternDoc.AddValueListener(BvPatternChanged);
            }

            BvPatternChanged(null, null);
            BvStepChanged(null, null);
        }

        /// <summary>
        /// The step handlers of every section are invoked again here, once the last pattern and
        /// step docs exist.
        /// </summary>
        private void SetupUaDocs()
        {
            ParameterMaker mk = ParameterMaker.sGet();

            _uaStepDoc = (ParameterDocValue<int>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.UA.Step",
                ParameterType.INT);

            if (_uaStepDoc != null)
            {
                _uaStepDoc.AddValueListener(UaStepChanged);
            }

            _uaPatternDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.UA.Pattern",
                ParameterType.INT);
            if (_uaPatternDoc != null)
            {
                _uaPatternDoc.AddValueListener(UaPatternChanged);
            }

            UaPatternChanged(null, null);
            UaStepChanged(null, null);
            CombinedStepChanged(null, null);
            BvStepChanged(null, null);
            FhrStepChanged(null, null);
            UaStepChanged(null, null);
        }

        /// <summary>
        /// In direct mode the doc's XML decides the selection. Otherwise the current local
        /// selection is re-applied, which refreshes the matched individual presets and parameter
        /// view-models.
        /// </summary>
        private void CombinedPatternChanged(object sender, EventArgs args)
        {
            incomingDocChange = true;
            UpdateCombinedPresets(ApplyDirectly ? _combinedPatternDoc.paramValue : SelectedCombinedPreset?.Data);
            incomingDocChange = false;
        }

        /// <summary>
        /// Outside direct mode the step is forced to 0, the first phase. The CombinedCurrentStep
        /// setter then writes the step doc when the value changed. The individual presets are
        /// matched to that phase, and the FHR and UA view-models are refreshed from it.
        /// </summary>
        private void CombinedStepChanged(object sender, EventArgs args)
        {
            incomingDocChange = true;
            CombinedCurrentStep = ApplyDirectly ? _combinedStepDoc.paramValue : 0;

            UpdateMatchingPatterns();

            UpdateFhrParameters(SelectedCombinedPreset, CombinedCurrentStep);
            UpdateUaParameters(SelectedCombinedPreset, CombinedCurrentStep);
            incomingDocChange = false;
        }

        /// <summary>
        /// Through the empty-string path this selects None. In direct mode, and when not inside a
        /// doc handler, the setter also writes "" to the combined pattern doc.
        /// </summary>
        public void ClearCombinedPresets()
        {
            UpdateCombinedPresets(string.Empty);
        }

        /// <summary>
        /// Unlike the individual lists, the None entry is never removed from CombinedPresets once
        /// added. Only Custom comes and goes.
        /// </summary>
        private void UpdateCombinedPresets(string xml)
        {
            if (!CombinedPresets.Contains(_noCombined))
            {
                CombinedPresets.Add(_noCombined);
            }

            // Empty XML returns before matching. Individual selections and parameter view-models
            // keep their current state.
            if (string.IsNullOrEmpty(xml))
            {
                CombinedPresets.Remove(_customCombined);
                SelectedCombinedPreset = _noCombined;
                return;
            }

            // A match on the Custom entry itself counts as no match, so Custom's Data is replaced
            // with the incoming XML. Example: XML equal to a library entry selects that entry;
            // edited XML selects Custom.
            var preset = FindPattern(_combinedPresets, xml);
            if (preset == null || preset == _customCombined)
            {
                _customCombined.Data = xml;
                if (!CombinedPresets.Contains(_customCombined))
                {
                    CombinedPresets.Add(_customCombined);
                }

                SelectedCombinedPreset = _customCombined;
            }
            else
            {
                CombinedPresets.Remove(_customCombined);
                SelectedCombinedPreset = preset;
            }
            // Runs only after a real preset or Custom is chosen, so the derived individual matches
            // and parameter values follow the new selection.
            UpdateMatchingPatterns();

            UpdateFhrParameters(SelectedCombinedPreset, CombinedCurrentStep);
            UpdateUaParameters(SelectedCombinedPreset, CombinedCurrentStep);
            UpdateBvParameters(SelectedCombinedPreset, CombinedCurrentStep);
        }


        /// <summary>
        /// For the current phase of the selected combined preset, this finds in each individual
        /// list the first preset all of whose params appear in that phase with equal values. The
        /// match is assigned to the backing field, bypassing the selection setters, so no doc write
        /// or combined reset happens. Notifications are raised even when nothing matched.
        /// </summary>
        private void UpdateMatchingPatterns()
        {
            if (SelectedCombinedPreset == null || SelectedCombinedPreset.Data == null) return;
            var data = SelectedCombinedPreset.Data;

            // In direct mode this re-assigns the current value, which the setter's equality check
            // ignores. Otherwise it resets to phase 0, which may write 0 to the step doc.
            CombinedCurrentStep = ApplyDirectly ? _combinedCurrentStep : 0;
            var fhr = FindMatchingIndividual(FhrPresets, data, CombinedCurrentStep);
            if (fhr != null)
            {
                _selectedFhr = fhr;
                // Outside direct mode the pattern handler re-applies the newly matched preset to
                // the FHR view-models, using the local selection at phase 0.
                if (!ApplyDirectly)
                {
                    FhrPatternChanged(null, null);
                }
            }
            NotifyPropertyChanged(() => SelectedFhrPreset);

            var bv = FindMatchingIndividual(BvPresets, data, CombinedCurrentStep);
            if (bv != null)
            {
                _selectedBv = bv;
                if (!ApplyDirectly)
                {
                    BvPatternChanged(null, null);
                }
            }
            NotifyPropertyChanged(() => SelectedBvPreset);

            var ua = FindMatchingIndividual(UaPresets, data, CombinedCurrentStep);
            if (ua != null)
            {
                _selectedUa = ua;
                if (!ApplyDirectly)
                {
                    UaPatternChanged(null, null);
                }
            }
            NotifyPropertyChanged(() => SelectedUaPreset);
        }

        /// <summary>
        /// Skipped while a Custom selection is being forced. In direct mode the pattern doc's XML
        /// and the step doc decide the preset and phase. Otherwise the local selection is
        /// re-applied at phase 0.
        /// </summary>
        private void FhrPatternChanged(object sender, EventArgs args)
        {
            if (isForcingPattern) return;

            incomingDocChange = true;
            UpdateFhrPresets(ApplyDirectly ? _fhrPatternDoc.paramValue : SelectedFhrPreset?.Data);
            UpdateFhrParameters(SelectedFhrPreset, ApplyDirectly ? _fhrStepDoc.paramValue : 0);

            incomingDocChange = false;
        }

        /// <summary>
        /// Outside direct mode the step stays at 0. The setter writes the step doc only if the
        /// value changed.
        /// </summary>
        private void FhrStepChanged(object sender, EventArgs args)
        {
            FhrCurrentStep = ApplyDirectly ? _fhrStepDoc.paramValue : 0;
            UpdateFhrParameters(SelectedFhrPreset, FhrCurrentStep);
        }

        /// <summary>
        /// Editing is blocked while a multi-phase pattern drives the values: the FHR pattern when
        /// no combined preset is chosen, else the combined pattern. Before any combined selection,
        /// _selectedCombined is null, IsCombinedSequential returns false, and editing is allowed.
        /// </summary>
        public bool AllowFhrParamChange
        {
            get
            {
                if (_selectedCombined == _noCombined)
                {
                    return !(IsFhrSequential);
                }
                return !(IsCombinedSequential);
            }
        }

        /// <summary>
        /// Same rule as AllowFhrParamChange, applied to the BV pattern.
        /// </summary>
        public bool AllowBvParamChange
        {
            get
            {
                if (_selectedCombined == _noCombined)
                {
                    return !(IsBvSequential);
                }
                return !(IsCombinedSequential);
            }
        }

        /// <summary>
        /// Same rule as AllowFhrParamChange, applied to the UA pattern.
        /// </summary>
        public bool AllowUaParamChange
        {
            get
            {
                if (_selectedCombined == _noCombined)
                {
                    return !(IsUaSequential);
                }
                return !(IsCombinedSequential);
            }
        }

        public bool IsCombined
        {
            get
            {
                return _selectedCombined != null && _selectedCombined != _noCombined;
            }
        }

        /// <summary>
        /// A combined preset with more than one phase steps through phases. Example: 3 phases gives
        /// true, 1 phase gives false; None or null gives false.
        /// </summary>
        public bool IsCombinedSequential
        {
            get
            {
                if (_selectedCombined == null || _selectedCombined == _noCombined)
                {
                    return false;
                }
                return _selectedCombined.Pattern.PhaseCol.Count > 1;
            }
        }

        /// <summary>
        /// True only for a real FHR preset whose parsed pattern has two or more phases. None, null
        /// and an unparsed pattern all count as not sequential.
        /// </summary>
        public bool IsFhrSequential
        {
            get
            {
                if (_selectedFhr == null || _selectedFhr == _noFHR || _selectedFhr.Pattern == null)
                {
                    return false;
                }
                return _selectedFhr.Pattern.PhaseCol.Count > 1;
            }
        }

        public bool IsBvSequential
        {
            get
            {
                if (_selectedBv == null || _selectedBv == _noBV || _selectedBv.Pattern == null)
                {
                    return false;
                }
                return _selectedBv.Pattern.PhaseCol.Count > 1;
            }
        }

        public bool IsUaSequential
        {
            get
            {
                if (_selectedUa == null || _selectedUa == _noUA || _selectedUa.Pattern == null)
                {
                    return false;
                }
                return _selectedUa.Pattern.PhaseCol.Count > 1;
            }
        }

        /// <summary>
        /// Builds a view-model and mirrors it to the doc with the same id, storing both in docs
        /// under that id. IntChanged later finds the view-model by the doc's Name, and DelayHandler
        /// finds the doc by the view-model's Id, so the two must be equal. A repeated id makes
        /// docs.Add throw.
        /// </summary>
        protected CtgInt_VM SetupInt(string id, int value, int min, int max, string modelId)
        {
            var param = new CtgInt_VM(id, value, min, max);
            param.ModelId = modelId;
            // Subscribed before the first IntChanged call. That call sets FromModel, so the
            // initial sync from the doc does not start a delayed write back.
            param.PropertyChanged += ParameterPropertyChanged;
            ParameterDocValue<int> dv = (ParameterDocValue<int>)ParameterMaker.sGet().createServerMirrorParameter(ParameterListName, id, ParameterType.INT);

            // Item2 may be null if doc creation failed. The entry is still stored, so later
            // lookups by id find the view-model.
            Tuple<string, object, object> dvt = new Tuple<string, object, object>(id, dv, param);
            docs.Add(id, dvt);

            if (dv != null)
            {
                dv.AddValueListener(IntChanged);
                // Called once by hand so the view-model starts at the doc's current value rather
                // than the default passed in.
                IntChanged(dv, null);
            }

            return param;
        }

        /// <summary>
        /// Same wiring as SetupInt, but for double-valued view-models.
        /// </summary>
        protected CtgDouble_VM SetupDouble(string id, double value, double min, double max, string modelId)
        {
            var param = new CtgDouble_VM(id, value, min, max);
            param.ModelId = modelId;
            param.PropertyChanged += ParameterPropertyChanged;

            ParameterDocValue<double> dv = (ParameterDocValue<double>)ParameterMaker.sGet().createServerMirrorParameter(ParameterListName, id, ParameterType.INT);
            Tuple<string, object, object> dvt = new Tuple<string, object, object>(id, dv, param);
            docs.Add(id, dvt);

            if (dv != null)
            {
                dv.AddValueListener(DoubleChanged);
                DoubleChanged(dv, null);
            }

            return param;
        }

        /// <summary>
        /// Keyed by full doc id. Item1 repeats the key, Item2 is the ParameterDocValue and Item3 is
        /// the bound view-model. SetupParameters also reads it to detect that setup already ran.
        /// </summary>
        Dictionary<string, Tuple<string, object, object>> docs = new Dictionary<string, Tuple<string, object, object>>();

        /// <summary>
        /// Doc-to-view direction. FromModel brackets the assignment so ParameterPropertyChanged
        /// ignores it, and the doc value is not echoed back to the doc.
        /// </summary>
        private void DoubleChanged(object sender, EventArgs args)
        {
            ParameterDocValue<double> dvc = sender as ParameterDocValue<double>;
            CtgDouble_VM param = docs[dvc.Name].Item3 as CtgDouble_VM;
            FromModel = true;
            param.Value = dvc.paramValue;
            FromModel = false;
            // Only the UA baseline also moves the tonus choice. Example: baseline 30 selects
            // Increased, while 22 selects Custom with Value 22.
            if (param.Id == "Zalrevel.Response.CTG.UA.Baseline")
            {
                UpdateUaTonus();
            }
        }

        private void IntChanged(object sender, EventArgs args)
        {
            ParameterDocValue<int> dvc = sender as ParameterDocValue<int>;
            CtgInt_VM param = docs[dvc.Name].Item3 as CtgInt_VM;
            FromModel = true;
            param.Value = dvc.paramValue;
            FromModel = false;
        }

        /// <summary>
        /// A single flag for every parameter. It is set and cleared around one synchronous
        /// assignment, so it only affects notifications raised during that assignment.
        /// </summary>
        bool FromModel = false;

        /// <summary>
        /// Debounces user edits. Each Value change starts a fresh BackgroundWorker for that
        /// view-model and asks the previous one to cancel, so only the last change in a quick burst
        /// is written. Changes to other properties, such as IsSelected, start nothing.
        /// </summary>
        private void ParameterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (FromModel) return;
            if (sender is CtgDouble_VM || sender is CtgInt_VM)
            {
                if (e.PropertyName == "Value")
                {
                    BackgroundWorker valueDelay;
                    if (valueDelays.TryGetValue(sender, out valueDelay) && valueDelay.IsBusy)
                    {
                        // CancelAsync only sets a flag that the wait loop polls. A worker already
                        // past its wait still writes its value.
                        valueDelay.CancelAsync();
                    }
                    valueDelay = new BackgroundWorker { WorkerSupportsCancellation = true };
                    valueDelay.DoWork += DelayHandler;
                    valueDelays[sender] = valueDelay;
                    valueDelay.RunWorkerAsync(sender);
                }
            }
        }

        // One delayed write per parameter: a change cancels only the pending write of the same parameter.
        Dictionary<object, BackgroundWorker> valueDelays = new Dictionary<object, BackgroundWorker>();

        /// <summary>
        /// Runs on a worker thread. Outside direct mode with a subscriber, it raises
        /// SettingsUpdated at once and writes nothing. Otherwise it waits, polling for
        /// cancellation, and then copies the view-model's Value into its doc.
        /// </summary>
        private void DelayHandler(object sender, DoWorkEventArgs e)
        {
            if (!ApplyDirectly && SettingsUpdated != null)
            {
                SettingsUpdated();
                return;
            }


            // 50 polls of 10 ms, about half a second. Example: a second edit of the same value 200
            // ms later cancels this write, and only the second one reaches the doc.
            for (int i = 0; i < 50; i++)
            {
                if ((sender as BackgroundWorker).CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                Thread.Sleep(10);
            }

            // e.Argument is the view-model passed to RunWorkerAsync. Its Id finds the matching doc
            // in docs.
            if (e.Argument is CtgDouble_VM)
            {
                var dvm = e.Argument as CtgDouble_VM;

                var param = docs[dvm.Id].Item2 as ParameterDocValue<double>;
                param.paramValue = dvm.Value;

            }
            else if (e.Argument is CtgInt_VM)
            {
                var dvm = e.Argument as CtgInt_VM;

                var param = docs[dvm.Id].Item2 as ParameterDocValue<int>;
                param.paramValue = dvm.Value;
            }
        }

        #region FHR

        /// <summary>
        /// Reference-compared FHR sentinel holding XML that matches no library entry. It is also
        /// filled by snapshots of the current FHR view-model values.
        /// </summary>
        private CtgLibraryPattern _customFHR = new CtgLibraryPattern { Id = "Custom", Data = "", Source = "" };

        /// <summary>
        /// Reference-compared FHR sentinel for no pattern. It is removed from the list whenever a
        /// real preset or Custom is selected.
        /// </summary>
        private CtgLibraryPattern _noFHR = new CtgLibraryPattern { Id = "None", Data = "", Source = "" };

        /// <summary>
        /// Puts the XML into Custom, makes sure Custom is listed and None is not, then selects
        /// Custom through the setter. The forced calls pass "", leaving Custom with empty Data.
        /// </summary>
        private void SelectCustomFhr(string xml)
        {
            _customFHR.Data = xml;
            if (!FhrPresets.Contains(_customFHR))
            {
                FhrPresets.Add(_customFHR);
            }
            FhrPresets.Remove(_noFHR);
            SelectedFhrPreset = _customFHR;

        }

        /// <summary>
        /// Three outcomes. "" or null selects None and drops Custom. XML equal to a library entry
        /// selects that entry and drops both sentinels. Any other XML goes to Custom.
        /// </summary>
        private void UpdateFhrPresets(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                if (!FhrPresets.Contains(_noFHR))
                {
                    FhrPresets.Add(_noFHR);
                }
                FhrPresets.Remove(_customFHR);
                SelectedFhrPreset = _noFHR;
                return;
            }

            var preset = FindPattern(_FhrPresets, xml);
            if (preset == null || preset == _customFHR)
            {
                SelectCustomFhr(xml);
                return;
            }
            else
            {
                FhrPresets.Remove(_noFHR);
                FhrPresets.Remove(_customFHR);
                SelectedFhrPreset = preset;
            }
        }

        /// <summary>
        /// Attached to every FHR view-model's PropertyChanged, for any property. Outside direct
        /// mode and outside selection updates, it snapshots the current values into Custom's first
        /// phase and selects Custom.
        /// </summary>
        private void UpdateCustomFhrParameters(object sender, EventArgs args)
        {
            if (ApplyDirectly || isUpdatingCombined || isUpdatingPattern) return;

            SetCurrentVariables(_customFHR, FhrParams, CtgPatternEnum.FHR);

            if (!FhrPresets.Contains(_customFHR))
            {
                FhrPresets.Add(_customFHR);
            }

            SelectedFhrPreset = _customFHR;
        }

        private ObservableCollection<object> _fhrParams = new ObservableCollection<object>();
        public ObservableCollection<object> FhrParams { get { return _fhrParams; } }

        /// <summary>
        /// Looked up in docs on every get. It throws KeyNotFoundException before SetupFhrParams has
        /// run.
        /// </summary>
        public CtgInt_VM FhrBaseline
        {
            get
            {
                return docs["Zalrevel.Response.CTG.FHR.Baseline"].Item3 as CtgInt_VM;
            }
        }

        /// <summary>
        /// The baseline is built separately and never added to FhrParams. It is therefore not part
        /// of Custom snapshots or of UpdateFhrParameters' selection loop. Outside direct mode, any
        /// change on it only resets the combined selection to None.
        /// </summary>
        private void SetupFhrParams()
        {
            CtgInt_VM b = SetupInt("Zalrevel.Response.CTG.FHR.Baseline", 140, 0, 200, "FhrBaseline");

            // Arguments are id, default value, min, max and the model id used in preset XML. The
            // model id lets selection and snapshots connect a view-model to a preset param.
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.Offset", 0, -100, 100, "FhrOffset"));
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.Acceleration", 0, 0.01, 1, "FhrAcc"));
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.EarlyDeceleration", 0, 0.01, 1, "FhrEarlyDecel"));
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.LateDeceleration", 0, 0.01, 1, "FhrLateDecel"));
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.VariableDeceleration", 0, 0.01, 1, "FhrVariableDecel"));
            _fhrParams.Add(SetupDouble("Zalrevel.Response.CTG.FHR.SynchedDeceleration", 0, 0.01, 1, "FhrSynchedDecel"));


            foreach (var item in _fhrParams)
            {
                (item as CtgBase_VM).PropertyChanged += UpdateCustomFhrParameters;
            }

            b.PropertyChanged += (s, e) =>
            {
                if (!ApplyDirectly)
                {
                    SelectedCombinedPreset = _noCombined;
                }
            };
        }

        /// <summary>
        /// Parses the preset and, for the given phase, sets IsSelected on each FHR view-model whose
        /// model id appears there. Values are not assigned, and ids absent from the phase keep
        /// their previous selection. A step outside the phase range leaves everything untouched.
        /// </summary>
        private void UpdateFhrParameters(CtgLibraryPattern libPattern, int step)
        {
            if (libPattern == null || string.IsNullOrEmpty(libPattern.Data))
            {
                return;
            }

            string xml = libPattern.Data;

            CtgPatternType pattern = new CtgPatternType();
            pattern.FromXml(xml);

            if (step < 0 || step >= pattern.PhaseCol.Count) return;

            CtgPhase p = pattern.PhaseCol[step];

            // First pass: a plain string test. "0" clears the selection, and any other text, such
            // as "0.5" or "0.0", sets it.
            foreach (CtgParam param in p.ParamCol.AsEnumerable())
            {
                switch (param.Id)
                {
                    case "FhrOffset":
                        (docs["Zalrevel.Response.CTG.FHR.Offset"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    case "FhrAcc":
                        (docs["Zalrevel.Response.CTG.FHR.Acceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    case "FhrEarlyDecel":
                        (docs["Zalrevel.Response.CTG.FHR.EarlyDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    case "FhrLateDecel":
                        (docs["Zalrevel.Response.CTG.FHR.LateDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    case "FhrVariableDecel":
                        (docs["Zalrevel.Response.CTG.FHR.VariableDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    case "FhrSynchedDecel":
                        (docs["Zalrevel.Response.CTG.FHR.SynchedDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                        break;
                    default:
                        break;
                }
            }

            // Determine selection by domain parameters
            bool foundSelection = false;
            // Second pass: a numeric test with invariant culture, overriding the first. Example:
            // "0.0" was selected above but is cleared here, because it parses to 0.
            foreach (var item in FhrParams)
            {
                if (item is CtgInt_VM)
                {
                    CtgParam fhrBaselineParam = p.ParamCol.FirstOrDefault(o => o.Id == (item as CtgInt_VM).ModelId);
                    if (fhrBaselineParam != null)
                    {
                        foundSelection = true;
                        (item as CtgInt_VM).IsSelected = int.Parse(fhrBaselineParam.PrimitiveValue) != 0;
                    }
                    else if ((item as CtgInt_VM).Id == FhrBaseline.Id)
                    {
                        foundSelection = true;
                        FhrBaseline.Value = int.Parse(fhrBaselineParam.PrimitiveValue);
                    }
                }
                if (item is CtgDouble_VM)
                {
                    CtgParam param = p.ParamCol.FirstOrDefault(o => o.Id == (item as CtgDouble_VM).ModelId);
                    if (param != null)
                    {
                        foundSelection = true;
                        (item as CtgDouble_VM).IsSelected = !(0 == double.Parse(param.PrimitiveValue, CultureInfo.InvariantCulture));
                    }
                }
            }

            // If the phase names any FHR parameter while None is selected, Custom is forced in
            // with empty Data. isForcingPattern keeps FhrPatternChanged from re-entering.
            if (foundSelection && _selectedFhr == _noFHR)
            {
                isForcingPattern = true;
                SelectCustomFhr("");
                isForcingPattern = false;
            }
        }

        /// <summary>
        /// Unlike UpdateFhrParameters, this assigns values as well as selection. Assigning Value
        /// fires ParameterPropertyChanged, so in direct mode each changed value also gets a
        /// debounced doc write.
        /// </summary>
        private void UpdateUaParameters(CtgLibraryPattern libPattern, int step)
        {
            try
            {
                if (libPattern == null || string.IsNullOrEmpty(libPattern.Data))
                {
                    return;
                }

                string xml = libPattern.Data;

                CtgPatternType pattern = new CtgPatternType();
                pattern.FromXml(xml);

                if (step < 0 || step >= pattern.PhaseCol.Count) return;

                CtgPhase p = pattern.PhaseCol[step];

                // Offset is selected on its own, by a plain non-"0" string test.
                CtgParam uaOffset = p.ParamCol.FirstOrDefault(o => o.Id == "UaOffset");
                if (uaOffset != null)
                {
                    (docs["Zalrevel.Response.CTG.UA.Offset"].Item3 as CtgDouble_VM).IsSelected = uaOffset.PrimitiveValue != "0";
                }
                CtgParam uaInterval = p.ParamCol.FirstOrDefault(o => o.Id == "UaInterval");
                CtgParam uaDuration = p.ParamCol.FirstOrDefault(o => o.Id == "UaDuration");
                CtgParam uaHeight = p.ParamCol.FirstOrDefault(o => o.Id == "UaHeight");

                // Interval, Duration and ContractionHeight share one selection flag. Example:
                // Interval "90" sets it; Interval "60", Duration "0" and Height "45" leave it
                // false; a missing param counts as not setting it.
                bool uaSel =
                    (uaInterval != null && uaInterval.PrimitiveValue != "60" && uaInterval.PrimitiveValue != "0")
                    || (uaDuration != null && uaDuration.PrimitiveValue != "0")
                    || (uaHeight != null && uaHeight.PrimitiveValue != "45" && uaHeight.PrimitiveValue != "0");

                (docs["Zalrevel.Response.CTG.UA.Interval"].Item3 as CtgInt_VM).IsSelected = uaSel;
                (docs["Zalrevel.Response.CTG.UA.Duration"].Item3 as CtgInt_VM).IsSelected = uaSel;
                (docs["Zalrevel.Response.CTG.UA.ContractionHeight"].Item3 as CtgDouble_VM).IsSelected = uaSel;


                // Index 0 is Offset because SetupUaParams adds it first. The other positions come
                // from CtgOptions_VM's index constants and must match SetupUaParams' add order.
                // Decimal values are parsed with invariant culture.
                if (uaOffset != null) (UaParams[0] as CtgDouble_VM).Value = double.Parse(uaOffset.PrimitiveValue, CultureInfo.InvariantCulture);
                if (uaInterval != null) (UaParams[CtgOptions_VM.INTERVAL_INDEX] as CtgInt_VM).Value = int.Parse(uaInterval.PrimitiveValue);
                if (uaDuration != null) (UaParams[CtgOptions_VM.DURATION_INDEX] as CtgInt_VM).Value = int.Parse(uaDuration.PrimitiveValue);
                if (uaHeight != null) (UaParams[CtgOptions_VM.INTENSITY_INDEX] as CtgDouble_VM).Value = double.Parse(uaHeight.PrimitiveValue, CultureInfo.InvariantCulture);

                // Determine selection by domain parameters
                bool foundSelection = false;
                foreach (var item in UaParams)
                {
                    if (item is CtgInt_VM)
                    {
                        foundSelection = foundSelection || (p.ParamCol.Any(o => o.Id == (item as CtgInt_VM).ModelId));
                    }
                    if (item is CtgDouble_VM)
                    {
                        foundSelection = foundSelection || (p.ParamCol.Any(o => o.Id == (item as CtgDouble_VM).ModelId));
                    }
                }

                // Same forcing rule as FHR: any UA model id in the phase while None is selected
                // forces Custom with empty Data.
                if (foundSelection && _selectedUa == _noUA)
                {
                    isForcingPattern = true;
                    SelectCustomUa("");
                    isForcingPattern = false;
                }

                // In direct mode, FHR selection flags are also taken from this UA phase, using the
                // same string test as UpdateFhrParameters' first pass.
                if (ApplyDirectly)
                {
                    foreach (CtgParam param in p.ParamCol.AsEnumerable())
                    {
                        switch (param.Id)
                        {
                            case "FhrOffset":
                                (docs["Zalrevel.Response.CTG.FHR.Offset"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            case "FhrAcc":
                                (docs["Zalrevel.Response.CTG.FHR.Acceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            case "FhrEarlyDecel":
                                (docs["Zalrevel.Response.CTG.FHR.EarlyDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            case "FhrLateDecel":
                                (docs["Zalrevel.Response.CTG.FHR.LateDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            case "FhrVariableDecel":
                                (docs["Zalrevel.Response.CTG.FHR.VariableDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            case "FhrSynchedDecel":
                                (docs["Zalrevel.Response.CTG.FHR.SynchedDeceleration"].Item3 as CtgDouble_VM).IsSelected = param.PrimitiveValue != "0";
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        #endregion

        #region BV
        /// <summary>
        /// Reference-compared BV sentinel for unmatched XML or snapshots of the BV view-models.
        /// </summary>
        private CtgLibraryPattern _customBV = new CtgLibraryPattern { Id = "Custom", Data = "", Source = "" };

        /// <summary>
        /// Reference-compared BV sentinel for no pattern.
        /// </summary>
        private CtgLibraryPattern _noBV = new CtgLibraryPattern { Id = "None", Data = "", Source = "" };


        /// <summary>
        /// Same gating as the FHR handler. The snapshot is tagged FHR_BV and selects the BV Custom
        /// entry.
        /// </summary>
        private void UpdateCustomBvParameters(object sender, EventArgs args)
        {
            if (ApplyDirectly || isUpdatingPattern || isUpdatingCombined) return;

            SetCurrentVariables(_customBV, BvParams, CtgPatternEnum.FHR_BV);

            if (!BvPresets.Contains(_customBV))
            {
                BvPresets.Add(_customBV);
            }

            SelectedBvPreset = _customBV;
        }

        private ObservableCollection<object> _bvParams = new ObservableCollection<object>();

        /// <summary>
        /// LTVFreq starts at 0.05 and the two gains at 0; each is mirrored to its BV doc.
        /// </summary>
        private void SetupBvParams()
        {
            _bvParams.Add(SetupDouble("Zalrevel.Response.CTG.BV.LTVGain", 0, 0, 15, "LTVGain"));
            _bvParams.Add(SetupDouble("Zalrevel.Response.CTG.BV.LTVFreq", 0.05, 0.05, 0.5, "LTVFreq"));
            _bvParams.Add(SetupDouble("Zalrevel.Response.CTG.BV.STVGain", 0, 0, 15, "STVGain"));

            foreach (var item in _bvParams)
            {
                (item as CtgBase_VM).PropertyChanged += UpdateCustomBvParameters;
            }
        }

        public ObservableCollection<object> BvParams { get { return _bvParams; } }

        /// <summary>
        /// In direct mode the step comes from BvCurrentStep, the value BvStepChanged copies from
        /// the step doc, not from the step doc directly.
        /// </summary>
        private void BvPatternChanged(object sender, EventArgs args)
        {
            if (isForcingPattern) return;

            incomingDocChange = true;
            UpdateBvPresets(ApplyDirectly ? _bvPatternDoc.paramValue : SelectedBvPreset?.Data);
            UpdateBvParameters(SelectedBvPreset, ApplyDirectly ? _bvCurrentStep : 0);

            incomingDocChange = false;
        }

        /// <summary>
        /// Only caches the step (0 outside direct mode). The BV view-models are refreshed by
        /// BvPatternChanged and by the combined updates.
        /// </summary>
        private void BvStepChanged(object sender, EventArgs args)
        {
            BvCurrentStep = ApplyDirectly ? _bvStepDoc.paramValue : 0;
        }

        private void SelectCustomBv(string xml)
        {
            _customBV.Data = xml;
            if (!BvPresets.Contains(_customBV))
            {
                BvPresets.Add(_customBV);
            }
            BvPresets.Remove(_noBV);
            SelectedBvPreset = _customBV;

        }

        /// <summary>
        /// Copies the phase's values into every BV view-model whose model id appears there;
        /// selection is not touched. Example: LTVGain "7.5" becomes 7.5, parsed with invariant
        /// culture. A value that does not parse throws FormatException.
        /// </summary>
        private void UpdateBvParameters(CtgLibraryPattern libPattern, int step)
        {
            if (libPattern == null || string.IsNullOrEmpty(libPattern.Data))
            {
                return;
            }

            string xml = libPattern.Data;

            CtgPatternType pattern = new CtgPatternType();
            pattern.FromXml(xml);

            if (step < 0 || step >= pattern.PhaseCol.Count) return;

            CtgPhase p = pattern.PhaseCol[step];

            bool foundSelection = false;
            foreach (var item in BvParams)
            {
                if (item is CtgInt_VM)
                {
                    var param = p.ParamCol.FirstOrDefault(o => o.Id == (item as CtgInt_VM).ModelId);
                    if (param != null)
                    {
                        foundSelection = true;
                        (item as CtgInt_VM).Value = int.Parse(param.PrimitiveValue);
                    }
                }
                if (item is CtgDouble_VM)
                {
                    var param = p.ParamCol.FirstOrDefault(o => o.Id == (item as CtgDouble_VM).ModelId);
                    if (param != null)
                    {
                        foundSelection = true;
                        (item as CtgDouble_VM).Value = double.Parse(param.PrimitiveValue, CultureInfo.InvariantCulture);
                    }
                }
            }

            if (foundSelection && _selectedBv == _noBV)
            {
                isForcingPattern = true;
                SelectCustomBv("");
                isForcingPattern = false;
            }

        }

        /// <summary>
        /// Same three outcomes as UpdateFhrPresets, applied to the BV list and its sentinels.
        /// </summary>
        private void UpdateBvPresets(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                if (!BvPresets.Contains(_noBV))
                {
                    BvPresets.Add(_noBV);
                }
                BvPresets.Remove(_customBV);
                SelectedBvPreset = _noBV;
                return;
            }

            var preset = FindPattern(_BvPresets, xml);
            if (preset == null || preset == _customBV)
            {
                SelectCustomBv(xml);
                return;
            }
            else
            {
                BvPresets.Remove(_noBV);
                BvPresets.Remove(_customBV);
                SelectedBvPreset = preset;
            }
        }
        #endregion

        #region UA

        /// <summary>
        /// Also notifies UaCurrentStep, so the step binding is refreshed after a pattern change.
        /// </summary>
        private void UaPatternChanged(object sender, EventArgs args)
        {
            if (isForcingPattern) return;

            incomingDocChange = true;
            UpdateUaPresets(ApplyDirectly ? _uaPatternDoc.paramValue : SelectedUaPreset?.Data);
            UpdateUaParameters(SelectedUaPreset, ApplyDirectly ? _uaStepDoc.paramValue : 0);
            this.NotifyPropertyChanged(() => UaCurrentStep);
            incomingDocChange = false;
        }

        /// <summary>
        /// Unlike BvStepChanged, this re-applies the UA values for the new step immediately.
        /// </summary>
        private void UaStepChanged(object sender, EventArgs args)
        {
            UaCurrentStep = ApplyDirectly ? _uaStepDoc.paramValue : 0;
            UpdateUaParameters(SelectedUaPreset, UaCurrentStep);

        }

        private CtgLibraryPattern _customUA = new CtgLibraryPattern { Id = "Custom", Data = "", Source = "" };

        private CtgLibraryPattern _noUA = new CtgLibraryPattern { Id = "None", Data = "", Source = "" };

        /// <summary>
        /// Same as SelectCustomFhr for the UA list. The UA setter also resets the combined
        /// selection unless a doc change is being applied.
        /// </summary>
        private void SelectCustomUa(string xml)
        {
            _customUA.Data = xml;
            if (!UaPresets.Contains(_customUA))
            {
                UaPresets.Add(_customUA);
            }
            UaPresets.Remove(_noUA);
            SelectedUaPreset = _customUA;

        }

        /// <summary>
        /// Unlike the FHR and BV versions, this also applies the phase values after a non-empty
        /// selection. Callers such as InitStartValuesForHistory therefore get UA values without a
        /// separate call.
        /// </summary>
        private void UpdateUaPresets(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                if (!UaPresets.Contains(_noUA))
                {
                    UaPresets.Add(_noUA);
                }
                UaPresets.Remove(_customUA);
                SelectedUaPreset = _noUA;
                return;
            }

            var preset = FindPattern(_UaPresets, xml);
            if (preset == null || preset == _customUA)
            {
                SelectCustomUa(xml);
            }
            else
            {
                UaPresets.Remove(_noUA);
                UaPresets.Remove(_customUA);
                SelectedUaPreset = preset;
            }
            UpdateUaParameters(SelectedUaPreset, ApplyDirectly ? _uaStepDoc.paramValue : 0);
        }
        #endregion

        #endregion

        #region Presets
        /// <summary>
        /// The server and simulation presets docs share PresetsChanged, so a change to either
        /// reloads all lists.
        /// </summary>
        protected void SetupServerPresets()
        {
            ParameterMaker mk = ParameterMaker.sGet();

            _serverPresetsDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.ServerPresets",
                ParameterType.INT);

            if (_serverPresetsDoc != null)
            {
                _serverPresetsDoc.AddValueListener(PresetsChanged);
            }
        }

        protected void SetupSimulationPresets()
        {
            ParameterMaker mk = ParameterMaker.sGet();

            _simulationPresetsDoc = (ParameterDocValue<string>)mk.createServerMirrorParameter(ParameterListName, "Zalrevel.Control.CTG.SimulationPresets",
                ParameterType.INT);

            if (_simulationPresetsDoc != null)
            {
                _simulationPresetsDoc.AddValueListener(PresetsChanged);
            }
        }

        /// <summary>
        /// Reloads everything, including the local file, and then re-resolves every selection.
        /// </summary>
        private void PresetsChanged(object sender, EventArgs args)
        {
            LoadAllPresets();
        }

        /// <summary>
        /// Selects the named tonus with exactly the baseline's value if there is one. Otherwise
        /// Custom takes the value, and is listed if needed. Example: 15 selects Normal; 18 makes
        /// Custom 18.
        /// </summary>
        private void UpdateUaTonus()
        {
            CtgUaTonus selection = _uaTonusValues.FirstOrDefault(o => o.Value == UaTonus.Value);
            if (selection != null)
            {
                SelectedUaTonus = selection;
                return;
            }

            _customTonus.Value = UaTonus.Value;
            if (!UaTonusValues.Contains(_customTonus))
            {
                UaTonusValues.Add(_customTonus);
            }
            SelectedUaTonus = _customTonus;
        }

        /// <summary>
        /// Clearing drops the None and Custom entries as well. The pattern handlers at the end add
        /// them back as needed and re-resolve each selection against the new entries. Combined runs
        /// last, so an active combined preset resets the individual selections after they were
        /// resolved.
        /// </summary>
        private void LoadAllPresets()
        {
            _combinedPresets.Clear();
            _FhrPresets.Clear();
            _BvPresets.Clear();
            _UaPresets.Clear();

            // Sources are loaded in this fixed order and each entry keeps its Source label.
            // FindPattern uses that label to break ties between equal patterns.
            LoadPresets(ServerPresets, "Server");
            LoadPresets(SimulationPresets, "Simulation");
            LoadPresets(LocalPresets, "Local");

            Sort(_combinedPresets);
            Sort(_FhrPresets);
            Sort(_BvPresets);
            Sort(_UaPresets);

            FhrPatternChanged(null, null);
            BvPatternChanged(null, null);
            UaPatternChanged(null, null);
            CombinedPatternChanged(null, null);
        }

        /// <summary>
        /// Parses one source's preset list and files each pattern into a list by what its params
        /// touch. Empty input is skipped silently.
        /// </summary>
        private void LoadPresets(string xml, string source)
        {
            if (string.IsNullOrEmpty(xml)) return;

            try
            {
                CtgPatterns list = new CtgPatterns();
                list.FromXml(xml);

                foreach (var item in list.PatternCol)
                {
                    // The Source param is added at pattern level, not to any phase. FindPattern's
                    // phase-by-phase comparison is therefore unaffected, but the serialized Data
                    // carries the source.
                    CtgParam sourceParam = new CtgParam();
                    sourceParam.Id = "Source";
                    sourceParam.PrimitiveValue = source;
                    item.ParamCol.Add(sourceParam);

                    SerializationContext context = new SerializationContext();
                    context.IgnoreNamespaces = true;
                    var preset = new CtgLibraryPattern { Id = item.Id, Source = source, Data = item.ToXml(true, System.Xml.Formatting.None, EOLType.CRLF, context) };
                    // A pattern with no recognised model id gets type "" and is dropped.
                    switch (GetPresetType(item))
                    {
                        case "Combined":
                            _combinedPresets.Add(preset);
                            break;
                        case "FHR":
                            _FhrPresets.Add(preset);
                            break;
                        case "BV":
                            _BvPresets.Add(preset);
                            break;
                        case "UA":
                            _UaPresets.Add(preset);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed source loses its remaining presets; entries added before the failure
                // stay. The exception goes to the client warning manager.
                Console.WriteLine("Failed to load preset");
                NetDataLib.ClientWarningManager.get().reportException(ex);
                return;
            }

        }

        /// <summary>
        /// Scans every param in every phase. Two or more touched areas make the pattern Combined.
        /// Example: FhrAcc plus UaInterval gives Combined; only LTVGain gives BV; only unknown ids
        /// give "".
        /// </summary>
        private string GetPresetType(CtgPatternType pattern)
        {
            bool fhr = false, bv = false, ua = false;
            string type = "";

            foreach (CtgPhase phase in pattern.PhaseCol)
            {
                foreach (CtgParam param in phase.ParamCol)
                {
                    if (FhrParameters.Contains(param.Id))
                    {
                        fhr = true;
                    }
                    if (BvParameters.Contains(param.Id))
                    {
                        bv = true;
                    }
                    if (UaParameters.Contains(param.Id))
                    {
                        ua = true;
                    }
                }
            }

            if ((fhr && bv) || (fhr && ua) || (bv && ua))
            {
                type = "Combined";
            }
            else if (fhr)
            {
                type = "FHR";
            }
            else if (bv)
            {
                type = "BV";
            }
            else if (ua)
            {
                type = "UA";
            }
            return type;
        }

        /// <summary>
        /// A list entry matches when it has the same phase count, and each phase has the same param
        /// count with every param id present and equal in value, ignoring case. Entries without a
        /// parsed Pattern are skipped.
        /// </summary>
        private CtgLibraryPattern FindPattern(ObservableCollection<CtgLibraryPattern> presetList, string xml)
        {
            if (string.IsNullOrEmpty(xml)) return null;

            CtgPatternType pattern = new CtgPatternType();
            pattern.FromXml(xml);

            CtgLibraryPattern preset = null;

            foreach (var item in presetList)
            {
                if (item.Pattern != null)
                {

                    var p = true;
                    CtgPatternType current = item.Pattern;
                    if (pattern.PhaseCol.Count == current.PhaseCol.Count)
                    {
                        for (int i = 0; i < current.PhaseCol.Count; i++)
                        {
                            CtgPhase cphase = pattern.PhaseCol[i];
                            CtgPhase spreset = current.PhaseCol[i];
                            if (cphase.ParamCol.Count != spreset.ParamCol.Count)
                            {
                                p = false;
                                break;
                            }
                            foreach (CtgParam param in cphase.ParamCol.AsEnumerable())
                            {
                                var presetParam = spreset.ParamCol.FirstOrDefault(o => param.Id == o.Id);
                                if (presetParam == null || param.PrimitiveValue.ToLower() != presetParam.PrimitiveValue.ToLower())
                                {
                                    p = false;
                                    break;
                                }
                            }
                            if (!p)
                            {
                                break;
                            }
                        }

                        // Tie-break among matches: an entry with the XML's own Id wins at once.
                        // Otherwise the last Server match wins, else the first match, with
                        // Simulation replacing Local. Example: matching Local "A" then Server "B"
                        // gives "B".
                        if (p)
                        {
                            // same id take it
                            if (item.Id == pattern.Id)
                            {
                                preset = item;
                                break;
                            }
                            else if (item.Source == "Server")
                            {
                                preset = item;
                            }
                            else if (preset == null)
                            {
                                preset = item;
                            }
                            else if (item.Source == "Simulation" && preset.Source == "Local")
                            {
                                preset = item;
                            }
                        }
                    }
                }
            }

            return preset;
        }

        /// <summary>
        /// A subset match against one phase. Every param of an entry's first phase must appear in
        /// the given phase with an equal value, and extra params in the phase are ignored. The
        /// first such entry in list order wins. An entry with no params matches any phase.
        /// </summary>
        private CtgLibraryPattern FindMatchingIndividual(ObservableCollection<CtgLibraryPattern> presetList, string xml, int step = 0)
        {
            if (string.IsNullOrEmpty(xml)) return null;
            if (!presetList.Any()) return null;

            CtgPatternType pattern = new CtgPatternType();
            pattern.FromXml(xml);

            // A step outside the phase range means no match, so the caller keeps its current
            // individual selection.
            if (step >= pattern.PhaseCol.Count || step < 0) return null;

            // all patterns only has one phase
            foreach (var item in presetList)
            {
                if (item.Pattern != null)
                {

                    var p = true;
                    CtgPatternType current = item.Pattern;

                    CtgPhase cphase = pattern.PhaseCol[step];
                    CtgPhase spreset = current.PhaseCol[0];
                    foreach (CtgParam param in spreset.ParamCol.AsEnumerable())
                    {
                        var presetParam = cphase.ParamCol.FirstOrDefault(o => param.Id == o.Id);
                        if (presetParam == null || presetParam.PrimitiveValue.ToLower() != param.PrimitiveValue.ToLower())
                        {
                            p = false;
                            break;
                        }
                    }

                    if (p)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the same collection instance in place, so bindings to it stay attached. OrderBy
        /// is stable and compares Ids with the default, culture-aware string comparer.
        /// </summary>
        public void Sort(ObservableCollection<CtgLibraryPattern> list)
        {
            var sorted = list.OrderBy(pre => pre.Id);
            List<CtgLibraryPattern> sortedList = new List<CtgLibraryPattern>();
            foreach (var s in sorted)
            {
                sortedList.Add(s);
            }
            list.Clear();
            foreach (var s in sortedList)
            {
                list.Add(s);
            }
        }

        private bool _applyDirectly = true;
        /// <summary>
        /// Starts true. Changing it re-applies nothing by itself; it only changes how later doc and
        /// user changes are handled.
        /// </summary>
        public bool ApplyDirectly
        {
            get { return _applyDirectly; }
            set
            {
                if (_applyDirectly == value)
                    return;
                _applyDirectly = value;
                this.NotifyPropertyChanged(() => ApplyDirectly);
            }
        }

        private string ServerPresets { get { return _serverPresetsDoc.paramValue; } }
        private string SimulationPresets { get { return _simulationPresetsDoc.paramValue; } }
        /// <summary>
        /// Read from disk on every reload. A missing file gives "", which LoadPresets skips.
        /// </summary>
        private string LocalPresets
        {
            get
            {
                string presetFile = Common.Get().GetUserCtgDirectory() + "/CtgPresets.xml";

                if (System.IO.File.Exists(presetFile))
                {
                    return System.IO.File.ReadAllText(presetFile);
                }
                return "";
            }
        }

        private ParameterDocValue<string> _serverPresetsDoc;
        private ParameterDocValue<string> _simulationPresetsDoc;

        #endregion

        #region Patterns

        // This assumes ids are unique in the library, which they are, and not worth the error checking,
        // really shouldn't be any case where we can have the same id for different parameters
        private string MapToPresetParameter(string id)
        {
            // Translates a full doc id into the short model id used in preset XML. Example: the UA
            // ContractionHeight doc maps to "UaHeight". Ids without a case map to "".
            switch (id)
            {
                case "Zalrevel.Response.CTG.FHR.Offset":
                    return "FhrOffset";
                case "Zalrevel.Response.CTG.FHR.Acceleration":
                    return "FhrAcc";
                case "Zalrevel.Response.CTG.FHR.EarlyDeceleration":
                    return "FhrEarlyDecel";
                case "Zalrevel.Response.CTG.FHR.LateDeceleration":
                    return "FhrLateDecel";
                case "Zalrevel.Response.CTG.FHR.VariableDeceleration":
                    return "FhrVariableDecel";
                case "Zalrevel.Response.CTG.FHR.SynchedDeceleration":
                    return "FhrSynchedDecel";
                case "Zalrevel.Response.CTG.FHR.Sinusoid":
                    return "FhrSinusoid";
                case "Zalrevel.Response.CTG.BV.LTVGain":
                    return "LTVGain";
                case "Zalrevel.Response.CTG.BV.LTVFreq":
                    return "LTVFreq";
                case "Zalrevel.Response.CTG.BV.STVGain":
                    return "STVGain";
                case "Zalrevel.Response.CTG.UA.Offset":
                    return "UaOffset";
                case "Zalrevel.Response.CTG.UA.Interval":
                    return "UaInterval";
                case "Zalrevel.Response.CTG.UA.Duration":
                    return "UaDuration";
                case "Zalrevel.Response.CTG.UA.ContractionHeight":
                    return "UaHeight";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Changes the first param in the step's phase with the mapped model id and a different
        /// value, and renames the pattern to "Custom". The comparison is by exact string, so "1.0"
        /// against "1" counts as a change. Null input, an out-of-range step, an unmapped id or an
        /// equal value change nothing.
        /// </summary>
        public void UpdatePattern(CtgPatternType pattern, int step, string id, string value)
        {
            if (pattern == null) return;
            if (step < 0 || step >= pattern.PhaseCol.Count) return;

            CtgPhase p = pattern.PhaseCol[step];
            var param = MapToPresetParameter(id);

            foreach (CtgParam item in p.ParamCol.AsEnumerable().ToList())
            {
                if (item.Id == param && item.PrimitiveValue != value)
                {
                    pattern.Id = "Custom";
                    item.PrimitiveValue = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the bound step list from the phases. Index is 1-based, Duration is the minimum,
        /// and the step is random when minimum and maximum differ. Example: phases (30,30) and
        /// (10,20) give step 1, 30, fixed and step 2, 10, random. Empty input leaves the old steps
        /// in place.
        /// </summary>
        private void UpdatePatternData(string newPatt, ObservableCollection<CtgStep> steps)
        {
            if (string.IsNullOrEmpty(newPatt)) return;

            CtgPatternType pattern = new CtgPatternType();
            steps.Clear();
            pattern.FromXml(newPatt);

            int index = 0;
            foreach (var item in pattern.PhaseCol.AsEnumerable())
            {
                CtgStep s = new CtgStep { Index = index + 1, Duration = item.MinDuration, RandomDuration = (item.MinDuration != item.MaxDuration) };
                steps.Add(s);
                index += 1;
            }
        }

        #region Combined

        private ObservableCollection<CtgLibraryPattern> _combinedPresets = new ObservableCollection<CtgLibraryPattern>();
        public ObservableCollection<CtgLibraryPattern> CombinedPresets { get { return _combinedPresets; } }

        private ObservableCollection<CtgStep> _combinedSteps = new ObservableCollection<CtgStep>();
        public ObservableCollection<CtgStep> CombinedSteps { get { return _combinedSteps; } }

        private int _combinedCurrentStep;
        /// <summary>
        /// Writes the step doc whenever the value changes, whether or not ApplyDirectly is set and
        /// even when the value came from that doc.
        /// </summary>
        public int CombinedCurrentStep
        {
            get { return _combinedCurrentStep; }
            set
            {
                if (_combinedCurrentStep == value)
                    return;
                _combinedCurrentStep = value;
                _combinedStepDoc.paramValue = value;
                this.NotifyPropertyChanged(() => CombinedCurrentStep);
            }
        }

        private CtgLibraryPattern _selectedCombined;
        /// <summary>
        /// Has no equality check, so setting the same preset again re-runs every step. A real
        /// combined preset loads its steps and resets the FHR, BV and UA selections to None. In
        /// direct mode, outside a doc handler, its Data is written to the combined doc.
        /// </summary>
        public CtgLibraryPattern SelectedCombinedPreset
        {
            get { return _selectedCombined; }
            set
            {
                if (isUpdatingCombined) return;

                // Nested sets made by the calls below, such as the UA setter resetting the
                // combined selection, are ignored until this setter finishes.
                isUpdatingCombined = true;

                _selectedCombined = value;

                if (_selectedCombined != null)
                {
                    UpdatePatternData(_selectedCombined.Data, _combinedSteps);
                    if (_selectedCombined != _noCombined)
                    {
                        UpdateFhrPresets("");
                        UpdateBvPresets("");
                        UpdateUaPresets("");
                    }

                }

                // CombinedPatternChanged re-enters this setter through UpdateCombinedPresets,
                // which the guard ignores. It still refreshes the matched individual presets and
                // the FHR, UA and BV view-models before SettingsUpdated is raised.
                if (!ApplyDirectly && SettingsUpdated != null)
                {
                    CombinedPatternChanged(null, null);
                    SettingsUpdated();
                }

                // If from the doc, dont trigger the write
                if (!incomingDocChange && ApplyDirectly && _selectedCombined != null)
                {
                    _combinedPatternDoc.paramValue = _selectedCombined.Data;
                }

                NotifyPropertyChanged(() => IsCombinedSequential);
                NotifyPropertyChanged(() => AllowFhrParamChange);
                NotifyPropertyChanged(() => AllowBvParamChange);
                NotifyPropertyChanged(() => AllowUaParamChange);
                NotifyPropertyChanged(() => SelectedCombinedPreset);
                NotifyPropertyChanged(() => CombinedCurrentStep);
                // IsInLabor depends on the combined Id when the UA selection is Custom.
                NotifyPropertyChanged(() => IsInLabor);

                isUpdatingCombined = false;
            }
        }

        #endregion

        #region FHR

        private ObservableCollection<CtgLibraryPattern> _FhrPresets = new ObservableCollection<CtgLibraryPattern>();
        public ObservableCollection<CtgLibraryPattern> FhrPresets { get { return _FhrPresets; } }

        private ObservableCollection<CtgStep> _fhrSteps = new ObservableCollection<CtgStep>();
        public ObservableCollection<CtgStep> FhrSteps { get { return _fhrSteps; } }

        private int _fhrCurrentStep;
        /// <summary>
        /// Same write-through as CombinedCurrentStep, for the FHR step doc.
        /// </summary>
        public int FhrCurrentStep
        {
            get { return _fhrCurrentStep; }
            set
            {
                if (_fhrCurrentStep == value)
                    return;
                _fhrCurrentStep = value;
                _fhrStepDoc.paramValue = value;
                this.NotifyPropertyChanged(() => FhrCurrentStep);
            }
        }

        private CtgLibraryPattern _selectedFhr;
        /// <summary>
        /// Null maps to None with only a notification: no guard, no doc write and no step reload.
        /// Selecting None leaves FhrSteps as they were, because steps load only for other presets.
        /// </summary>
        public CtgLibraryPattern SelectedFhrPreset
        {
            get { return _selectedFhr; }
            set
            {
                if (value == null)
                {
                    _selectedFhr = _noFHR;
                    NotifyPropertyChanged("SelectedFhrPreset");
                    return;
                }

                if (value == _selectedFhr)
                    return;

                if (isUpdatingPattern) return;

                isUpdatingPattern = true;

                _selectedFhr = value;

                if (_selectedFhr != null && _selectedFhr != _noFHR)
                {
                    UpdatePatternData(_selectedFhr.Data, _fhrSteps);
                }

                // Outside direct mode this re-runs the local FHR update. Any nested selection it
                // attempts is ignored by isUpdatingPattern, but list and view-model changes still
                // happen.
                if (!ApplyDirectly && SettingsUpdated != null)
                {
                    FhrPatternChanged(null, null);
                }

                // If from the doc, dont trigger the write
                if (_selectedFhr != _noFHR && _selectedFhr != null && !incomingDocChange && ApplyDirectly)
                {
                    _fhrPatternDoc.paramValue = _selectedFhr.Data;
                }

                NotifyPropertyChanged(() => IsFhrSequential);
                NotifyPropertyChanged(() => AllowFhrParamChange);
                UpdateFhrParameters(SelectedFhrPreset, FhrCurrentStep);
                NotifyPropertyChanged(() => SelectedFhrPreset);

                // Outside direct mode, choosing an FHR preset resets the combined preset to None,
                // so ApplySelections pushes the individual selections instead.
                if (!ApplyDirectly && _selectedFhr != _noFHR)
                {
                    SelectedCombinedPreset = _noCombined;
                }

                isUpdatingPattern = false;
            }
        }
        #endregion

        #region BV
        private ObservableCollection<CtgLibraryPattern> _BvPresets = new ObservableCollection<CtgLibraryPattern>();
        public ObservableCollection<CtgLibraryPattern> BvPresets { get { return _BvPresets; } }

        private ObservableCollection<CtgStep> _bvSteps = new ObservableCollection<CtgStep>();
        public ObservableCollection<CtgStep> BvSteps { get { return _bvSteps; } }

        private int _bvCurrentStep;
        /// <summary>
        /// Same write-through as CombinedCurrentStep, for the BV step doc.
        /// </summary>
        public int BvCurrentStep
        {
            get { return _bvCurrentStep; }
            set
            {
                if (_bvCurrentStep == value)
                    return;
                _bvCurrentStep = value;
                _bvStepDoc.paramValue = value;
                this.NotifyPropertyChanged(() => BvCurrentStep);
            }
        }

        private CtgLibraryPattern _selectedBv;
        /// <summary>
        /// Unlike the FHR setter, steps load for any preset with non-empty Data, Custom included.
        /// The BV view-models are not refreshed here.
        /// </summary>
        public CtgLibraryPattern SelectedBvPreset
        {
            get { return _selectedBv; }
            set
            {
                if (value == null)
                {
                    _selectedBv = _noBV;
                    NotifyPropertyChanged("SelectedBvPreset");
                    return;
                }

                if (value == _selectedBv)
                    return;

                if (isUpdatingPattern) return;

                isUpdatingPattern = true;
                _selectedBv = value;


                if (_selectedBv != null && !string.IsNullOrEmpty(_selectedBv.Data))
                {
                    UpdatePatternData(_selectedBv.Data, _bvSteps);
                }

                if (!ApplyDirectly && SettingsUpdated != null)
                {
                    BvPatternChanged(null, null);
                }

                // If from the doc, dont trigger the write
                if (_selectedBv != _noBV && _selectedBv != null && !incomingDocChange && ApplyDirectly)
                {
                    _bvPatternDoc.paramValue = _selectedBv.Data;
                }
                NotifyPropertyChanged(() => IsBvSequential);
                NotifyPropertyChanged(() => AllowBvParamChange);
                NotifyPropertyChanged(() => SelectedBvPreset);

                if (!ApplyDirectly && _selectedBv != _noBV)
                {
                    SelectedCombinedPreset = _noCombined;
                }
                isUpdatingPattern = false;
            }
        }

        #endregion

        #region UA
        private ObservableCollection<CtgLibraryPattern> _UaPresets = new ObservableCollection<CtgLibraryPattern>();
        public ObservableCollection<CtgLibraryPattern> UaPresets { get { return _UaPresets; } }

        private ObservableCollection<CtgStep> _uaSteps = new ObservableCollection<CtgStep>();
        public ObservableCollection<CtgStep> UaSteps { get { return _uaSteps; } }

        private int _uaCurrentStep;
        /// <summary>
        /// Same write-through as CombinedCurrentStep, for the UA step doc.
        /// </summary>
        public int UaCurrentStep
        {
            get { return _uaCurrentStep; }
            set
            {
                if (_uaCurrentStep == value)
                    return;
                _uaCurrentStep = value;
                _uaStepDoc.paramValue = value;
                this.NotifyPropertyChanged(() => UaCurrentStep);
            }
        }

        private CtgLibraryPattern _selectedUa;
        /// <summary>
        /// Unlike FHR and BV, a selection not coming from a doc resets the combined preset to None
        /// in either mode. The reset is ignored when this runs inside the combined setter.
        /// </summary>
        public CtgLibraryPattern SelectedUaPreset
        {
            get { return _selectedUa; }
            set
            {
                if (value == null)
                {
                    _selectedUa = _noUA;
                    NotifyPropertyChanged("SelectedUaPreset");
                    return;
                }

                if (value == _selectedUa)
                    return;

                if (isUpdatingPattern) return;

                isUpdatingPattern = true;

                if (!incomingDocChange)
                {
                    SelectedCombinedPreset = _noCombined;
                }
                _selectedUa = value;

                if (_selectedUa != null && _selectedUa != _noUA)
                {
                    UpdatePatternData(_selectedUa.Data, _uaSteps);
                }

                if (!ApplyDirectly && SettingsUpdated != null)
                {
                    UaPatternChanged(null, null);
                    SettingsUpdated();
                }

                // If from the doc, dont trigger the write
                if (_selectedUa != _noUA && _selectedUa != null && !incomingDocChange && ApplyDirectly)
                {
                    _uaPatternDoc.paramValue = _selectedUa.Data;
                }

                NotifyPropertyChanged(() => IsUaSequential);
                NotifyPropertyChanged(() => AllowUaParamChange);
                NotifyPropertyChanged(() => IsInLabor);

                UpdateUaParameters(SelectedUaPreset, UaCurrentStep);
                NotifyPropertyChanged(() => SelectedUaPreset);

                if (!ApplyDirectly && _selectedUa != _noUA)
                {
                    SelectedCombinedPreset = _noCombined;
                }
                isUpdatingPattern = false;
            }
        }

        /// <summary>
        /// Custom UA defers to the combined preset's Id. Example: UA "Not in labor" gives false,
        /// and Custom UA with combined "None" gives true, because "None" differs from "No labor".
        /// </summary>
        public bool IsInLabor
        {
            get
            {
                if (SelectedUaPreset == null) return false;

                // Custom is determined by the selected combined
                if (SelectedUaPreset.Id == "Custom")
                {
                    return SelectedCombinedPreset.Id != "No labor";
                }
                return SelectedUaPreset.Id != "Not in labor";
            }
        }

        /// <summary>
        /// Same gating as the FHR handler. It is also called directly by the SelectedUaTonus
        /// setter, and the snapshot is tagged FHR_UA.
        /// </summary>
        private void UpdateCustomUaParameters(object sender, EventArgs args)
        {
            if (ApplyDirectly || isUpdatingPattern || isUpdatingCombined) return;

            SetCurrentVariables(_customUA, UaParams, CtgPatternEnum.FHR_UA);

            if (!UaPresets.Contains(_customUA))
            {
                UaPresets.Add(_customUA);
            }

            SelectedUaPreset = _customUA;
        }

        private ObservableCollection<object> _uaParams = new ObservableCollection<object>();

        /// <summary>
        /// The baseline is built but kept out of UaParams, so it is reached only through UaTonus
        /// and docs. The add order sets the positions UpdateUaParameters writes to by index.
        /// </summary>
        private void SetupUaParams()
        {
            SetupDouble("Zalrevel.Response.CTG.UA.Baseline", 15, 0, 100, "UaBaseline");
            _uaParams.Add(SetupDouble("Zalrevel.Response.CTG.UA.Offset", 0, 0, 100, "UaOffset"));
            _uaParams.Add(SetupInt("Zalrevel.Response.CTG.UA.Interval", 0, 0, 600, "UaInterval"));
            _uaParams.Add(SetupInt("Zalrevel.Response.CTG.UA.Duration", 0, 0, 240, "UaDuration"));
            _uaParams.Add(SetupDouble("Zalrevel.Response.CTG.UA.ContractionHeight", 0, 0, 150, "UaHeight"));

            foreach (var item in _uaParams)
            {
                (item as CtgBase_VM).PropertyChanged += UpdateCustomUaParameters;
            }
        }


        public ObservableCollection<object> UaParams { get { return _uaParams; } }

        /// <summary>
        /// Looked up in docs on every get. It throws KeyNotFoundException before SetupUaParams has
        /// run.
        /// </summary>
        public CtgDouble_VM UaTonus
        {
            get
            {
                return docs["Zalrevel.Response.CTG.UA.Baseline"].Item3 as CtgDouble_VM;
            }
        }

        private ObservableCollection<CtgUaTonus> _uaTonusValues = new ObservableCollection<CtgUaTonus>();
        public ObservableCollection<CtgUaTonus> UaTonusValues { get { return _uaTonusValues; } }

        private CtgUaTonus _selectedUaTonus;
        /// <summary>
        /// Copies the chosen tonus value into the UA baseline view-model. That change goes through
        /// ParameterPropertyChanged like a user edit. Then the UA Custom snapshot is refreshed when
        /// not in direct mode.
        /// </summary>
        public CtgUaTonus SelectedUaTonus
        {
            get { return _selectedUaTonus; }
            set
            {
                if (value == _selectedUaTonus)
                    return;

                _selectedUaTonus = value;
                if (_selectedUaTonus != null)
                {
                    UaTonus.Value = _selectedUaTonus.Value;
                }
                NotifyPropertyChanged(() => SelectedUaTonus);
                UpdateCustomUaParameters(null, null);
            }
        }

        /// <summary>
        /// Shared Custom tonus entry. Its Value is overwritten each time the baseline matches no
        /// named tonus.
        /// </summary>
        private CtgUaTonus _customTonus;

        #endregion

        #endregion

        #region Setup Trend

        private CtgGUI.Ctg.InstantTrend_VM _fhrTrend;
        public CtgGUI.Ctg.InstantTrend_VM FhrTrend
        {
            get { return _fhrTrend; }
            set
            {
                _fhrTrend = value;
                NotifyPropertyChanged(() => FhrTrend);
            }
        }

        /// <summary>
        /// Each call builds a new trend view-model and shows it in a non-modal dialog closed by the
        /// view-model's RequestClose. The manikin type is read from its doc, with a fixed fallback
        /// when that doc is null.
        /// </summary>
        public void SetupExecute()
        {
            FhrTrend = new CtgGUI.Ctg.InstantTrend_VM(Zalrevel.ScenarioFileLib.Enumerations.AllResponsesEnum.RESPONSET_CtgFhrHistory,
                (Zalrevel.ManikinCapabilitiesLib.Enumerations.ManikinNameEnum)(manikinTypeAsInt?.paramValue ?? 100));
            var dlg = WindowManager.CreateOldStyleDialog(FhrTrend, false);
            FhrTrend.RequestClose += () => { dlg.Close(); };
            dlg.Show();
        }

        public ICommand SetupCmd
        {
            get
            {
                // A new RelayCommand is created on every get of SetupCmd.
                return new Lleap.Ui.Base.Tools.RelayCommand(o => { SetupExecute(); });
            }
        }
        #endregion

        /// <summary>
        /// Pushes the local selections to the docs. The combined preset's XML wins when one is
        /// chosen. Otherwise each chosen individual preset's XML and the BV values are written.
        /// Finally the UA baseline view-model is re-assigned from the selected tonus.
        /// </summary>
        public void ApplySelections ()
        {
            if(_selectedCombined != null && _selectedCombined != _noCombined)
            {
                _combinedPatternDoc.paramValue = _selectedCombined.Data;
            } else
            {
                if (_selectedFhr != null && _selectedFhr != _noFHR)
                {
                    _fhrPatternDoc.paramValue = _selectedFhr.Data;
                }
                if (_selectedBv != null && _selectedBv != _noBV)
                {
                    _bvPatternDoc.paramValue = _selectedBv.Data;
                }
                if (_selectedUa != null && _selectedUa != _noUA)
                {
                    _uaPatternDoc.paramValue = _selectedUa.Data;
                }

                foreach(var item in _bvParams)
                {
                    if ( item is CtgDouble_VM)
                    {
                        (docs[(item as CtgDouble_VM).Id].Item2 as ParameterDocValue<double>).paramValue = (item as CtgDouble_VM).Value;
                    }
                    if (item is CtgInt_VM)
                    {
                        (docs[(item as CtgInt_VM).Id].Item2 as ParameterDocValue<double>).paramValue = (item as CtgInt_VM).Value;
                    }
                }
            }
            UaTonus.Value = SelectedUaTonus.Value;
        }

        /// <summary>
        /// The setter notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                NotifyPropertyChanged(() => IsEnabled);
            }
        }

        private bool _isEnabled = true;
        #region pattern updates for apply directly
        /// <summary>
        /// Turns the current view-model values into the preset's first phase, one param per
        /// view-model with Value written in invariant culture, and then re-serializes Data.
        /// Example: LTVGain 5 and LTVFreq 0.05 become params "5" and "0.05". Any other phases are
        /// left as they were.
        /// </summary>
        private void SetCurrentVariables(CtgLibraryPattern current, ObservableCollection<object> ctgParams, CtgPatternEnum patternType)
        {
            // A null preset falls back to the current selection for the given type. Types other
            // than the three listed leave it null.
            if (current == null)
            {
                switch (patternType)
                {
                    case CtgPatternEnum.FHR:
                        current = SelectedFhrPreset;
                        break;
                    case CtgPatternEnum.FHR_BV:
                        current = SelectedBvPreset;
                        break;
                    case CtgPatternEnum.FHR_UA:
                        current = SelectedUaPreset;
                        break;
                    default:
                        break;
                }
            }

            if (current.Pattern == null)
            {
                current.Pattern = new CtgPatternType();
            }
            if (current.Pattern.PhaseCol.Count == 0)
            {
                current.Pattern.PhaseCol.Add(new CtgPhase());
            }

            CtgPhase phase = current.Pattern.PhaseCol[0];
            // The phase is cleared before the count check. With no view-models the phase ends up
            // empty while Data keeps its old XML.
            phase.ParamCol.Clear();
            if (ctgParams.Count > 0)
            {
                current.Pattern.Id = current.Id;
                current.Pattern.Type = patternType;

                foreach (var item in ctgParams)
                {
                    if (item is CtgInt_VM)
                    {
                        CtgParam param = new CtgParam();
                        param.Id = (item as CtgInt_VM).ModelId;
                        param.PrimitiveValue = (item as CtgInt_VM).Value.ToString(CultureInfo.InvariantCulture) ?? "";
                        phase.ParamCol.Add(param);
                    }
                    else if (item is CtgDouble_VM)
                    {
                        CtgParam param = new CtgParam();
                        param.Id = (item as CtgDouble_VM).ModelId;
                        param.PrimitiveValue = (item as CtgDouble_VM).Value.ToString(CultureInfo.InvariantCulture) ?? "";
                        phase.ParamCol.Add(param);
                    }
                }

                current.Data = current.Pattern.ToXml();
            }
        }
        #endregion

    }
}
