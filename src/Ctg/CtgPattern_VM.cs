/*
 * Edits a CTG pattern made of an ordered list of phases, built from a scenario-file pattern object
 * or its XML and written back through Obj and XML. The pattern type is not stored: it is derived
 * from which phases include FHR, BV or UA, and setting it rewrites those inclusion flags on every
 * phase. Phase add, copy, delete and move commands keep phase indices contiguous and re-query the
 * cached commands' enabled state after every change. Any phase change is passed on as
 * PatternChanged.
 */
using System;

using System.Collections.ObjectModel;

using System.Linq;

using System.Windows.Input;

using Lleap.Ui.Base.Tools;



namespace CtgGUI.Ctg

{

    public class CtgPattern_VM : Lleap.Ui.Base.Bases.PropertyChangedBase

    {

        private double clientWidth = 500;

        private double clientHeight = 500;

        private double clientLeft = 10;

        private double clientTop = 10;



        private string _id = "";

        private string _description = "";

        public event Action PatternChanged;

        private void NotifyPatternChanged()

        {

            if (PatternChanged != null) PatternChanged();

        }

        /// <summary>
        /// Loads id, description, source and phases, then selects the first phase and turns on
        /// sequential mode when there is more than one phase. An exception while loading, for
        /// example at Phases[0] when the pattern has no phases, is written to the console, and the
        /// object keeps whatever was loaded before it.
        /// </summary>
        public CtgPattern_VM(Zalrevel.ScenarioFileLib.CtgPatternType pattern, CtgPresetSource source, bool isSimDesigner=false)

        {

            // Order of the choices the view offers for the pattern type.
            patternTypes.Add(PatternType.Preset);

            patternTypes.Add(PatternType.FHRPattern);

            patternTypes.Add(PatternType.BVPattern);

            patternTypes.Add(PatternType.UAPattern);



            IsSimDesigner = isSimDesigner;

            

            try

            {

                Id = pattern.Id;

                if (pattern.IsValidDescription) Description = pattern.Description;



                Source = source;



                foreach (var p in pattern.PhaseCol)

                {

                    AddPhase(p);

                }



                SelectedPhase = Phases[0];

                SelectedPhase.IsSelected = true;



                // Set after the phases are added, so loaded phases keep their own durations; with
                // more than one phase the setter changes no phase.
                if (Phases.Count > 1) IsSequential = true;



                RebuildPhaseIndices();

            }

            catch (Exception ex) { Console.WriteLine(ex.ToString()); }

        }



        public CtgPattern_VM()

        {

        }



        /// <summary>
        /// Parses the XML into a temporary pattern and compares by id and by phases pairwise, in
        /// order; description and source are not compared.
        /// </summary>
        public bool IsEqual(string xml)

        {

            CtgPattern_VM obj = new CtgPattern_VM();

            obj.XML = xml;



            return IsEqual(obj);

        }



        public bool IsEqual(CtgPattern_VM obj)

        {

            if (obj.Id != Id)

                return false;



            if (obj.Phases.Count != Phases.Count)

                return false;



            for (int i = 0; i < Phases.Count; i++)

            {

                if (!Phases[i].IsEqual(obj.Phases[i]))

                    return false;

            }



            return true;

        }



        private readonly ObservableCollection<CtgPatternPhase_VM> _phases = new ObservableCollection<CtgPatternPhase_VM>();



        /// <summary>
        /// Adds a blank phase at the end without selecting it. In sequential mode the new phase
        /// gets a fixed 30 minimum duration.
        /// </summary>
        private int AddPhase()

        {

            CtgPatternPhase_VM phase = new CtgPatternPhase_VM();

            phase.Index = Phases.Count;

            phase.PhaseChanged += PhaseChanged;

            if (IsSequential)

            {

                phase.IsFixedDuration = true;

                phase.MinDuration = 30;

            }



            // The type is read before the add and applied again after it, so the blank phase's
            // inclusion flags are set to match the existing phases.
            var patternType = SelectedPatternType;

            Phases.Add(phase);

            SelectedPatternType = patternType;

            RefreshSequentialCommands();



            return Phases.Count - 1;

        }

        private void RefreshSequentialCommands()



        {

            if (_moveBackwardCmd != null) _moveBackwardCmd.RaiseCanExecuteChanged();

            if (_moveForwardCmd != null) _moveForwardCmd.RaiseCanExecuteChanged();

            if (_deleteCmd != null) _deleteCmd.RaiseCanExecuteChanged();



        }

        /// <summary>
        /// Appends a phase built from a scenario-file phase and selects it.
        /// </summary>
        private int AddPhase(Zalrevel.ScenarioFileLib.CtgPhase phase)

        {

            CtgPatternPhase_VM p = new CtgPatternPhase_VM(phase);

            p.Index = Phases.Count;

            p.PhaseChanged += PhaseChanged;

            Phases.Add(p);



            SelectPhase(Phases.Count - 1);



            // Reads the type derived from all phases, including the new one, and writes it back so
            // every phase shares the same flags. Example: FHR-only phases plus a copied phase that
            // includes BV derive as combined, so Preset turns all six groups on in every phase.
            SelectedPatternType = SelectedPatternType;

            RefreshSequentialCommands();



            return Phases.Count - 1;

        }

        /// <summary>
        /// Unsubscribes, removes and renumbers, then selects the phase before the removed one,
        /// clamped to the first. Example: removing index 0 selects the new index 0.
        /// </summary>
        private void RemovePhase(int index)

        {

            Phases[index].PhaseChanged -= PhaseChanged;

            Phases.RemoveAt(index);

            RebuildPhaseIndices();



            SelectPhase(index - 1);

            RefreshSequentialCommands();

        }

        /// <summary>
        /// Clamps the index into range and does nothing when there are no phases; the previously
        /// selected phase's flag is not cleared here.
        /// </summary>
        private void SelectPhase(int index)

        {

            if (Phases.Count == 0) return;

            if (index >= Phases.Count)

                index = Phases.Count - 1;



            if (index < 0) index = 0;



            Phases[index].IsSelected = true;



            SelectedPhase = Phases[index];

        }

        private void MovePhaseBackward(int index)

        {

            // The first phase cannot move backward; the forward move likewise stops at the last.
            if (index == 0) return;



            Phases.Move(index, index - 1);



            RebuildPhaseIndices();

        }

        private void MovePhaseForward(int index)

        {

            if (index + 1 >= Phases.Count) return;



            Phases.Move(index, index + 1);



            RebuildPhaseIndices();

        }

        /// <summary>
        /// Renumbers phases to match their positions after any add, remove or move, then raises the
        /// change so listeners and the move and delete commands update.
        /// </summary>
        private void RebuildPhaseIndices()

        {

            for (int i = 0; i < Phases.Count; i++)

                Phases[i].Index = i;



            PhaseChanged();

        }

        private void RemovePhase(CtgPatternPhase_VM phase)

        {

            int index = Phases.IndexOf(phase);

            RemovePhase(index);

        }

        private void MovePhaseBackward(CtgPatternPhase_VM phase)

        {

            int index = Phases.IndexOf(phase);

            MovePhaseBackward(index);

        }

        private void MovePhaseForward(CtgPatternPhase_VM phase)

        {

            int index = Phases.IndexOf(phase);

            MovePhaseForward(index);

        }

        /// <summary>
        /// Handler attached to every phase; also refreshes the commands, whose can-execute depends
        /// on phase count and index.
        /// </summary>
        private void PhaseChanged()

        {

            NotifyPatternChanged();

            RefreshSequentialCommands();

        }



        public string XML

        {

            // Serializes a freshly built Obj, so the XML always reflects the current phases.
            get { return Obj.ToXml(); }

            set

            {

                // Parses into a new scenario object and loads it through the Obj setter, which
                // replaces all phases.
                Zalrevel.ScenarioFileLib.CtgPatternType o = new Zalrevel.ScenarioFileLib.CtgPatternType();

                o.FromXml(value);

                Obj = o;

            }

        }



        public Zalrevel.ScenarioFileLib.CtgPatternType Obj

        {

            get

            {

                // Builds a new scenario object on each read; changes to it do not flow back into
                // this model.
                Zalrevel.ScenarioFileLib.CtgPatternType obj = new Zalrevel.ScenarioFileLib.CtgPatternType("Pattern");



                obj.Id = Id;

                // An empty description is left out and not marked valid.
                if (Description != "")

                {

                    obj.Description = Description;

                    obj.IsValidDescription = true;

                }



                // Source is stored as a parameter named "Source" holding the enum's name, which
                // the setter parses back.
                Zalrevel.ScenarioFileLib.CtgParam sourceParam = new Zalrevel.ScenarioFileLib.CtgParam();

                sourceParam.Id = "Source";

                sourceParam.PrimitiveValue = Source.ToString();

                obj.ParamCol.Add(sourceParam);



                obj.Type = GetPatternType();



                foreach (var phase in Phases)

                {

                    obj.PhaseCol.Add(phase.Obj);

                }



                return obj;

            }

            set

            {

                Zalrevel.ScenarioFileLib.CtgPatternType obj = value;



                // Description falls back to "" when the object marks it invalid; Source changes
                // only if a "Source" parameter is present.
                Id = obj.Id;

                if (obj.IsValidDescription)

                    Description = obj.Description;

                else

                    Description = "";



                foreach (var param in obj.ParamCol)

                {

                    if (param.Id == "Source")

                    {

                        // Enum.Parse throws if the stored name is not a CtgPresetSource member.
                        Source = (CtgPresetSource)Enum.Parse(typeof(CtgPresetSource), param.PrimitiveValue);

                    }

                }



                // Removes from a copied list because RemovePhase changes Phases while it runs.
                foreach (var p in Phases.ToList())

                {

                    RemovePhase(p);

                }



                foreach (var phase in obj.PhaseCol)

                {

                    AddPhase(phase);

                }



                SelectedPhase = Phases[0];

                SelectedPhase.IsSelected = true;



                if (Phases.Count > 1) IsSequential = true;



                RebuildPhaseIndices();

            }

        }

        /// <summary>
        /// Lighter object for previewing: id, derived type and each phase's preview form, without
        /// description or source.
        /// </summary>
        public Zalrevel.ScenarioFileLib.CtgPatternType PreviewObj

        {

            get

            {

                Zalrevel.ScenarioFileLib.CtgPatternType obj = new Zalrevel.ScenarioFileLib.CtgPatternType();



                obj.Id = Id;



                obj.Type = GetPatternType();



                foreach (var phase in Phases)

                {

                    obj.PhaseCol.Add(phase.PreviewObj);

                }



                return obj;

            }

        }



        /// <summary>
        /// The only way to change the client bounds from outside, since their setters are private.
        /// </summary>
        public void SetDialogSize(double left, double top, double width, double height)

        {

            ClientLeft = left;

            ClientTop = top;

            ClientHeight = height;

            ClientWidth = width;

        }



        public bool IsSimDesigner { get; set; }

        public double ClientWidth { get { return clientWidth; } private set { if (clientWidth == value) return; clientWidth = value; NotifyPropertyChanged(() => ClientWidth); } }

        public double ClientHeight { get { return clientHeight; } private set { if (clientHeight == value) return; clientHeight = value; NotifyPropertyChanged(() => ClientHeight); } }

        public double ClientLeft { get { return clientLeft; } private set { if (clientLeft == value) return; clientLeft = value; NotifyPropertyChanged(() => ClientLeft); } }

        public double ClientTop { get { return clientTop; } private set { if (clientTop == value) return; clientTop = value; NotifyPropertyChanged(() => ClientTop); } }





        public string Id

        {

            get { return _id; }

            set

            {

                if (_id == value) return;



                _id = value;

                NotifyPropertyChanged("Id");

            }

        }

        public string Description

        {

            get { return _description; }

            set

            {

                if (_description == value) return;



                _description = value;

                NotifyPropertyChanged("Description");

            }

        }

        public ObservableCollection<CtgPatternPhase_VM> Phases { get { return _phases; } }

        /// <summary>
        /// First phase; it throws when there are no phases.
        /// </summary>
        public CtgPatternPhase_VM Phase { get { return _phases[0]; } }



        private CtgPatternPhase_VM _selectedPhase;

        public CtgPatternPhase_VM SelectedPhase

        {

            get { return _selectedPhase; }

            set

            {

                if (_selectedPhase == value) return;



                _selectedPhase = value;



                // Move commands depend on the selected phase's index, so they are re-queried on
                // selection.
                RefreshSequentialCommands();

                NotifyPropertyChanged("SelectedPhase");

            }

        }



        /// <summary>
        /// True only when every phase is valid; a pattern with no phases counts as valid.
        /// </summary>
        public bool IsValid

        {

            get

            {

                foreach (var phase in Phases)

                {

                    if (!phase.IsValid)

                        return false;

                }



                return true;

            }

        }

        private bool _isSequential;

        public bool IsSequential

        {

            get { return _isSequential; }

            set

            {

                if (_isSequential == value) return;



                _isSequential = value;

                // Turning sequential on fixes a lone phase to exactly 30; turning it off clears
                // the first phase's durations to 0. In both cases only the first phase is touched.
                if (_isSequential)
                {
                    if (Phases.Count == 1)
                    {
                        Phases[0].IsFixedDuration = true;
                        Phases[0].MinDuration = 30;
                        Phases[0].MaxDuration = 30;
                    }
                }
                else
                {
                    Phases[0].MinDuration = 0;
                    Phases[0].MaxDuration = 0;
                }

                NotifyPropertyChanged("IsSequential");

            }

        }

        private ObservableCollection<PatternType> patternTypes = new ObservableCollection<PatternType>();

        public ObservableCollection<PatternType> PatternTypes
        {

            get { return patternTypes; }

        }

        public PatternType SelectedPatternType
        {

            // Derived in priority order: two or more included signals give Preset, then FHR, BV
            // and UA alone; nothing included also gives Preset.
            get

            {

                if (IsCombined)

                {

                    return PatternType.Preset;

                }



                if (IsFHR)

                {

                    return PatternType.FHRPattern;

                }



                if (IsBV)

                {

                    return PatternType.BVPattern;

                }



                if (IsUA)

                {

                    return PatternType.UAPattern;

                }



                return PatternType.Preset;



            }

            set

            {

                // Preset includes all six groups; each single-signal type includes only its own
                // signal group and excludes the baselines and delivery.
                foreach (CtgPatternPhase_VM phase in Phases)

                {

                    switch (value)

                    {

                        case PatternType.Preset:

                            phase.FhrBaseline.IsIncludedInPattern = true;

                            phase.FHR.IsIncludedInPattern = true;

                            phase.BV.IsIncludedInPattern = true;

                            phase.UaBaseline.IsIncludedInPattern = true;

                            phase.UA.IsIncludedInPattern = true;

                            phase.Delivery.IsIncludedInPattern = true;

                            break;



                        case PatternType.FHRPattern:

                            phase.FhrBaseline.IsIncludedInPattern = false;

                            phase.FHR.IsIncludedInPattern = true;

                            phase.BV.IsIncludedInPattern = false;

                            phase.UaBaseline.IsIncludedInPattern = false;

                            phase.UA.IsIncludedInPattern = false;

                            phase.Delivery.IsIncludedInPattern = false;

                            break;



                        case PatternType.BVPattern:

                            phase.FhrBaseline.IsIncludedInPattern = false;

                            phase.FHR.IsIncludedInPattern = false;

                            phase.BV.IsIncludedInPattern = true;

                            phase.UaBaseline.IsIncludedInPattern = false;

                            phase.UA.IsIncludedInPattern = false;

                            phase.Delivery.IsIncludedInPattern = false;

                            break;



                        case PatternType.UAPattern:

                            phase.FhrBaseline.IsIncludedInPattern = false;

                            phase.FHR.IsIncludedInPattern = false;

                            phase.BV.IsIncludedInPattern = false;

                            phase.UaBaseline.IsIncludedInPattern = false;

                            phase.UA.IsIncludedInPattern = true;

                            phase.Delivery.IsIncludedInPattern = false;

                            break;

                    }

                }



                NotifyPropertyChanged(() => SelectedPatternType);

            }

        }



        /// <summary>
        /// True when at least two of FHR, BV and UA are included anywhere in the pattern.
        /// </summary>
        public bool IsCombined

        {

            get

            {

                bool a = IsFHR;

                bool b = IsBV;

                bool c = IsUA;



                if ((a && b) ||

                    (a && c) ||

                    (b && c))

                    return true;



                return false;

            }

        }



        /// <summary>
        /// True if any phase includes FHR; IsBV and IsUA below test their own groups the same way.
        /// </summary>
        public bool IsFHR

        {

            get

            {

                bool result = false;



                foreach (CtgPatternPhase_VM phase in Phases)

                {

                    if (phase.FHR.IsIncludedInPattern)

                    {

                        result = true;

                    }

                }



                return result;

            }

        }



        public bool IsBV

        {

            get

            {

                bool result = false;



                foreach (CtgPatternPhase_VM phase in Phases)

                {

                    if (phase.BV.IsIncludedInPattern)

                    {

                        result = true;

                    }

                }



                return result;

            }

        }



        public bool IsUA

        {

            get

            {

                bool result = false;



                foreach (CtgPatternPhase_VM phase in Phases)

                {

                    if (phase.UA.IsIncludedInPattern)

                    {

                        result = true;

                    }

                }



                return result;

            }

        }



        private bool _isSelected = false;



        public bool IsSelected

        {

            get { return _isSelected; }

            set

            {

                if (_isSelected == value) return;



                _isSelected = value;

                NotifyPropertyChanged("IsSelected");

            }

        }



        private CtgPresetSource _source;

        public CtgPresetSource Source

        {

            get { return _source; }

            set

            {

                if (_source == value) return;

                _source = value;

                NotifyPropertyChanged("Source");

            }

        }



        /// <summary>
        /// Total of the phases' minimum durations. Example: two sequential phases of 30 give 60.
        /// </summary>
        public int PreviewLength

        {

            get

            {

                int totalTime = 0;

                foreach (CtgPatternPhase_VM phase in Phases)

                {

                    totalTime += phase.MinDuration;

                }



                return totalTime;

            }

        }



        /// <summary>
        /// Maps the derived flags to the file enum: combined first, then FHR, then BV as FHR_BV.
        /// UA-only and a pattern with nothing included both fall through to FHR_UA.
        /// </summary>
        private Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum GetPatternType()

        {

            if (IsCombined)

                return Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum.Combined;

            if (IsFHR)

                return Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum.FHR;

            if (IsBV)

                return Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum.FHR_BV;



            return Zalrevel.ScenarioFileLib.Enumerations.CtgPatternEnum.FHR_UA;

        }



        #region Item Commands

        /// <summary>
        /// Enabled only with two or more phases, so deleting can never leave the pattern empty.
        /// </summary>
        private bool CanDeletePhase()

        {

            if (Phases.Count > 1) return true;



            return false;

        }

        private void DeletePhaseExecute()

        {

            RemovePhase(SelectedPhase); 

        }

        private RelayCommand _deleteCmd;

        public ICommand DeletePhaseCommand

        {

            get

            {

                // Cached so RefreshSequentialCommands can raise its can-execute change; the move
                // commands are cached the same way.
                if (_deleteCmd == null)

                {

                    _deleteCmd = new RelayCommand(

                        o => DeletePhaseExecute(),

                        o => CanDeletePhase());

                }



                return _deleteCmd;

            }

        }



        private bool CanMoveBackward()

        {

            if (SelectedPhase == null) return false;

            // Uses the phase's stored Index, which RebuildPhaseIndices keeps equal to its
            // position.
            if (SelectedPhase.Index > 0) return true;



            return false;

        }

        private void MoveBackwardExecute()

        {

            MovePhaseBackward(SelectedPhase);

        }

        private RelayCommand _moveBackwardCmd;

        public ICommand MoveBackwardCommand

        {

            get

            {

                if (_moveBackwardCmd == null)

                {

                    _moveBackwardCmd = new RelayCommand(

                        o => MoveBackwardExecute(),

                        o => CanMoveBackward());

                }



                return _moveBackwardCmd;

            }

        }

        private bool CanMoveForward()

        {

            if (SelectedPhase == null) return false;

            if (SelectedPhase.Index + 1 < Phases.Count) return true;



            return false;

        }

        private void MoveForwardExecute()

        {

            MovePhaseForward(SelectedPhase);

        }

        private RelayCommand _moveForwardCmd;

        public ICommand MoveForwardCommand

        {

            get

            {

                if (_moveForwardCmd == null)

                {

                    _moveForwardCmd = new RelayCommand(

                        o => MoveForwardExecute(),

                        o => CanMoveForward());

                }



                return _moveForwardCmd;

            }

        }



        /// <summary>
        /// Appends a copy of the selected phase's scenario object at the end and selects the copy.
        /// </summary>
        private void CopyPhaseExecute()

        {

            AddPhase(SelectedPhase.Obj);

        }



        /// <summary>
        /// Built anew on each read with no can-execute check, so it is never disabled; the same
        /// holds for AddPhaseCommand.
        /// </summary>
        public ICommand CopyPhaseCommand

        {

            get

            {

                return new RelayCommand(

                    o => CopyPhaseExecute());

            }

        }



        private void AddPhaseExecute()

        {

            AddPhase();

        }

        public ICommand AddPhaseCommand

        {

            get

            {

                return new RelayCommand(

                    o => AddPhaseExecute());

            }

        }

        #endregion

    }

}
