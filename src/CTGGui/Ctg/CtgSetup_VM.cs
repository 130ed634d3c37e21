/*
 * Backs a setup dialog in which the user picks one setup kind: combined presets, individual
 * FHR/BV/UA presets, or a custom setup, which is only offered outside sim-designer mode. The
 * selected kind drives a live preview. Preset lists are rebuilt from three XML sources (server,
 * simulation, local) whenever any of them changes. Assigning the pattern properties selects the
 * matching preset, so existing settings show up when the dialog opens. Apply writes the chosen
 * preset XML back into those properties and raises ApplyPresetsCallback with the selected setup's
 * patterns and the live values. OK applies and then requests close; Cancel only requests close.
 * Any selection or setup change rebuilds the preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Zalrevel.ScenarioFileLib;
using System.Windows;
using System.Windows.Input;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;
using SapsCommonResources;
using System.IO;

namespace CtgGUI.Ctg
{
    public class CtgSetup_VM : CtgBase_VM
	{
		#region Constructors
		/// <summary>
		/// In sim-designer mode the custom setup is not offered, and neither the live data nor the
		/// custom setup has its change event wired.
		/// </summary>
		public CtgSetup_VM(string title, bool _IsSimDesigner = false)
		{
            IsSimDesigner = _IsSimDesigner;
			try
			{
				Title = title;
				if (!IsSimDesigner)
				{
					_liveData.IsSelected = false;  // Default setting is that nothing is selected.
				}
				SetupTypes.Add(_combinedPresets);
				SetupTypes.Add(_individualPresets);
				if (!IsSimDesigner)
				{
					SetupTypes.Add(_customSetup);
				}

				if (!IsSimDesigner)
				{
					_liveData.SetupChanged += new Action(SetupChanged);
				}
				_combinedPresets.SetupChanged += new Action(SetupChanged);
				_individualPresets.SetupChanged += new Action(SetupChanged);
				if (!IsSimDesigner)
				{
					_customSetup.SetupChanged += new Action(SetupChanged);
				}
				// Selects individual presets as the starting choice. _selectedSetup is still null
				// here, so nothing is deselected, and the SelectedSetup setter runs SetupChanged
				// to build the first preview.
				_individualPresets.IsSelected = true;
				SelectedSetup = _individualPresets;
			}
			catch (Exception)
			{
				// A failure is only written to the console, so the object can be left with some
				// setups or handlers missing.
				Console.WriteLine("Error while creating CtgSetup_VM");
			}
		}

		/// <summary>
		/// The chained constructor runs first, so all setups exist before the patterns load.
		/// Geometry is assigned before the three pattern sources because LoadPresetsXml passes it
		/// to each preset in sim-designer mode. Each pattern setter reloads every list, so loading
		/// can happen up to three times here.
		/// </summary>
		public CtgSetup_VM(string title, CtgEditorConfig ctgEditorConfig)
			: this(title, ctgEditorConfig.IsSimdesigner)
		{
			ClientHeight = ctgEditorConfig.Height;
			ClientWidth = ctgEditorConfig.Width;
			ClientLeft = ctgEditorConfig.Left;
			ClientTop = ctgEditorConfig.Top;
			LocalPatterns = ctgEditorConfig.LocalPatterns;
			LocalPatternFolder = ctgEditorConfig.GetLocalPatternFolder();
			ServerPatterns = ctgEditorConfig.ServerPatterns;
			SimulationPatterns = ctgEditorConfig.GetSimulationPatterns();
		}
        #endregion


		/// <summary>
		/// Raised by OKExecute and Cancel after IsCancelled has been set, so a handler can read the
		/// outcome.
		/// </summary>
		public event Action RequestClose;
		private void NotifyRequestClose()
		{
			if (RequestClose != null)
				RequestClose();
		}

        /// <summary>
        /// Receives the selected setup's pattern list and the live values dictionary.
        /// </summary>
        public event Action<List<string>, Dictionary<string, string>> ApplyPresetsCallback;
        private void NotifyApplyPresetsCallback(List<string> presets, Dictionary<string, string> values)
        {
            if (ApplyPresetsCallback != null)
                ApplyPresetsCallback(presets, values);
        }

        #region Data
        /// <summary>
        /// The four setup objects are created once and kept for the dialog's lifetime. The live
        /// data is exposed through Live but is never added to SetupTypes.
        /// </summary>
        private CtgSetupLive_VM _liveData = new CtgSetupLive_VM();
		private CtgSetupCombined_VM _combinedPresets = new CtgSetupCombined_VM();
		private CtgSetupIndividual_VM _individualPresets = new CtgSetupIndividual_VM();
		private CtgSetupCustom_VM _customSetup = new CtgSetupCustom_VM();

		private double clientWidth;
		private double clientHeight;
		private double clientLeft;
		private double clientTop;

		/// <summary>
		/// The choices offered, in the order combined, individual and then custom when present.
		/// </summary>
		private ObservableCollection<CtgSetupBase_VM> _setupTypes = new ObservableCollection<CtgSetupBase_VM>();

		private string _localPatternFolder;
		private string _localPatterns;
		private string _simulationPatterns;
		private string _serverPatterns;

		private CtgPreviewMonitor_VM _preview = new CtgPreviewMonitor_VM();

		/// <summary>
		/// Stays null only until the constructor selects individual presets; the setter never
		/// accepts null.
		/// </summary>
		private CtgSetupBase_VM _selectedSetup = null;
        private bool isCancelled;
		private bool isSimDesigner;
		private Visibility isVisible;
        #endregion Data

		#region Setup dialog interface properties
		public double ClientWidth
		{
			get { return clientWidth; }
			set
			{
                if (clientWidth == value)
                    return;
				clientWidth = value;
				NotifyPropertyChanged(() => ClientWidth);
			}
		}
		public double ClientHeight
		{
			get { return clientHeight; }
			set
			{
                if (clientHeight == value)
                    return;
				clientHeight = value;
				NotifyPropertyChanged(() => ClientHeight);
			}
		}
		public double ClientLeft
		{
			get { return clientLeft; }
			set
			{
                if (clientLeft == value)
                    return;
				clientLeft = value;
				NotifyPropertyChanged(() => ClientLeft);
			}
		}
		public double ClientTop
		{
			get { return clientTop; }
			set
			{
                if (clientTop == value)
                    return;
				clientTop = value;
				NotifyPropertyChanged(() => ClientTop);
			}
		}

		/// <summary>
		/// Cannot be read from outside. It is only the folder where ManagePresetsExecute writes
		/// CtgPresets.xml.
		/// </summary>
		public string LocalPatternFolder
		{
			private get { return _localPatternFolder; }
			set
			{
				if (_localPatternFolder == value)
					return;
				_localPatternFolder = value;
			}
		}

		/// <summary>
		/// Each of the three pattern sources triggers a full clear and reload of all preset lists
		/// when it changes.
		/// </summary>
		public string LocalPatterns
		{
			get { return _localPatterns; }
			set
			{
				if (_localPatterns == value)
					return;
				_localPatterns = value;
				LoadPatterns();
			}
		}

		public string SimulationPatterns
		{
			get { return _simulationPatterns; }
			set
			{
				if (_simulationPatterns == value)
					return;
				_simulationPatterns = value;
				LoadPatterns();
			}
		}

		public string ServerPatterns
		{
			get { return _serverPatterns; }
			set
			{
				if (_serverPatterns == value)
					return;
				_serverPatterns = value;
				LoadPatterns();
			}
		}

		public ObservableCollection<CtgSetupBase_VM> SetupTypes
		{
			get { return _setupTypes; }
		}

		/// <summary>
		/// Null and the current value are ignored. Otherwise the old setup is deselected, the new
		/// one is selected and announced, and the preview is rebuilt.
		/// </summary>
		public CtgSetupBase_VM SelectedSetup
		{
			get { return _selectedSetup; }
			set {
				if (value == null)
					return;

                if (_selectedSetup == value)
                    return;

				if (_selectedSetup != null)
                	_selectedSetup.IsSelected = false;
                _selectedSetup = value;
                _selectedSetup.IsSelected = true;
                NotifyPropertyChanged("SelectedSetup");
                SetupChanged();
            }
		}

		public CtgSetupLive_VM Live
		{
            get { return _liveData; }
		}

		public CtgPreviewMonitor_VM Preview
		{
			get { return _preview; }
		}

		string _combinedPattern = "";
		string _fhrPattern = "";
		string _bvPattern = "";
		string _uaPattern = "";

		/// <summary>
		/// A non-empty value selects the matching combined preset. If no preset matches, the XML is
		/// treated as a custom setup and handed to _customSetup. An empty value is only stored and
		/// changes no selection.
		/// </summary>
		public string CombinedPattern
		{
			get { return _combinedPattern; }
			set
			{
                if (_combinedPattern == value)
                    return;
    			_combinedPattern = value;
				if (value != "")
				{
                    _combinedPresets.SelectPreset(value);
					if (_combinedPresets.SelectedPreset != null)
					{
						_combinedPresets.IsSelected = true;
						_individualPresets.IsSelected = false;
						_customSetup.IsSelected = false;
                        SelectedSetup = _combinedPresets;
                    }
					else
					{
						_combinedPresets.IsSelected = false;
						_individualPresets.IsSelected = false;
						_customSetup.IsSelected = true;
                        SelectedSetup = _customSetup;
                        _customSetup.XML = value;
                    }
				}
			}
		}

		/// <summary>
		/// IsSelected on the individual presets tracks only the last non-empty FHR, BV or UA
		/// assignment. For example, a matching FHR sets it true, then a BV with no match sets it
		/// false again, while SelectedSetup stays on the individual presets.
		/// </summary>
		public string FHRPattern
		{
			get { return _fhrPattern; }
			set
			{
                if (_fhrPattern == value)
                    return;
                _fhrPattern = value;
				if (value != "")
				{
					_individualPresets.FHR.SelectPreset(value);
					_individualPresets.IsSelected = (_individualPresets.FHR.SelectedPreset != null);
					if (_individualPresets.FHR.SelectedPreset != null)
					{
                        SelectedSetup = _individualPresets;
					}
				}
			}
		}

		public string BVPattern
		{
			get { return _bvPattern; }
			set
			{
                if (_bvPattern == value)
                    return;
                _bvPattern = value;
				if (value != "")
				{
					_individualPresets.BV.SelectPreset(value);
					_individualPresets.IsSelected = (_individualPresets.BV.SelectedPreset != null);
					if (_individualPresets.BV.SelectedPreset != null)
					{
                        SelectedSetup = _individualPresets;
					}
				}
			}
		}

		public string UAPattern
		{
			get { return _uaPattern; }
			set
			{
                if (_uaPattern == value)
                    return;
                _uaPattern = value;
				if (value != "")
				{
					_individualPresets.UA.SelectPreset(value);
					_individualPresets.IsSelected = (_individualPresets.UA.SelectedPreset != null);
					if (_individualPresets.UA.SelectedPreset != null)
					{
                        SelectedSetup = _individualPresets;
					}
				}
			}
		}

        /// <summary>
        /// Opens the preset manager as a modal dialog. Sim-designer mode gets a resizable tool
        /// window at the stored geometry; otherwise an old-style dialog is used.
        /// </summary>
        void ManagePresetsExecute()
        {
			CtgManagePresets_VM vm;
			IDialog dlg;	//reference to this window on the part of the view model
			if (IsSimDesigner)
			{
				vm = new CtgManagePresets_VM(LocalPatterns, ServerPatterns, SimulationPatterns,
					ClientLeft, ClientTop, ClientWidth, ClientHeight, 3000, IsSimDesigner, false);
				dlg = WindowManager.CreateCustomDialog(vm, Translator.gettextTranslate("Manage Presets", false),
					  ClientLeft, ClientTop, ClientWidth, ClientHeight, WindowStyle.ToolWindow, WindowState.Normal, WindowStartupLocation.Manual, ResizeMode.CanResize, false);
			}
			else
			{
				vm = new CtgManagePresets_VM(LocalPatterns, ServerPatterns, SimulationPatterns, 500, false, false);
				dlg = WindowManager.CreateOldStyleDialog(vm, true, false);
			}
			vm.DisplayRegion = Preview.CtgDisplay.DisplayRegion;
			// Registered before ShowDialog, which blocks until the dialog closes. Edited local
			// patterns are stored in the field directly, skipping the setter, then written to
			// CtgPresets.xml and reloaded once.
			vm.RequestClose += () =>
			{
				if (!vm.LocalPatterns.Equals(_localPatterns))
				{
					_localPatterns = vm.LocalPatterns;
					File.WriteAllText(LocalPatternFolder + "/CtgPresets.xml", _localPatterns);
					LoadPatterns();
				}
				dlg.Close();
			};
            dlg.ShowDialog();
		}

        /// <summary>
        /// Each read of this property builds a new RelayCommand.
        /// </summary>
        public ICommand ManagePresetsCommand
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        ManagePresetsExecute();
                    });
            }
        }

        /// <summary>
        /// Writes the chosen XML into the pattern properties and clears the others. Combined and
        /// custom clear all three individual patterns; individual clears the combined one. Because
        /// the non-empty setters run SelectPreset again, this can also move SelectedSetup. When the
        /// combined presets have no selected preset, nothing is assigned.
        /// </summary>
        void ApplyExecute()
        {
            if (_combinedPresets.IsSelected)
            {
				if (_combinedPresets.SelectedPreset != null)
				{
					if (_combinedPresets.SelectedPreset != null)
					{
						CombinedPattern = _combinedPresets.SelectedPreset.XML;
					}
					else
					{
						CombinedPattern = "";
					}
					FHRPattern = "";
					BVPattern = "";
					UAPattern = "";
				}
            }
            else if (_individualPresets.IsSelected)
            {
                CombinedPattern = "";
                if (_individualPresets.FHR.SelectedPreset != null)
                {
                    FHRPattern = _individualPresets.FHR.SelectedPreset.XML;
                }
                else
                {
                    FHRPattern = "";
                }
                if (_individualPresets.BV.SelectedPreset != null)
                {
                    BVPattern = _individualPresets.BV.SelectedPreset.XML;
                }
                else
                {
                    BVPattern = "";
                }
                if (_individualPresets.UA.SelectedPreset != null)
                {
                    UAPattern = _individualPresets.UA.SelectedPreset.XML;
                }
                else
                {
                    UAPattern = "";
                }
            }
            else if (_customSetup.IsSelected)
            {
                CombinedPattern = _customSetup.XML;
                FHRPattern = "";
                BVPattern = "";
                UAPattern = "";
            }

            // The callback gets the patterns from SelectedSetup itself, not the strings assigned
            // above.
            List<string> patterns = SelectedSetup.GetPatterns();

            NotifyApplyPresetsCallback(patterns, Live.GetValues());
        }

        public ICommand ApplyCommand
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        ApplyExecute();
                    });
            }
        }

        /// <summary>
        /// Clears IsCancelled before applying, so close listeners see a confirmed result.
        /// </summary>
        void OKExecute()
        {
            IsCancelled = false;
            ApplyExecute();
			NotifyRequestClose();
        }

        public ICommand OKCommand
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        OKExecute();
                    });
            }
        }

        void Cancel()
        {
            IsCancelled = true;
			NotifyRequestClose();
        }

        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        Cancel();
                    });
            }
        }

        /// <summary>
        /// False until Cancel runs. Only OKExecute and Cancel change it.
        /// </summary>
        public bool IsCancelled
        {
            get { return isCancelled; }
            private set
            {
                if (isCancelled == value)
                    return;
                isCancelled = value;
            }
        }

        /// <summary>
        /// Changing the mode also sets IsVisible, collapsing it in sim-designer mode.
        /// </summary>
        public bool IsSimDesigner
        {
			get { return isSimDesigner; }
			private set
			{
				if (isSimDesigner == value)
					return;
				isSimDesigner = value;
				IsVisible = isSimDesigner ? Visibility.Collapsed : Visibility.Visible;
				NotifyPropertyChanged(() => IsSimDesigner);
			}
        }

		public Visibility IsVisible
		{
            get { return isVisible; }
			set
			{
				if (isVisible == value)
					return;
				isVisible = value;
				NotifyPropertyChanged(() => IsVisible);
			}
		}

        /// <summary>
        /// Write-only. The string must name a CtgDisplayRegion member; otherwise Enum.Parse throws.
        /// </summary>
        public string DisplayRegion
        {

            set
            {
               Preview.CtgDisplay.DisplayRegion = (CtgDisplayRegion)Enum.Parse(typeof(CtgDisplayRegion), value);
            }
        }

        #endregion

        #region Setup:LoadPatterns

        void Clear()
		{
			_combinedPresets.Presets.Clear();
			_individualPresets.FHR.Presets.Clear();
			_individualPresets.BV.Presets.Clear();
			_individualPresets.UA.Presets.Clear();
		}

		/// <summary>
		/// Sources load in the order server, simulation, local. AddPreset drops any preset equal to
		/// one already listed, so a duplicate keeps its earlier source. Each list is then sorted.
		/// </summary>
		void LoadPatterns()
		{
			Clear();
			LoadPresetsXml(ServerPatterns, CtgPresetSource.Server);
			LoadPresetsXml(SimulationPatterns, CtgPresetSource.Simulation);
			LoadPresetsXml(LocalPatterns, CtgPresetSource.Local);
			_combinedPresets.Sort();
			_individualPresets.FHR.Sort();
			_individualPresets.BV.Sort();
			_individualPresets.UA.Sort();
		}
        #endregion

        /// <summary>
        /// Linear scan with IsEqual, so duplicates are dropped rather than replaced.
        /// </summary>
        void AddPreset(ObservableCollection<CtgPattern_VM> presetsList, CtgPattern_VM newPreset)
        {
			foreach (var p in presetsList)
				if (p.IsEqual(newPreset))
					return;

            presetsList.Add(newPreset);
        }

        /// <summary>
        /// Each parsed pattern is tagged with a Source parameter before its view model is built. A
        /// pattern that is none of the four kinds is skipped. An exception stops the rest of this
        /// source, but presets already added stay.
        /// </summary>
        void LoadPresetsXml(string presetsXML, CtgPresetSource source)
        {
			if (presetsXML == null || presetsXML == "")
                return;

			try
			{
				CtgPatterns patterns = new CtgPatterns();
				patterns.FromXml(presetsXML);

				foreach( CtgPatternType pattern in patterns.PatternCol )
				{
					CtgParam param = new CtgParam();
					param.Id = "Source";
					param.PrimitiveValue = source.ToString();
					pattern.ParamCol.Add(param);

					CtgPattern_VM preset = new CtgPattern_VM(pattern, source, IsSimDesigner);
					if (IsSimDesigner)
						preset.SetDialogSize(ClientLeft, ClientTop, ClientWidth, ClientHeight);

                    if (preset.IsCombined)
						AddPreset(_combinedPresets.Presets, preset);
					else if (preset.IsFHR)
						AddPreset(_individualPresets.FHR.Presets, preset);
					else if (preset.IsBV)
						AddPreset(_individualPresets.BV.Presets, preset);
					else if (preset.IsUA)
						AddPreset(_individualPresets.UA.Presets, preset);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to load preset");
				NetDataLib.ClientWarningManager.get().reportException(ex);
			}
		}

		/// <summary>
		/// The same dictionary is passed to all four setups, including those not offered in
		/// sim-designer mode.
		/// </summary>
		public void SetValues(Dictionary<string, string> values)
		{
            _liveData.SetValues(values);
			_combinedPresets.SetValues(values);
			_individualPresets.SetValues(values);
			_customSetup.SetValues(values);
		}

		/// <summary>
		/// Rebuilds the preview from the current live values and the selected setup's preview
		/// patterns and length, then resets the scroll offset and turns steps off. It does nothing
		/// while SelectedSetup is null, which covers change events raised before the constructor
		/// selects a setup.
		/// </summary>
		void SetupChanged()
		{
            if (SelectedSetup != null)
			{
                var values = Live.GetValues();
                var patterns = SelectedSetup.GetPreviewPatterns();
                var previewLength = SelectedSetup.GetPreviewLength();
				Preview.ApplyPreviewPatterns(patterns, values, previewLength);
                Preview.CtgDisplay.Offset = 0;
                Preview.CtgDisplay.ShowSteps = false;
            }
        }
    }
}
