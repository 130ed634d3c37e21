/*
 * View model for one phase of a CTG pattern: it keeps editable parameters, sorted into groups for
 * FHR baseline, FHR pattern, BV, UA baseline, UA pattern and delivery, and converts them to and
 * from a CtgPhase. InitParameters creates each parameter, files it by id in _presetParameters and
 * adds it to its group. Change events from parameters and groups all go through
 * ParameterPropertyChanged, which raises PhaseChanged. The Obj getter writes out only the groups
 * marked as included; its setter applies a stored phase's values, marks groups included from the
 * ids it finds, then works out which entries are selected. The duration setters keep MinDuration
 * no greater than MaxDuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Zalrevel.ScenarioFileLib;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;

namespace CtgGUI.Ctg
{
	/// <summary>
	/// Bindable phase editor; every lookup by id depends on InitParameters having run in the
	/// constructor.
	/// </summary>
	public class CtgPatternPhase_VM : PropertyChangedBase
	{
		/// <summary>
		/// Raised on duration changes and on Value, ValueString or IsEnabled changes of any
		/// parameter or group that is subscribed.
		/// </summary>
		public event Action PhaseChanged;

		/// <summary>
		/// The null check lets the event be raised with no subscribers.
		/// </summary>
		private void NotifyPhaseChanged()
		{
			if (PhaseChanged != null)
				PhaseChanged();
		}


		/// <summary>
		/// Backing fields; the setters below keep _minDuration &lt;= _maxDuration.
		/// </summary>
		private int _minDuration;
		private int _maxDuration;

		/// <summary>
		/// Parameter view models keyed by id; Obj, PreviewObj, SetValue and the accessors read from
		/// here, and a duplicate id passed to an Add method makes Dictionary.Add throw.
		/// </summary>
		private Dictionary<string, CtgParameter_VM> _presetParameters = new Dictionary<string, CtgParameter_VM>();
		private bool _showOffsets = true;

		private ObservableCollection<CtgPatternGroup_VM> _groups = new ObservableCollection<CtgPatternGroup_VM>();

		/// <summary>
		/// Created once per instance and filled by InitParameters; the groups themselves are never
		/// replaced.
		/// </summary>
		private CtgPatternGroup_VM _fhrBaseline = new CtgPatternGroup_VM("Zalrevel.Response.CTG.FHR.Baseline", false);
		private CtgPatternGroup_VM _FHR = new CtgPatternGroup_VM("Zalrevel.Response.CTG.FHR.Pattern");
		private CtgPatternGroup_VM _BV = new CtgPatternGroup_VM("Zalrevel.Response.CTG.BV.Pattern", true);
		private CtgPatternGroup_VM _uaBaseline = new CtgPatternGroup_VM("Zalrevel.Response.CTG.UA.Baseline", false);
		private CtgPatternGroup_VM _UA = new CtgPatternGroup_VM("Zalrevel.Response.CTG.UA.Pattern");
		private CtgPatternGroup_VM _Delivery = new CtgPatternGroup_VM("FHR_Delivery");

		/// <summary>
		/// _showOffsets must be set before InitParameters, which copies it into the offset
		/// parameters' IsVisible.
		/// </summary>
		public CtgPatternPhase_VM(bool showOffsets)
		{
			_showOffsets = showOffsets;
			
			InitParameters();
			// Both durations are still 0 here, so the setter returns at once and the phase starts
			// fixed at 0.
			IsFixedDuration = true;

			// Delivery after 5 contractions is only a default; while NoDelivery is true the Obj
			// getter writes no delivery values.
			DeliverInXContractions = 5;
			NoDelivery = true;
		}

		/// <summary>
		/// _showOffsets keeps its initial true, so both offset parameters start visible.
		/// </summary>
		public CtgPatternPhase_VM()
		{
			InitParameters();			
			IsFixedDuration = true;

			DeliverInXContractions = 5;
			NoDelivery = true;
		}

		/// <summary>
		/// InitParameters must run before Obj is assigned, because the setter looks up every id in
		/// _presetParameters; the delivery defaults are set first so values stored in the phase can
		/// override them.
		/// </summary>
		public CtgPatternPhase_VM(CtgPhase phase)
		{
			InitParameters();

			DeliverInXContractions = 5;
			NoDelivery = true;
			ContinuousPushing = false;

			Obj = phase;
		}


		/// <summary>
		/// Ids with no registered parameter are ignored, and any exception while assigning
		/// ValueString is reported and swallowed, so loading carries on with the next parameter.
		/// The change notice uses the id as the property name, which matches FhrOffset and FhrAcc.
		/// </summary>
		void SetValue(string id, string value)
		{
			try
			{
				if (_presetParameters.ContainsKey(id))
				{
					_presetParameters[id].ValueString = value;
					NotifyPropertyChanged(id);
				}
			}
			catch (Exception ex) { NetDataLib.ClientWarningManager.get().reportException(ex); }
		}

		/// <summary>
		/// Overload with a step, used for the two baselines. For "AutomaticUA" and "FhrCustomDecel"
		/// the new parameter goes into that group's SubParams, so the group must already exist
		/// through AddGroup or the lookup throws.
		/// </summary>
		void AddDouble(string name, double defaultValue, double min, double max, double step, string addTo)
		{
			CtgParameterDouble_VM param = new CtgParameterDouble_VM(name, defaultValue, min, max, step);

			param.PropertyChanged += ParameterPropertyChanged;

			if (addTo == "FHR" || addTo == "FhrBaseline" || addTo == "AutomaticUA" || addTo == "BV" || addTo == "UA" || addTo == "UaBaseline" || addTo == "Delivery")
				_presetParameters.Add(name, param);

			

			if (addTo == "FHR")
				_FHR.Parameters.Add(param);
			else if (addTo == "FhrBaseline")
				_fhrBaseline.Parameters.Add(param);
			else if (addTo == "UaBaseline")
				_uaBaseline.Parameters.Add(param);
			else if (addTo == "BV")
				_BV.Parameters.Add(param);
			else if (addTo == "UA")
				_UA.Parameters.Add(param);
			else if (addTo == "AutomaticUA")
				((_presetParameters["AutomaticUA"]) as CtgParameterGroup_VM).SubParams.Add(param);
			else if (addTo == "Delivery")
				_Delivery.Parameters.Add(param);
			else if (addTo == "FhrCustomDecel")
				((_presetParameters["FhrCustomDecel"]) as CtgParameterGroup_VM).SubParams.Add(param);
		}
		/// <summary>
		/// Overload without a step, used for most parameters; here custom-decel sub-parameters are
		/// also registered by name, which Obj relies on when reading them back.
		/// </summary>
		void AddDouble(string name, double defaultValue, double min, double max, string addTo)
		{
			CtgParameterDouble_VM param = new CtgParameterDouble_VM(name, defaultValue, min, max);

			param.PropertyChanged += ParameterPropertyChanged;

			if (addTo == "FhrBaseline" || addTo == "AutomaticUA" || addTo == "FHR" || addTo == "BV" || addTo == "UA" || addTo == "UaBaseline" || addTo == "Delivery" || addTo == "FhrCustomDecel")
				_presetParameters.Add(name, param);

			if (addTo == "FHR")
				_FHR.Parameters.Add(param);
			else if (addTo == "FhrBaseline")
				_fhrBaseline.Parameters.Add(param);
			else if (addTo == "BV")
				_BV.Parameters.Add(param);
			else if (addTo == "UA")
				_UA.Parameters.Add(param);
			else if (addTo == "UaBaseline")
				_uaBaseline.Parameters.Add(param);
			else if (addTo == "AutomaticUA")
				((_presetParameters["AutomaticUA"]) as CtgParameterGroup_VM).SubParams.Add(param);
			else if (addTo == "Delivery")
				_Delivery.Parameters.Add(param);
			else if (addTo == "FhrCustomDecel")
				((_presetParameters["FhrCustomDecel"]) as CtgParameterGroup_VM).SubParams.Add(param);
		}

		/// <summary>
		/// Only FhrSinusoid is created this way; a bool parameter gets the same change subscription
		/// as the doubles.
		/// </summary>
		void AddBool(string name, bool defaultValue, string addTo)
		{
			CtgParameterBool_VM param = new CtgParameterBool_VM(name, defaultValue);

			param.PropertyChanged += ParameterPropertyChanged;
			if (addTo == "FHR" || addTo == "BV" || addTo == "UA" || addTo == "AutomaticUA" || addTo == "FhrCustomDecel" || addTo == "Delivery")
				_presetParameters.Add(name, param);

			if (addTo == "FHR")
				_FHR.Parameters.Add(param);
			else if (addTo == "BV")
				_BV.Parameters.Add(param);
			else if (addTo == "UA")
				_UA.Parameters.Add(param);
			else if (addTo == "AutomaticUA")
				((_presetParameters["AutomaticUA"]) as CtgParameterGroup_VM).SubParams.Add(param);
			else if (addTo == "Delivery")
				_Delivery.Parameters.Add(param);
			else if (addTo == "FhrCustomDecel")
				((_presetParameters["FhrCustomDecel"]) as CtgParameterGroup_VM).SubParams.Add(param);
		}

		/// <summary>
		/// Groups are registered by name so later sub-parameter adds and the Obj setter can find
		/// them; they are not subscribed to ParameterPropertyChanged.
		/// </summary>
		void AddGroup(string name, string title, string addTo)
		{
			CtgParameterGroup_VM param = new CtgParameterGroup_VM(name, title);
			
			if (addTo == "FHR" || addTo == "BV" || addTo == "UA")
				_presetParameters.Add(name, param);

			if (addTo == "FHR")
				_FHR.Parameters.Add(param);
			else if (addTo == "BV")
				_BV.Parameters.Add(param);
			else if (addTo == "UA")
				_UA.Parameters.Add(param);
		}

		/// <summary>
		/// Order matters: each group is added before its sub-parameters, and each offset's
		/// visibility is set right after it is created.
		/// </summary>
		void InitParameters()
		{
			AddDouble("FhrOffset", 0.0, -100, 100, "FHR");
			_presetParameters["FhrOffset"].IsVisible = _showOffsets;
			AddDouble("FhrAcc", 0.0, 0, 1, "FHR");
			AddDouble("FhrEarlyDecel", 0.0, 0, 1, "FHR");
			AddDouble("FhrLateDecel", 0.0, 0, 1, "FHR");
			AddDouble("FhrVariableDecel", 0.0, 0, 1, "FHR");
			AddDouble("FhrSynchedDecel", 0.0, 0, 1, "FHR");
			AddGroup("FhrCustomDecel", "FhrCustomDecelTitle", "FHR");
			AddDouble("FhrCustomDecelDepth", 0.0, 0, 1, "FhrCustomDecel");
			AddDouble("FhrCustomDecelPreTime", 0.0, 0, 1, "FhrCustomDecel");
			AddDouble("FhrCustomDecelDecTime", 0, 0, 3, "FhrCustomDecel");
			AddDouble("FhrCustomDecelDuration", 1.0, 0, 3, "FhrCustomDecel");
			AddDouble("FhrCustomDecelAccTime", 0, 0, 3, "FhrCustomDecel");
			AddDouble("FhrCustomDecelSlope", 0, -1, 1, "FhrCustomDecel");
			AddDouble("FhrCustomDecelSmooth", 0.1, 0, 1, "FhrCustomDecel");
			AddBool("FhrSinusoid", false, "FHR");

			AddDouble("LTVGain", 0.0, 0, 15, "BV");
			AddDouble("LTVFreq", 0.05, 0.05, 0.5, "BV");
			AddDouble("STVGain", 0.0, 0, 15, "BV");

			AddDouble("UaOffset", 0.0, 0, 100, "UA");
			_presetParameters["UaOffset"].IsVisible = _showOffsets;
			AddGroup("AutomaticUA", "AutomaticUATitle", "UA");
			AddDouble("UaInterval", 60, 60, 600, "AutomaticUA");
			AddDouble("UaDuration", 0.0, 0, 240, "AutomaticUA");
			AddDouble("UaHeight", 0.0, 0.0, 150.0, "AutomaticUA");

			// Baselines use step overloads, e.g. FhrBaseline starts at 140 within 0 to 200 in
			// steps of 5.
			AddDouble("FhrBaseline", 140.0, 0, 200, 5, "FhrBaseline");
			AddDouble("UaBaseline", 15, 0, 100, 1, "UaBaseline");

			
			// Groups lists FhrBaseline, FHR, BV, UA and Delivery in that order.
			_groups.Add(FhrBaseline);
			_groups.Add(FHR);
			_groups.Add(BV);
			_groups.Add(UA);
			_groups.Add(Delivery);

			// Parameters[0] is FhrOffset for FHR and UaOffset for UA, so the offsets start
			// selected; the Obj setter clears these before loading.
			_FHR.Parameters[0].IsSelected = true;
			_UA.Parameters[0].IsSelected = true;
			// Group changes, such as IsEnabled, are routed to the same handler as parameter
			// changes.
			_fhrBaseline.PropertyChanged += ParameterPropertyChanged;
			_FHR.PropertyChanged += ParameterPropertyChanged;
			_BV.PropertyChanged += ParameterPropertyChanged;
			_UA.PropertyChanged += ParameterPropertyChanged;
			_Delivery.PropertyChanged += ParameterPropertyChanged;
		}

		/// <summary>
		/// Only Value, ValueString and IsEnabled count as phase changes; other names such as
		/// IsSelected or IsVisible are ignored.
		/// </summary>
		void ParameterPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Value" || e.PropertyName == "ValueString")
				NotifyPhaseChanged();
			
			if (e.PropertyName == "IsEnabled")
				NotifyPhaseChanged();
		}

		#region props
		/// <summary>
		/// Changes only the visibility of FhrOffset and UaOffset and raises no change notification
		/// of its own.
		/// </summary>
		public bool ShowOffsets
		{
			get
			{ return _showOffsets; }
			set
			{
				if (_showOffsets == value)
					return;

				_showOffsets = value;
				_presetParameters["FhrOffset"].IsVisible = _showOffsets;
				_presetParameters["UaOffset"].IsVisible = _showOffsets;
			}
		}

		/// <summary>
		/// Fixed mode is checked before the new value is stored, so a fixed phase stays fixed:
		/// min=max=30, set 45, gives 45/45. In range mode a min above max pulls max up: 30/40, set
		/// 50, gives 50/50.
		/// </summary>
		public int MinDuration
		{
			get
			{ return _minDuration; }
			set
			{
				if (_minDuration == value)
					return;
				if (IsFixedDuration)
				{
					_minDuration = value;
					MaxDuration = value;
				}
				else
				{
					_minDuration = value;
				}
				if (MaxDuration < _minDuration)
					MaxDuration = _minDuration;

				NotifyPropertyChanged("MinDuration");
				NotifyPhaseChanged();
			}
		}

		/// <summary>
		/// Lowering max below min pulls min down through its setter: 30/40, set max 20, and
		/// MinDuration is not fixed (30 != 20), so it becomes 20, giving 20/20.
		/// </summary>
		public int MaxDuration
		{
			get
			{ return _maxDuration; }
			set
			{
				if (_maxDuration == value)
					return;

				_maxDuration = value;
				
				if (MinDuration > _maxDuration)
					MinDuration = MaxDuration;

				NotifyPropertyChanged("MaxDuration");
				NotifyPhaseChanged();
			}
		}
		
		/// <summary>
		/// No backing field; fixed simply means min equals max. Setting true copies min into max;
		/// setting false gives max = min + 10 (min 30 gives 40), even if a range was already set.
		/// </summary>
		public bool IsFixedDuration
		{
			get
			{
				if (MinDuration == MaxDuration)
					return true;
				else
					return false;
			}
			set
			{
				if (MinDuration == MaxDuration && value)
					return;

				if (value)
					MaxDuration = MinDuration;
				else
					MaxDuration = MinDuration + 10;

				NotifyPropertyChanged("IsFixedDuration");
			}
		}
		
		public ObservableCollection<CtgPatternGroup_VM> Groups
		{
			get
			{ return _groups; }
		}

		public CtgPatternGroup_VM FhrBaseline
		{
			get
			{ return _fhrBaseline; }
		}

		public CtgPatternGroup_VM FHR
		{
			get
			{ return _FHR; }
		}

		public CtgPatternGroup_VM BV
		{
			get
			{ return _BV; }
		}
		public CtgPatternGroup_VM UaBaseline
		{
			get
			{ return _uaBaseline; }
		}

		public CtgPatternGroup_VM UA
		{
			get
			{ return _UA; }
		}

		public CtgPatternGroup_VM Delivery
		{
			get
			{ return _Delivery; }
		}

		/// <summary>
		/// Plain auto-properties with no change notification; the Obj getter reads them and the Obj
		/// setter fills them.
		/// </summary>
		public bool NoDelivery { get; set; }
		public int DeliverInXContractions { get; set; }
		public bool ContinuousPushing { get; set; }

		bool _isSelected;
		public bool IsSelected
		{
			get
			{ return _isSelected; }
			set
			{
				if (_isSelected == value)
					return;

				_isSelected = value;
				NotifyPropertyChanged("IsSelected");
			}
		}

		/// <summary>
		/// Shortcuts into _presetParameters; they throw if InitParameters has not run.
		/// </summary>
		public CtgParameter_VM FhrOffset { get { return _presetParameters["FhrOffset"]; } }
		public CtgParameter_VM FhrAcc { get { return _presetParameters["FhrAcc"]; } }
		
		/// <summary>
		/// At least one of FHR, BV or UA must be included; the baselines and Delivery do not count.
		/// </summary>
		public bool IsValid
		{
			get
			{
				if (!FHR.IsIncludedInPattern && !BV.IsIncludedInPattern && !UA.IsIncludedInPattern)
					return false;
				else
					return true;
			}
		}

		int _index;
		public int Index
		{
			get
			{ return _index; }
			set
			{
				if (_index == value)
					return;

				_index = value;
				NotifyPropertyChanged("Index");
			}
		}
		#endregion

		/// <summary>
		/// Builds a raw parameter for delivery values that have no parameter view model.
		/// </summary>
		private CtgParam CreateParam(string id, string value)
		{
			return new CtgParam()
			{
				Id = id,
				PrimitiveValue = value
			};
		}

		/// <summary>
		/// Each get builds a new CtgPhase holding only the included groups, in the order FHR, BV,
		/// UA, delivery, FHR baseline, UA baseline.
		/// </summary>
		public CtgPhase Obj
		{
			get
			{
				CtgPhase phase = new CtgPhase();

				phase.MinDuration = MinDuration;
				phase.MaxDuration = MaxDuration;

				//FHR
				if (FHR.IsIncludedInPattern)
				{
					phase.ParamCol.Add(_presetParameters["FhrOffset"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrAcc"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrEarlyDecel"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrLateDecel"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrVariableDecel"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrSynchedDecel"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrSinusoid"].Obj);
					
					// Any exception in the custom-decel block is swallowed, keeping whatever
					// custom-decel parameters were already added.
					try 
					{					
					// Reading Obj changes state: an unselected depth is reset to "0" before it is
					// written out.
					if (!_presetParameters["FhrCustomDecelDepth"].IsSelected)
					{
					   _presetParameters["FhrCustomDecelDepth"].ValueString = "0"; 
					} 
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelPreTime"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelDecTime"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelDuration"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelAccTime"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelSlope"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelDepth"].Obj);
					phase.ParamCol.Add(_presetParameters["FhrCustomDecelSmooth"].Obj);
					} catch {}
				}

				//BV
				if (BV.IsIncludedInPattern)
				{
					phase.ParamCol.Add(_presetParameters["LTVGain"].Obj);
					phase.ParamCol.Add(_presetParameters["LTVFreq"].Obj);
					phase.ParamCol.Add(_presetParameters["STVGain"].Obj);
				}

				//UA
				if (UA.IsIncludedInPattern)				
				{
					phase.ParamCol.Add(_presetParameters["UaOffset"].Obj);
					phase.ParamCol.Add(_presetParameters["UaInterval"].Obj);
					phase.ParamCol.Add(_presetParameters["UaDuration"].Obj);
					phase.ParamCol.Add(_presetParameters["UaHeight"].Obj);
				}

				//Delivery
				if (Delivery.IsIncludedInPattern && !NoDelivery)
				{
					phase.ParamCol.Add(CreateParam("DeliverInXContractions", DeliverInXContractions.ToString()));
					phase.ParamCol.Add(CreateParam("IsDelivering", true.ToString()));
					phase.ParamCol.Add(CreateParam("ContinuousPushing", ContinuousPushing.ToString()));
				}
				
				if (FhrBaseline.IsIncludedInPattern)
					phase.ParamCol.Add(_presetParameters["FhrBaseline"].Obj);
								
				if (UaBaseline.IsIncludedInPattern)
					phase.ParamCol.Add(_presetParameters["UaBaseline"].Obj);
				
				return phase;
			}
			// Clears the default offset selections from InitParameters so selection can be worked
			// out from the loaded phase.
			set
			{
				_FHR.Parameters[0].IsSelected = false;
				_UA.Parameters[0].IsSelected = false;

				CtgPhase phase = value;

				// For a fixed phase, max is first made equal to the current min so the MinDuration
				// setter takes its fixed branch: current 30/40 and phase 50/50 gives max 30, then
				// min 50 pulls max to 50.
				if (phase.MinDuration == phase.MaxDuration)
					IsFixedDuration = true;

				MinDuration = phase.MinDuration;
				MaxDuration = phase.MaxDuration;

				// These four flags are reset so that only groups with ids found below are included
				// again; the baseline groups' flags are left as they are.
				FHR.IsIncludedInPattern = false;
				BV.IsIncludedInPattern = false;
				UA.IsIncludedInPattern = false;
				Delivery.IsIncludedInPattern = false;
				


				foreach (var param in phase.ParamCol)
				{

					// Values are applied before the switch for every id; ids that are not
					// registered are skipped by SetValue and logged by the default case.
					SetValue(param.Id, param.PrimitiveValue);						
										
					switch (param.Id)
					{
						case "FhrOffset":
						case "FhrAcc":
						case "FhrEarlyDecel":
						case "FhrLateDecel":
						case "FhrVariableDecel":
						case "FhrSynchedDecel":
						case "FhrSinusoid":
						case "FhrCustomDecel":
						case "FhrCustomDecelPreTime":
						case "FhrCustomDecelDecTime":
						case "FhrCustomDecelAccTime":
						case "FhrCustomDecelDuration":
						case "FhrCustomDecelSlope":
						case "FhrCustomDecelDepth":
						case "FhrCustomDecelSmooth":
							FHR.IsIncludedInPattern = true;
							break;
						case "LTVGain":
						case "LTVFreq":
						case "STVGain":
							BV.IsIncludedInPattern = true;
							break;
						case "UaOffset":
						case "UaHeight":
						case "UaInterval":
						case "UaDuration":
							UA.IsIncludedInPattern = true;
							break;
						// bool.Parse and int.Parse below throw on malformed text, and nothing here
						// catches them.
						case "IsDelivering":
							Delivery.IsIncludedInPattern = true;							
							NoDelivery = !bool.Parse(param.PrimitiveValue);							
							break;
						case "DeliverInXContractions":
							DeliverInXContractions = int.Parse(param.PrimitiveValue);
							break;
						case "ContinuousPushing":
							ContinuousPushing = bool.Parse(param.PrimitiveValue);
							break;
						// Baseline values are already applied by SetValue; no group flag changes
						// for them.
						case "FhrBaseline":							
							break;
						case "UaBaseline":							
							break;
						default:
							Console.WriteLine("Unknown CtgParameter: " + param.Id); 
							break;
					}

				}

				//if no Fhr stuff has been found, add an offset of 0.
				if (!(	_presetParameters["FhrOffset"].IsSelected || 
						_presetParameters["FhrAcc"].IsSelected ||
						_presetParameters["FhrEarlyDecel"].IsSelected ||
						_presetParameters["FhrLateDecel"].IsSelected ||
						_presetParameters["FhrVariableDecel"].IsSelected ||
						_presetParameters["FhrSynchedDecel"].IsSelected ||
						_presetParameters["FhrCustomDecelDepth"].IsSelected ||
						_presetParameters["FhrCustomDecelAccTime"].IsSelected ||
						_presetParameters["FhrCustomDecelDecTime"].IsSelected ||
						_presetParameters["FhrCustomDecelDuration"].IsSelected ||
						_presetParameters["FhrCustomDecelSlope"].IsSelected ||
						_presetParameters["FhrCustomDecelSmooth"].IsSelected ||
						_presetParameters["FhrCustomDecelPreTime"].IsSelected ||
						
						_presetParameters["FhrSinusoid"].IsSelected))
				{
					// FhrOffset becomes the selected FHR entry with the value "0".
					_presetParameters["FhrOffset"].IsSelected = true;
					_presetParameters["FhrOffset"].ValueString = "0";
				}

				// If any automatic-UA sub-parameter is selected, the AutomaticUA group is selected
				// in place of UaOffset; in every other case UaOffset is selected and AutomaticUA
				// is not.
				if (_presetParameters["UaInterval"].IsSelected || _presetParameters["UaDuration"].IsSelected || _presetParameters["UaHeight"].IsSelected)
				{
					_presetParameters["UaOffset"].IsSelected = false;
					_presetParameters["AutomaticUA"].IsSelected = true;
				}
				else if ( (_presetParameters["UaInterval"].ValueString == "0" && _presetParameters["UaDuration"].ValueString == "0" && _presetParameters["UaHeight"].ValueString == "0" && _presetParameters["UaOffset"].ValueString == "0"))
				{
					_presetParameters["UaOffset"].IsSelected = true;
					_presetParameters["AutomaticUA"].IsSelected = false;
				}
				else
				{
					_presetParameters["UaOffset"].IsSelected = true;
					_presetParameters["AutomaticUA"].IsSelected = false;
				}

                // The comparison is on the string, so only the exact text "0" leaves the
                // custom-decel group unselected.
                _presetParameters["FhrCustomDecel"].IsSelected = _presetParameters["FhrCustomDecelDepth"].ValueString != "0";


			}
		}

		/// <summary>
		/// Creates a phase for the graphics preview, containing all parameters with a fixed duration.
		/// </summary>
		public CtgPhase PreviewObj
		{
			// Max is set to MinDuration; every parameter is written whether or not its group is
			// included, no delivery values are added, and the depth reset done by Obj is not
			// applied.
			get
			{
				CtgPhase phase = new CtgPhase() { MinDuration = MinDuration, MaxDuration = MinDuration };


				phase.ParamCol.Add(_presetParameters["FhrBaseline"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrOffset"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrAcc"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrEarlyDecel"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrLateDecel"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrVariableDecel"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrSynchedDecel"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrSinusoid"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelPreTime"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelDecTime"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelDuration"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelAccTime"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelSlope"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelDepth"].Obj);
				phase.ParamCol.Add(_presetParameters["FhrCustomDecelSmooth"].Obj);

				phase.ParamCol.Add(_presetParameters["LTVGain"].Obj);
				phase.ParamCol.Add(_presetParameters["LTVFreq"].Obj);
				phase.ParamCol.Add(_presetParameters["STVGain"].Obj);

				phase.ParamCol.Add(_presetParameters["UaBaseline"].Obj);
				phase.ParamCol.Add(_presetParameters["UaOffset"].Obj);
				phase.ParamCol.Add(_presetParameters["UaInterval"].Obj);
				phase.ParamCol.Add(_presetParameters["UaDuration"].Obj);
				phase.ParamCol.Add(_presetParameters["UaHeight"].Obj);

				return phase;
			}
		}

		/// <summary>
		/// Command parameter "Fixed" or "Random" switches the mode; any other value or a non-string
		/// is ignored.
		/// </summary>
		void DurationTypeExecute(object o)
		{
			string str = o as string;
			if (str != null &&  str == "Fixed")
				IsFixedDuration = true;
			else if (str != null && str == "Random")
				IsFixedDuration = false;
		}

		/// <summary>
		/// A new RelayCommand is built on each get, with no CanExecute given.
		/// </summary>
		public ICommand DurationTypeCommand
		{
			get
			{
				return new RelayCommand((o) => DurationTypeExecute(o));
			}
		}
		
		/// <summary>
		/// Compares the XML of both Obj results, so parameters in groups that are not included are
		/// ignored; it calls both getters, which can reset custom-decel depth, and a null argument
		/// throws.
		/// </summary>
		public bool IsEqual(CtgPatternPhase_VM phase)
		{
			return(this.Obj.ToXml() == phase.Obj.ToXml());
		}
	}
}
