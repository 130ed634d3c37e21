/*
 * View models for the setup pages of a CTG pattern editor. Each page turns the user's current
 * choices into a list of pattern XML strings, a preview length and, optionally, a name-to-value
 * dictionary. CtgSetupBase_VM defines these queries with empty defaults and a SetupChanged event.
 * Each subclass raises that event when its selection or edited values change, so a listener can
 * pull the new patterns and length. The combined page uses one preset, the individual page uses
 * one preset from each of three CtgSetupList_VM lists, the custom page wraps one editable phase in
 * a pattern, and the live page exposes two baseline parameters as values.
 */
using CtgStreaming;
using Lleap.Ui.Base.Bases;
using NetClientLib;
using NetDataLib;
using NetParamLibCS;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace CtgGUI.Ctg
{
    public class CtgSetupBase_VM : PropertyChangedBase
    {
        /// <summary>
        /// The base class never raises this event itself. Subclasses raise it through
        /// NotifySetupChanged when their setup changes.
        /// </summary>
        public event Action SetupChanged;

        protected void NotifySetupChanged()
        {
            // The event is null when nothing has subscribed, so it is checked before it is
            // invoked.
            if (SetupChanged!=null)
            {
                SetupChanged();
            }
        }

        /// <summary>
        /// A default caption. Each subclass constructor overwrites it with its own header.
        /// </summary>
        string _header = "Combined presets";

        public string Header
        {
            get { return _header; }
            set
            {
                if (_header == value) { return; }
                _header = value;
                NotifyPropertyChanged("Header");
            }
        }

        bool _isSelected = false;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) { return; }
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// The base versions return empty results and a preview length of 1000. Subclasses override
        /// only the queries they support.
        /// </summary>
        public virtual List<string> GetPreviewPatterns()
        {
            return new List<string>();
        }

        public virtual List<string> GetPatterns()
        {
            return new List<string>();
        }

        public virtual Dictionary<string, string> GetValues()
        {
            return new Dictionary<string, string>();
        }

        public virtual void SetValues(Dictionary<string, string> values)
        {
        }

        /// <summary>
        /// CtgSetupLive_VM does not override this method, so it reports 1000. The combined,
        /// individual and custom pages report 0 when nothing is selected or set.
        /// </summary>
        public virtual int GetPreviewLength()
        {
            return 1000;
        }
    }

    public class CtgSetupCombined_VM : CtgSetupBase_VM
    {
        public CtgSetupCombined_VM()
        {
            Header = "Zalrevel.Response.CTG.Combined.Pattern";
        }

        /// <summary>
        /// The sorted results are copied into a separate list first. The LINQ query is deferred and
        /// reads _presets, so clearing Presets before copying would leave nothing to add back.
        /// </summary>
        public void Sort()
        {
            var query = from pre in _presets
                        orderby pre.Id ascending
                        select pre;
            List<CtgPattern_VM> temp = new List<CtgPattern_VM>();
            foreach (CtgPattern_VM vm in query)
            {
                temp.Add(vm);
            }

            Presets.Clear();
            foreach (CtgPattern_VM pre in temp)
            {
                Presets.Add(pre);
            }
        }

        private ObservableCollection<CtgPattern_VM> _presets = new ObservableCollection<CtgPattern_VM>();

        public ObservableCollection<CtgPattern_VM> Presets
        {
            get { return _presets; }
            set
            {
                if (_presets == value) { return; }
                _presets = value;
                NotifyPropertyChanged("Presets");
            }
        }

        private CtgPattern_VM _selectedPreset;

        /// <summary>
        /// Keeps the IsSelected flag set on the current preset only, clearing it on the previous
        /// one. Unlike CtgSetupList_VM, this setter also raises SetupChanged.
        /// </summary>
        public CtgPattern_VM SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                if (_selectedPreset == value) { return; }

                if (_selectedPreset != null)
                {
                    _selectedPreset.IsSelected = false;
                }
                _selectedPreset = value;
                if (_selectedPreset != null)
                {
                    _selectedPreset.IsSelected = true;
                }
                NotifyPropertyChanged("SelectedPreset");

                NotifySetupChanged();
            }
        }

        public override List<string> GetPreviewPatterns()
        {
            List<string> temp = new List<string>();
            if (SelectedPreset != null)
            {
                temp.Add(SelectedPreset.XML);
            }
            return temp;
        }

        /// <summary>
        /// Returns 0 when no preset is selected, not the base default of 1000.
        /// </summary>
        public override int GetPreviewLength()
        {
            int length = 0;

            if (SelectedPreset != null)
            {
                length = Math.Max(length, SelectedPreset.PreviewLength);
            }

            return length;
        }

        public override List<string> GetPatterns()
        {
            List<string> temp = new List<string>();

            if (SelectedPreset != null)
            {
                temp.Add(SelectedPreset.XML);
            }

            return temp;
        }

        /// <summary>
        /// Selects the first preset whose IsEqual matches the XML. If nothing matches, the
        /// selection is cleared.
        /// </summary>
        internal void SelectPreset(string xml)
        {
            foreach (CtgPattern_VM pre in Presets)
            {
                if (pre.IsEqual(xml))
                {
                    SelectedPreset = pre;
                    pre.IsSelected = true;
                    return;
                }
            }
            SelectedPreset = null;
        }
    }

    public class CtgSetupCustom_VM : CtgSetupBase_VM
    {
        public CtgSetupCustom_VM()
        {
            Header = "CustomPattern";

            // Replaces the instance created by the field initializer through the field, so the
            // Custom setter does not run here. With both durations at 0, GetPreviewLength returns
            // 0 until the phase changes it.
            _custom = new CtgPatternPhase_VM(false);
            _custom.MaxDuration = 0;
            _custom.MinDuration = 0;

            // Forwards edits made to the phase as SetupChanged.
            Custom.PhaseChanged += new Action(PhaseChanged);
        }

        private void PhaseChanged()
        {
            NotifySetupChanged();
        }

        private CtgPatternPhase_VM _custom = new CtgPatternPhase_VM(false);

        public CtgPatternPhase_VM Custom
        {
            get { return _custom; }
            // The setter only hides offsets. The PhaseChanged subscription is added by the
            // constructor and the XML setter, not here.
            set
            {
                if (_custom == value) { return; }
                _custom = value;
                _custom.ShowOffsets = false;
                NotifyPropertyChanged("Custom");
            }
        }

        public override int GetPreviewLength()
        {
            return _custom.MinDuration;
        }

        public override List<string> GetPreviewPatterns()
        {
            return GetPatterns();
        }

        public override List<string> GetPatterns()
        {
            return new List<string>(new string[] { XML });
        }

        /// <summary>
        /// A static counter shared by every instance and advanced on each read of XML. The first
        /// read anywhere produces the Id "Custom 1" and the next produces "Custom 2", so
        /// GetPreviewPatterns and GetPatterns give differently named patterns.
        /// </summary>
        static int index = 1;
        public string XML
        {
            // Parses the XML into a full pattern and keeps only its first phase. This needs the
            // XML to hold at least one phase.
            set
            {
                CtgPattern_VM pattern = new CtgPattern_VM();
                pattern.XML = value;
                Custom = pattern.Phases[0];

                Custom.ShowOffsets = false;
                Custom.PhaseChanged += new Action(PhaseChanged);
            }
            get
            {
                CtgPattern_VM container = new CtgPattern_VM();
                container.Id = "Custom " + index.ToString();
                index++;
                // Clears the phases of the new pattern so the serialized XML contains exactly the
                // custom phase.
                container.Phases.Clear();
                container.Phases.Add(Custom);

                return container.XML;
            }
        }
    }

    public class CtgSetupIndividual_VM : CtgSetupBase_VM
    {
        /// <summary>
        /// The three lists are built with resource-style header keys and keep the default that
        /// allows every selection to be cleared.
        /// </summary>
        private CtgSetupList_VM _FHR = new CtgSetupList_VM("Zalrevel.Response.CTG.FHR.Pattern");

        public CtgSetupList_VM FHR
        {
            get { return _FHR; }
        }
        private CtgSetupList_VM _BV = new CtgSetupList_VM("Zalrevel.Response.CTG.BV.Pattern");

        public CtgSetupList_VM BV
        {
            get { return _BV; }
        }

        private CtgSetupList_VM _UA = new CtgSetupList_VM("Zalrevel.Response.CTG.UA.Pattern");

        public CtgSetupList_VM UA
        {
            get { return _UA; }
        }

        public CtgSetupIndividual_VM()
        {
            Header = "IndividualPresets";

            // Any property change on a child list, such as SelectedPreset, Name or Presets, is
            // passed on as SetupChanged.
            FHR.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ChildPropertyChanged);
            BV.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ChildPropertyChanged);
            UA.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(ChildPropertyChanged);
        }

        private void ChildPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifySetupChanged();
        }

        /// <summary>
        /// Entries come in FHR, BV, UA order, and lists with no selection are skipped, so the
        /// result has zero to three entries.
        /// </summary>
        public override List<string> GetPreviewPatterns()
        {
            List<string> temp = new List<string>();
            if (FHR.SelectedPreset != null)
            {
                temp.Add(FHR.SelectedPreset.XML);
            }
            if (BV.SelectedPreset != null)
            {
                temp.Add(BV.SelectedPreset.XML);
            }
            if (UA.SelectedPreset != null)
            {
                temp.Add(UA.SelectedPreset.XML);
            }
            return temp;
        }

        /// <summary>
        /// The longest preview among the selected presets, or 0 when none is selected. For example,
        /// preview lengths of 10, none and 30 give 30.
        /// </summary>
        public override int GetPreviewLength()
        {
            int length = 0;

            if (FHR.SelectedPreset != null)
            {
                length = Math.Max(length, FHR.SelectedPreset.PreviewLength);
            }
            if (BV.SelectedPreset != null)
            {
                length = Math.Max(length, BV.SelectedPreset.PreviewLength);
            }
            if (UA.SelectedPreset != null)
            {
                length = Math.Max(length, UA.SelectedPreset.PreviewLength);
            }

            return length;
        }

        public override List<string> GetPatterns()
        {
            List<string> temp = new List<string>();

            if (FHR.SelectedPreset != null)
            {
                temp.Add(FHR.SelectedPreset.XML);
            }
            if (BV.SelectedPreset != null)
            {
                temp.Add(BV.SelectedPreset.XML);
            }
            if (UA.SelectedPreset != null)
            {
                temp.Add(UA.SelectedPreset.XML);
            }

            return temp;
        }
    }

    /// <summary>
    /// A named list of presets with at most one selected. This list does not raise SetupChanged
    /// itself, so owners listen to its PropertyChanged instead.
    /// </summary>
    public class CtgSetupList_VM : CtgBase_VM
    {
        public CtgSetupList_VM(string name, bool allowDeselectAll = true)
        {
            Name = name;
            AllowDeselectAll = allowDeselectAll;
        }

        /// <summary>
        /// If no preset matches, the current selection is left as it is.
        /// </summary>
        public void SelectPreset(string xml)
        {
            foreach (CtgPattern_VM pre in Presets)
            {
                if (pre.IsEqual(xml))
                {
                    SelectedPreset = pre;
                    return;
                }
            }
        }

        /// <summary>
        /// Matches on exact Id equality and selects the first hit.
        /// </summary>
        public void SelectPresetByName(string name)
        {
            foreach (CtgPattern_VM pre in Presets)
            {
                if (pre.Id == name)
                {
                    SelectedPreset = pre;
                    return;
                }
            }
        }

        public void Sort()
        {
            var query = from pre in _presets
                        orderby pre.Id ascending
                        select pre;
            List<CtgPattern_VM> temp = new List<CtgPattern_VM>();
            foreach (CtgPattern_VM vm in query)
            {
                temp.Add(vm);
            }

            Presets.Clear();
            foreach (CtgPattern_VM pre in temp)
            {
                Presets.Add(pre);
            }
        }

        string _name;

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) { return; }
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        private ObservableCollection<CtgPattern_VM> _presets = new ObservableCollection<CtgPattern_VM>();

        public ObservableCollection<CtgPattern_VM> Presets
        {
            get { return _presets; }
            set
            {
                if (_presets == value) { return; }
                _presets = value;
                NotifyPropertyChanged("Presets");
            }
        }

        private CtgPattern_VM _selectedPreset;

        public CtgPattern_VM SelectedPreset
        {
            get { return _selectedPreset; }
            set
            {
                // When AllowDeselectAll is false, a null assignment is ignored, so once a preset
                // is chosen some preset always stays selected.
                if (!AllowDeselectAll && value == null) { return; }
                if (_selectedPreset == value) { return; }
                if (_selectedPreset != null)
                {
                    _selectedPreset.IsSelected = false;
                }
                _selectedPreset = value;
                if (_selectedPreset != null)
                {
                    _selectedPreset.IsSelected = true;
                }
                NotifyPropertyChanged("SelectedPreset");
            }
        }

        bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value) { return; }
                _isSelected = value;
                NotifyPropertyChanged("IsSelected");
            }
        }

        public bool AllowDeselectAll { get; set; }
    }

    public class CtgSetupLive_VM  : CtgSetupBase_VM
    {
        /// <summary>
        /// The first constructor argument is the key that SetValues matches on.
        /// </summary>
        CtgParameterDouble_VM fhrBaseline = new CtgParameterDouble_VM("FhrBaseline", 140, 0, 240);
        CtgParameterDouble_VM uaBaseline = new CtgParameterDouble_VM("UaBaseline", 15, 0, 100);

        public CtgSetupLive_VM()
        {
            Header = "Baselines";
            BaseLines.Parameters.Add(fhrBaseline);
            fhrBaseline.PropertyChanged += ParameterPropertyChanged;
            BaseLines.Parameters.Add(uaBaseline);
            uaBaseline.PropertyChanged += ParameterPropertyChanged;

            // The live page starts out selected.
            IsSelected = true;
        }

        private void ParameterPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifySetupChanged();
        }

        private CtgPatternGroup_VM _baselines = new CtgPatternGroup_VM("BaseLines", false);

        public CtgPatternGroup_VM BaseLines
        {
            get { return _baselines; }
        }

        /// <summary>
        /// Only parameters whose IsSelected is true are included, keyed by Id. A later parameter
        /// with the same Id overwrites an earlier one.
        /// </summary>
        public override Dictionary<string, string> GetValues()
        {
            Dictionary<string, string> temp = new Dictionary<string, string>();
            foreach (CtgParameter_VM para in BaseLines.Parameters)
            {
                if (para.IsSelected == false) { continue; }
                temp[para.Id] = para.ValueString;
            }

            return temp;
        }

        /// <summary>
        /// Unknown keys are ignored. Values are parsed with InvariantCulture, so "140.5" reads the
        /// same under any UI culture. Text that is not a number makes double.Parse throw a
        /// FormatException.
        /// </summary>
        public override void SetValues(Dictionary<string, string> values)
        {
            foreach (KeyValuePair<string, string> pair in values)
            {
                switch(pair.Key)
                {
                    case "FhrBaseline":
                        fhrBaseline.Value = double.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                    case "UaBaseline":
                        uaBaseline.Value = double.Parse(pair.Value, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }
    }

}
