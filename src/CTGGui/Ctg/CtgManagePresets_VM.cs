/*
 * Shows CTG pattern presets from three XML sources (local, simulation and server), sorted into
 * four lists by pattern kind, and lets the user add, edit, copy and delete local ones through
 * modal editor dialogs. Every change takes one path: the preset lists are altered,
 * UpdateLocalPatterns serializes all local-source presets into LocalPatterns, and that property's
 * setter calls LoadPatterns. LoadPatterns clears the four lists, reparses all three sources, sorts
 * them and restores the previous selection. Any PropertyChanged from one of the lists is passed on
 * through PresetsChanged together with the current local XML.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Collections.ObjectModel;
using System.Windows;
using Lleap.Ui.Base.Tools;
using System.Windows.Controls;
using System.ComponentModel;


using Zalrevel.ScenarioFileLib;
using CtgGUI.Framework;

namespace CtgGUI.Ctg
{
	public class CtgManagePresets_VM : CtgBase_VM
	{
		/// <summary>
		/// Raised with the current LocalPatterns XML whenever one of the four lists reports a
		/// property change.
		/// </summary>
		public event Action<string> PresetsChanged;
		protected void NotifyPresetsChanged()
		{
			// The handler is copied to a local first, so a subscriber removed between the null
			// check and the call cannot cause a null invocation.
			var presetsChanged = PresetsChanged;
			if (presetsChanged != null) presetsChanged(LocalPatterns);
	    
		}
		/// <summary>
		/// Raised by Cancel to ask whoever shows this view model to close it.
		/// </summary>
		public event Action RequestClose;
		private void NotifyRequestClose()
		{
			var requestClose = RequestClose;
			if (requestClose != null) requestClose();
		}
	    
		/// <summary>
		/// Raw XML for each preset source; a null or empty string means that source adds no
		/// presets.
		/// </summary>
		private string _localPatterns;
		private string _simulationPatterns;
		private string _serverPatterns;
	    
		/// <summary>
		/// Takes the source XML, the parent window rectangle and the sim-designer flag from the
		/// editor config; IsSimStore stays false.
		/// </summary>
		public CtgManagePresets_VM(CtgEditorConfig ctgEditorConfig, double maxwidth = 500)
            : this(ctgEditorConfig.LocalPatterns, ctgEditorConfig.ServerPatterns, ctgEditorConfig.GetSimulationPatterns(), ctgEditorConfig.Left, ctgEditorConfig.Top, ctgEditorConfig.Width, ctgEditorConfig.Height, maxwidth, ctgEditorConfig.IsSimdesigner)
		{
		}
	    
		/// <summary>
		/// The parent rectangle is stored before Init because loading in sim-designer mode passes
		/// it to every preset view model it builds.
		/// </summary>
		public CtgManagePresets_VM(string localPatterns, string serverPatterns, string simulationPatterns, double parentLeft, double parentTop,
			double parentWidth, double parentHeight, double maxwidth = 500, bool isSimDesigner = false, bool isSimStore = false)
		{
			ClientLeft = parentLeft;
			ClientTop = parentTop;
			ClientWidth = parentWidth;
			ClientHeight = parentHeight;
			Init(localPatterns, serverPatterns, simulationPatterns, maxwidth, isSimDesigner, isSimStore);
		}
	    
		/// <summary>
		/// Leaves the client rectangle at its field defaults: left 10, top 10, 500 by 500.
		/// </summary>
		public CtgManagePresets_VM(string localPatterns, string serverPatterns, string simulationPatterns, double maxwidth = 500,
			bool isSimDesigner = false, bool isSimStore = false)
		{
			Init(localPatterns, serverPatterns, simulationPatterns, maxwidth, isSimDesigner, isSimStore);
		}
        
		/// <summary>
		/// With empty sources every LoadPreset call returns at once, so the four lists start empty.
		/// </summary>
		public CtgManagePresets_VM()
		{
			Init("", "", "", 500, false, false);
		}
	    
		/// <summary>
		/// Lists holds the four lists in the fixed order Combined, FHR, BV, UA. The source strings
		/// go straight into the fields rather than through the properties, whose setters would each
		/// trigger a reload, so the LoadPatterns call at the end does the only initial load.
		/// </summary>
		private void Init(string localPatterns, string serverPatterns, string simulationPatterns, double maxwidth = 500, bool isSimDesigner = false, bool isSimStore = false)
		{
			Title = SapsCommonResources.GUITranslations.DialogTitle_ManagePresets;
			MaxWidth = maxwidth;
			IsSimDesigner = isSimDesigner;
			IsSimStore = isSimStore;
			Lists.Add(Combined);
			Lists.Add(FHR);
			Lists.Add(BV);
			Lists.Add(UA);
            
			// Property changes from every list are passed on as PresetsChanged.
			Combined.PropertyChanged += PresetPropertyChanged;
			FHR.PropertyChanged += PresetPropertyChanged;
			BV.PropertyChanged += PresetPropertyChanged;
			UA.PropertyChanged += PresetPropertyChanged;
            
			_localPatterns = localPatterns;
			_serverPatterns = serverPatterns; 
			_simulationPatterns = simulationPatterns;
			LoadPatterns();
		}

		/// <summary>
		/// Marks the list that matches the preset's kind as selected and hands its XML to that
		/// list's SelectPreset. Kinds are tested in the order combined, FHR, BV, UA, and a null
		/// selection is ignored.
		/// </summary>
		private void SelectPreset(CtgPattern_VM selection)
		{
			if (selection != null)
			{
				if(selection.IsCombined)
				{
					Combined.IsSelected = true;
					Combined.SelectPreset(selection.XML);
				}
				else if (selection.IsFHR)
				{
					FHR.IsSelected = true;
					FHR.SelectPreset(selection.XML);
				}
				else if (selection.IsBV)
				{
					BV.IsSelected = true;
					BV.SelectPreset(selection.XML);
				}
				else if (selection.IsUA)
				{
					UA.IsSelected = true;
					UA.SelectPreset(selection.XML);
				}
			}
		}
        
		/// <summary>
		/// Rebuilds all four lists while keeping the selection. The selected preset of the first
		/// selected list is remembered, the lists are cleared, refilled in the order local,
		/// simulation, server, and sorted. The remembered preset is then reselected. After Clear
		/// the old view model is gone, so only its XML is passed on.
		/// </summary>
		private void LoadPatterns()
		{
			CtgPattern_VM selection = null;
			if(Combined.IsSelected)
			{
				selection = Combined.SelectedPreset;
			}
			else if(FHR.IsSelected)
			{
				selection = FHR.SelectedPreset;
			}
			else if(BV.IsSelected)
			{
				selection = BV.SelectedPreset;
			}
			else if(UA.IsSelected)
			{
				selection = UA.SelectedPreset;
			}
			Clear();
			LoadPreset(LocalPatterns, CtgPresetSource.Local);
			LoadPreset(SimulationPatterns, CtgPresetSource.Simulation);
			LoadPreset(ServerPatterns, CtgPresetSource.Server);
			Combined.Sort();
			FHR.Sort();
			BV.Sort();
			UA.Sort();
            
			SelectPreset(selection);
		}
        
		private void Clear()
		{
			Combined.Presets.Clear();
			FHR.Presets.Clear();
			BV.Presets.Clear();
			UA.Presets.Clear();
		}

		/// <summary>
		/// Parses one source's XML and adds each pattern under the given source; null or empty
		/// input is skipped. A failure is written to the console and reported, not rethrown, so the
		/// remaining sources still load. Patterns added before the failure stay in the lists.
		/// </summary>
		private void LoadPreset(string presetsXML, CtgPresetSource source)
		{
			if (presetsXML == null || presetsXML == "") return;

			try
			{
				var patterns = new CtgPatterns();
				patterns.FromXml(presetsXML);
            
				foreach (var pattern in patterns.PatternCol)
				{
					AddPattern(pattern, source);
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("Failed to load preset");
				NetDataLib.ClientWarningManager.get().reportException(ex);
			}
		}        

		/// <summary>
		/// Removes only the first preset with the same Id and Source; both must match because an Id
		/// may appear in several sources. If nothing matches, the list is unchanged.
		/// </summary>
		private void DeletePatternFromList(CtgSetupList_VM list, CtgPattern_VM pattern)
		{
			var foundPresets = list.Presets.Where(p => p.Id == pattern.Id && p.Source == pattern.Source);
			if (foundPresets.Count() > 0)
			{
				list.Presets.Remove(foundPresets.ElementAt(0));
			}
		}
        
		/// <summary>
		/// A combined preset is looked up only in the Combined list; otherwise each kind flag that
		/// is set is checked against its own list. The save at the end rewrites LocalPatterns,
		/// which reloads the lists.
		/// </summary>
		private void PatternDeleted(CtgPattern_VM obj)
		{
			if (obj.IsCombined)
			{
				DeletePatternFromList(Combined, obj);
			}
			else
			{
				if (obj.IsFHR)
				{
					DeletePatternFromList(FHR, obj);
				}
				if (obj.IsBV)
				{
					DeletePatternFromList(BV, obj);
				}
				if (obj.IsUA)
				{
					DeletePatternFromList(UA, obj);
				}
			}


			SavePatternsToFile();
		}

		/// <summary>
		/// Presets created in the editor are always added as local.
		/// </summary>
		private void PatternAdded(string obj)
		{
			AddPattern(obj, CtgPresetSource.Local);
			SavePatternsToFile();
		}

		/// <summary>
		/// Saving here only rewrites LocalPatterns from the lists.
		/// </summary>
		private void SavePatternsToFile()
		{
			UpdateLocalPatterns();
		}

		/// <summary>
		/// Parses one pattern, adds it, then serializes the local presets and reloads, so the new
		/// preset ends up sorted in place and selected. The LocalPatterns setter reloads only when
		/// the XML changed, so the explicit LoadPatterns makes sure a reload happens either way.
		/// </summary>
		private void AddPattern(string xml, CtgPresetSource source)
		{
			var pattern = new CtgPatternType();
			pattern.FromXml(xml);
			AddPattern(pattern, source);
			UpdateLocalPatterns();
			LoadPatterns();
		}

		/// <summary>
		/// Wraps the pattern in a view model and adds it to the first list whose kind flag is set,
		/// checked in the order combined, FHR, BV, UA. A pattern with none of these flags is not
		/// added. In sim-designer mode the view model is given the client rectangle for its
		/// dialogs.
		/// </summary>
		private void AddPattern(CtgPatternType patt, CtgPresetSource source)
		{
			var pattern = new CtgPattern_VM(patt, source, IsSimDesigner);
			if (IsSimDesigner)
			{
				pattern.SetDialogSize(ClientLeft, ClientTop, ClientWidth, ClientHeight);
			}
			if (pattern.IsCombined)
			{
				Combined.Presets.Add(pattern);
			}
			else if (pattern.IsFHR)
			{
				FHR.Presets.Add(pattern);
			}
			else if (pattern.IsBV)
			{
				BV.Presets.Add(pattern);
			}
			else if (pattern.IsUA)
			{
				UA.Presets.Add(pattern);
			}
			SelectPreset(pattern);
		}
	    
		public bool IsSimDesigner { get; set; }
		public bool IsSimStore { get; set; }
		/// <summary>
		/// Set by Cancel so the caller can tell that the dialog was dismissed.
		/// </summary>
		public bool IsCancelled { get; set; }

		private double maxWidth = 500;
		public double MaxWidth { get { return maxWidth; } private set { if (maxWidth == value) return; maxWidth = value; NotifyPropertyChanged(() => MaxWidth); } }
		private double clientWidth = 500;
		public double ClientWidth { get { return clientWidth; } private set { if (clientWidth == value) return; clientWidth = value; NotifyPropertyChanged(() => ClientWidth); } }
		private double clientHeight = 500;
		public double ClientHeight { get { return clientHeight; } private set { if (clientHeight == value) return; clientHeight = value; NotifyPropertyChanged(() => ClientHeight); } }
		private double clientLeft = 10;
		public double ClientLeft { get { return clientLeft; } private set { if (clientLeft == value) return; clientLeft = value; NotifyPropertyChanged(() => ClientLeft); } }
		private double clientTop = 10;
		public double ClientTop { get { return clientTop; } private set { if (clientTop == value) return; clientTop = value; NotifyPropertyChanged(() => ClientTop); } }


		private CtgSetupList_VM _Combined = new CtgSetupList_VM("Zalrevel.Response.CTG.Combined.Pattern", true);
		public CtgSetupList_VM Combined { get { return _Combined; } }
		private CtgSetupList_VM _FHR = new CtgSetupList_VM("Zalrevel.Response.CTG.FHR.Pattern", true);
		public CtgSetupList_VM FHR { get { return _FHR; } }
		private CtgSetupList_VM _BV = new CtgSetupList_VM("Zalrevel.Response.CTG.BV.Pattern", true);
		public CtgSetupList_VM BV { get { return _BV; } }
		private CtgSetupList_VM _UA = new CtgSetupList_VM("Zalrevel.Response.CTG.UA.Pattern", true);
		public CtgSetupList_VM UA { get { return _UA; } }
		private ObservableCollection<CtgSetupList_VM> lists = new ObservableCollection<CtgSetupList_VM>();
		public ObservableCollection<CtgSetupList_VM> Lists { get { return lists; } }

		/// <summary>
		/// Assigning a different string reloads every list; an equal string does nothing.
		/// UpdateLocalPatterns writes this after every change to local presets.
		/// </summary>
		public string LocalPatterns
		{
			get { return _localPatterns; }
			set
			{
				if (_localPatterns == value) return;
				_localPatterns = value;
				LoadPatterns();
			}
			
		}

		/// <summary>
		/// Follows the same rule as LocalPatterns: a changed value reloads every list.
		/// </summary>
		public string SimulationPatterns
		{
			get { return _simulationPatterns; }
			set
			{
				if (_simulationPatterns == value) return;
				_simulationPatterns = value;
				LoadPatterns();
			}
		}


		public string ServerPatterns
		{
			get { return _serverPatterns; }
			set
			{
				if (_serverPatterns == value) return;
				_serverPatterns = value;
				LoadPatterns();
			}
		}

		private void Cancel()
		{
			IsCancelled = true;
			NotifyRequestClose();
		}
		/// <summary>
		/// Each read builds a new RelayCommand around Cancel.
		/// </summary>
		public System.Windows.Input.ICommand CancelCommand { get { return new RelayCommand((o)=>{Cancel();}); } }
        
		/// <summary>
		/// Opens a blank preset editor as a modal dialog and, if it ends with the result "SaveAs",
		/// adds the pattern as a local preset. In sim-designer mode, Grid_VM.UpperRedLevel and
		/// DisplayRegion are set first and the editor opens as a tool window at the stored client
		/// rectangle; otherwise an old-style dialog is used.
		/// </summary>
		private void AddPatternExecute()
		{
			IDialog dlg;
			CtgEditPreset_VM vm;
			if (IsSimDesigner)
			{
				Grid_VM.UpperRedLevel = 180;
				DisplayRegion = CtgDisplayRegion.NonUS;

				vm = new CtgEditPreset_VM(ClientLeft, ClientTop, ClientWidth, ClientHeight, IsSimDesigner);
				dlg = WindowManager.CreateCustomDialog(vm,
					SapsCommonResources.Translator.gettextTranslate("DialogTitle_EFMEditor"),
					ClientLeft, ClientTop, ClientWidth, ClientHeight, System.Windows.WindowStyle.ToolWindow,
					System.Windows.WindowState.Normal, System.Windows.WindowStartupLocation.Manual);
			}
			else
			{
				vm = new CtgEditPreset_VM(IsSimDesigner);
				dlg = WindowManager.CreateOldStyleDialog(vm);
			}
			// The editor preview takes this view model's display region, which sim-designer mode
			// has just set to NonUS.
			vm.Preview.CtgDisplay.DisplayRegion = DisplayRegion;
			vm.RequestClose += () => dlg.Close();
			dlg.ShowDialog();
			if (vm.Result == "SaveAs")
			{
				PatternAdded(vm.Pattern.XML);
			}

		}

		public System.Windows.Input.ICommand AddPatternCommand	{get	{ return new RelayCommand((o) => { AddPatternExecute(); });	}	}
        
		/// <summary>
		/// Only local presets can be edited; a null argument or one that is not a preset disables
		/// the command.
		/// </summary>
		private bool CanEditPattern(object obj)
		{
			var vm = obj as CtgPattern_VM;
			if(vm == null) return false;
			if (vm.Source == CtgPresetSource.Local) return true;
			return false;
		}

		/// <summary>
		/// Opens the editor on the preset's XML, with false as the second argument (CopyExecute
		/// passes true). On "Save" or "SaveAs" the edited pattern is added as a new local preset
		/// and the original is removed by Id and Source, so both results replace the preset in the
		/// same way.
		/// </summary>
		private void EditPatternExecute(object obj)
		{
			IDialog dlg;
			var pattern = obj as CtgPattern_VM;
			CtgEditPreset_VM vm;
			if (IsSimDesigner)
			{
				Grid_VM.UpperRedLevel = 180;
				DisplayRegion = CtgDisplayRegion.NonUS;

				vm = new CtgEditPreset_VM(pattern.XML, false, ClientLeft, ClientTop, ClientWidth, ClientHeight, IsSimDesigner);
				dlg = WindowManager.CreateCustomDialog(vm,
					SapsCommonResources.Translator.gettextTranslate("DialogTitle_EFMEditor"),
					ClientLeft, ClientTop, ClientWidth, ClientHeight, System.Windows.WindowStyle.ToolWindow,
					System.Windows.WindowState.Normal, System.Windows.WindowStartupLocation.Manual);
			}
			else
			{
				vm = new CtgEditPreset_VM(pattern.XML, false, false);
				dlg = WindowManager.CreateOldStyleDialog(vm);
			}
			vm.Preview.CtgDisplay.DisplayRegion = DisplayRegion;
			vm.RequestClose += () => dlg.Close();
			dlg.ShowDialog();
			if (vm.Result == "Save")
			{
				PatternAdded(vm.Pattern.XML);
				// The original is removed after the new one is added; DeletePatternFromList
				// removes the first entry with the original's Id and Source.
				PatternDeleted(pattern);
				SavePatternsToFile();

			}
			else if (vm.Result == "SaveAs")
			{
				PatternAdded(vm.Pattern.XML);
				PatternDeleted(pattern);
				SavePatternsToFile();
			}

		}

		public System.Windows.Input.ICommand EditPresetCommand	{get	{ return new RelayCommand((o) => { EditPatternExecute(o); }, (o) => { return CanEditPattern(o); });	}	}
		/// <summary>
		/// Copying is refused only outside sim-designer mode, for a simulation-source preset, when
		/// IsSimStore is set; every other preset can be copied, including server ones.
		/// </summary>
		private bool CanCopyPattern(object obj)
		{
			var vm = obj as CtgPattern_VM;
			if (vm == null) return false;
			if(!IsSimDesigner && vm.Source == CtgPresetSource.Simulation && IsSimStore) return false;
			return true;
		}

		/// <summary>
		/// Follows the same editor flow as editing, but passes true as the second argument and
		/// turns on step display in the preview. Only "SaveAs" adds the result as a new local
		/// preset, and the source preset is kept.
		/// </summary>
		private void CopyExecute(object obj)
		{
			IDialog dlg;
			var pattern = obj as CtgPattern_VM;
			CtgEditPreset_VM vm;
			if (IsSimDesigner)
			{
				Grid_VM.UpperRedLevel = 180;
				DisplayRegion = CtgDisplayRegion.NonUS;

				vm = new CtgEditPreset_VM(pattern.XML, true, ClientLeft, ClientTop, ClientWidth, ClientHeight, IsSimDesigner);
				dlg = WindowManager.CreateCustomDialog(vm,
					SapsCommonResources.Translator.gettextTranslate("DialogTitle_EFMEditor"),
					ClientLeft, ClientTop, ClientWidth, ClientHeight, System.Windows.WindowStyle.ToolWindow,
					System.Windows.WindowState.Normal, System.Windows.WindowStartupLocation.Manual);
			}
			else
			{
				vm = new CtgEditPreset_VM(pattern.XML, true, false);
				dlg = WindowManager.CreateOldStyleDialog(vm);
			}
			vm.Preview.CtgDisplay.DisplayRegion = DisplayRegion;

			vm.Preview.CtgDisplay.ShowSteps = true;
			vm.RequestClose += () => dlg.Close();
			dlg.ShowDialog();
			if (vm.Result == "SaveAs")
			{
				PatternAdded(vm.Pattern.XML);
				SavePatternsToFile();
			}

		}


		public System.Windows.Input.ICommand CopyPresetCommand	{get	{ return new RelayCommand((o) => { CopyExecute(o); },(o)=>{return CanCopyPattern(o);});	}	}
        
		/// <summary>
		/// Only local presets can be deleted, the same rule as for editing.
		/// </summary>
		private bool CanDelete(object obj)
		{
			var vm = obj as CtgPattern_VM;
			if (vm == null) return false;
			if (vm.Source == CtgPresetSource.Local) return true;
			return false;
		}

		/// <summary>
		/// Asks for confirmation with translated Yes and No buttons and shows the preset's Id in
		/// the question. The preset is deleted only when the query's Result equals the translated
		/// Yes text.
		/// </summary>
		private void DeleteExecute(object obj)
		{
			IDialog dlg;
			var pattern = obj as CtgPattern_VM;
			var query = new SimpleQuery_VM();
			query.Title = "DeletePattern";
			query.Question = string.Format(SapsCommonResources.Translator.gettextTranslate("EFMEdit_ReallyDeletePatternFormat"), pattern.Id);
			query.Buttons.Add(SapsCommonResources.Translator.gettextTranslate("EFMEdit_Yes"));
			query.Buttons.Add(SapsCommonResources.Translator.gettextTranslate("EFMEdit_No"));

			if (IsSimDesigner)
			{
				dlg = WindowManager.CreateCustomDialog(query, SapsCommonResources.Translator.gettextTranslate("EFMEdit_DeletePreset"), ClientLeft, ClientTop, ClientWidth, ClientHeight, System.Windows.WindowStyle.ToolWindow,
					System.Windows.WindowState.Normal, System.Windows.WindowStartupLocation.Manual);
			}
			else
			{
				dlg = WindowManager.CreateOldStyleDialog(query);
			}
			query.RequestClose += () => dlg.Close();
			dlg.ShowDialog();
			if (query.Result == SapsCommonResources.Translator.gettextTranslate("EFMEdit_Yes"))
			{
				PatternDeleted(pattern);
				SavePatternsToFile();
			}
		}

		public System.Windows.Input.ICommand DeletePresetCommand
		{
			get
			{
				return new RelayCommand((o) =>
				{
					DeleteExecute(o);
				}, (o) =>
				{
					return CanDelete(o);
				});
			}
		}
        
		/// <summary>
		/// Collects every local-source preset from the four lists, in the order Combined, FHR, BV,
		/// UA, into one CtgPatterns and writes its XML to LocalPatterns. Simulation and server
		/// presets are left out of the local XML. If the XML differs, the setter reloads the lists.
		/// </summary>
		private void UpdateLocalPatterns()
		{
			CtgPatterns patterns = new CtgPatterns();
			foreach (CtgPattern_VM item in Combined.Presets)
			{
				if (item.Source == CtgPresetSource.Local)
					patterns.PatternCol.Add(item.Obj);
			}
			foreach (CtgPattern_VM item in FHR.Presets)
			{
				if (item.Source == CtgPresetSource.Local)
					patterns.PatternCol.Add(item.Obj);
			}
			foreach (CtgPattern_VM item in BV.Presets)
			{
				if (item.Source == CtgPresetSource.Local)
					patterns.PatternCol.Add(item.Obj);
			}
			foreach (CtgPattern_VM item in UA.Presets)
			{
				if (item.Source == CtgPresetSource.Local)
					patterns.PatternCol.Add(item.Obj);
			}
			LocalPatterns = patterns.ToXml();
		}

		private void PresetPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			NotifyPresetsChanged();
		}

		/// <summary>
		/// Copied into each editor's preview; the sim-designer paths set it to NonUS before opening
		/// the editor.
		/// </summary>
		public CtgDisplayRegion DisplayRegion { get; set; }
	}
}
