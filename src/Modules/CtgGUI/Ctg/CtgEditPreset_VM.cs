/*
 * Holds the state behind the CTG pattern editor dialog: an editable CtgPattern_VM, a preview
 * monitor redrawn from that pattern, and Cancel, Save and Save As commands that end the dialog by
 * setting Result and raising RequestClose. Each constructor stores the dialog geometry, or keeps
 * the defaults, before calling an Init overload. Init builds the pattern either empty or from XML
 * and then draws the first preview. Every PatternChanged from the pattern re-renders the preview
 * and refreshes whether the save commands can run. The hosting window is expected to subscribe to
 * RequestClose and read Result when it fires.
 */
using CtgGUI.Framework;
using System;
using System.Collections.Generic;
using Lleap.Ui.Base.Tools;
using Lleap.Ui.Base.Bases;
using System.Windows.Input;
using System.Windows.Controls;
using System.Xml.Serialization;
using SapsCommonResources;
using CtgStreaming;
using Zalrevel.ScenarioFileLib;
using System.Windows;

namespace CtgGUI.Ctg
{
    class CtgEditPreset_VM : CtgBase_VM
    {
        /// <summary>
        /// Default geometry, kept when a constructor without parent bounds is used; it is passed to
        /// the pattern and to the Save As dialog only in SimDesigner mode.
        /// </summary>
        private double clientWidth = 1024;
        private double clientHeight = 768;
        private double clientLeft = 10;
        private double clientTop = 10;

        /// <summary>
        /// Backing delegate for RequestClose; the explicit add and remove accessors simply combine
        /// and remove handlers on it.
        /// </summary>
        private Action _requestCloseAction;
        public event Action RequestClose
        {
            add
            {
                _requestCloseAction += value;
            }
            remove
            {
                _requestCloseAction -= value;
            }
        }

        /// <summary>
        /// Result is set before the handlers run, so a listener that closes the window can already
        /// read which command ended the dialog.
        /// </summary>
        private void notifyRequestClose(string result)
        {
            Result = result;
            if (_requestCloseAction != null)
            {
                _requestCloseAction();
            }
        }

        /// <summary>
        /// Stays "Cancel" unless a command sets it, so a window closed any other way reports
        /// Cancel.
        /// </summary>
        private string _result = "Cancel";
        private CtgPattern_VM _pattern;

        private CtgPreviewMonitor_VM _preview = new CtgPreviewMonitor_VM();
        public CtgEditPreset_VM(double parentLeft, double parentTop, double parentWidth, double parentHeight, bool isSimDesigner = false)
        {
            // Geometry must be stored before Init, because Init hands it to SetDialogSize in
            // SimDesigner mode.
            ClientLeft = parentLeft;
            ClientTop = parentTop;
            ClientWidth = parentWidth;
            ClientHeight = parentHeight;

            Init(isSimDesigner);
        }
        public CtgEditPreset_VM(bool isSimDesigner = false)
        {
            Init(isSimDesigner);
        }

        private void Init(bool isSimDesigner = false)
        {
            IsSimDesigner = isSimDesigner;
            // A new preset starts with a single empty phase.
            var emptyPattern = new CtgPatternType();
            emptyPattern.PhaseCol.Add(new CtgPhase());
            // Assigning through the Pattern property also subscribes UpdatePreviewData to
            // PatternChanged.
            Pattern = new CtgPattern_VM(emptyPattern, CtgPresetSource.Local, IsSimDesigner);
            if (IsSimDesigner)
            {
                Pattern.SetDialogSize(ClientLeft, ClientTop, ClientWidth, ClientHeight);
            }

            Title = GUITranslations.DialogTitle_EFMEditor;

            UpdatePreviewData();
        }
        public CtgEditPreset_VM(string xml, bool clone, double parentLeft, double parentTop, double parentWidth, double parentHeight, bool isSimDesigner = false)
        {
            ClientLeft = parentLeft;
            ClientTop = parentTop;
            ClientWidth = parentWidth;
            ClientHeight = parentHeight;
            Init(xml, clone, isSimDesigner);
        }
        public CtgEditPreset_VM(string xml, bool clone, bool isSimDesigner = false)
        {
            Init(xml, clone, isSimDesigner);
        }

        private void Init(string xml, bool clone, bool isSimDesigner = false)
        {
            IsSimDesigner = isSimDesigner;
            var lXmlObject = new CtgPatternType();
            lXmlObject.FromXml(xml);
            Pattern = new CtgPattern_VM(lXmlObject, CtgPresetSource.Local, IsSimDesigner);
            if (IsSimDesigner)
            {
                Pattern.SetDialogSize(ClientLeft, ClientTop, ClientWidth, ClientHeight);
            }

            // A clone gets an empty Id, so CanSave is false and only Save As, which asks for a new
            // name, can store it.
            if (clone)
            {
                Pattern.Id = "";
            }

            Title = Translator.gettextTranslate("DialogTitle_EFMEditor", false);

            UpdatePreviewData();
        }

        /// <summary>
        /// Renders the current pattern into the preview monitor; called once at the end of each
        /// Init and again on each PatternChanged. The preview uses fixed baselines of 15 for UA and
        /// 140 for FHR rather than values taken from the pattern.
        /// </summary>
        private void UpdatePreviewData()
        {
            var previewData = Preview.CtgDisplay.CtgData as CtgPreviewData;
            previewData.SetValue("UaBaseline", "15");
            previewData.SetValue("FhrBaseline", "140");

            var patterns = new List<string>();
            patterns.Add(Pattern.PreviewObj.ToXml());

            int histLength = Pattern.PreviewLength;
            Preview.ApplyPreviewPatterns(patterns, null, histLength);
            // The commands exist only after their getters were first read, so they may still be
            // null during Init; otherwise they are told to re-query CanSave and CanSaveAs.
            if (_saveCmd != null)
            {
                _saveCmd.RaiseCanExecuteChanged();
            }

            if (_saveAsCmd != null)
            {
                _saveAsCmd.RaiseCanExecuteChanged();
            }
        }

        private bool IsSimDesigner { get; set; }

        public double ClientWidth { get => clientWidth; private set { if (clientWidth == value) return; clientWidth = value; NotifyPropertyChanged(() => ClientWidth); } }
        public double ClientHeight { get => clientHeight; private set { if (clientHeight == value) return; clientHeight = value; NotifyPropertyChanged(() => ClientHeight); } }
        public double ClientLeft { get => clientLeft; private set { if (clientLeft == value) return; clientLeft = value; NotifyPropertyChanged(() => ClientLeft); } }
        public double ClientTop { get => clientTop; private set { if (clientTop == value) return; clientTop = value; NotifyPropertyChanged(() => ClientTop); } }
        /// <summary>
        /// Assigning the same instance does nothing; a new instance gets UpdatePreviewData attached
        /// before the change is announced.
        /// </summary>
        public CtgPattern_VM Pattern
        {
            get { return _pattern; }
            set
            {
                if (_pattern == value)
                {
                    return;
                }

                _pattern = value;
                _pattern.PatternChanged += UpdatePreviewData;
                NotifyPropertyChanged("Pattern");
            }
        }

        public string Result { get { return _result; } private set { _result = value; } }

        public CtgPreviewMonitor_VM Preview { get { return _preview; } }

        private void CancelExecute()
        {
            notifyRequestClose("Cancel");
        }

        /// <summary>
        /// A new command is built on every read, and it has no CanExecute check.
        /// </summary>
        public ICommand CancelCommand
        {
            get
            {
                return new RelayCommand(
                    o =>
                    {
                        CancelExecute();
                    }
                    );
            }
        }

        private RelayCommand _saveCmd;
        private RelayCommand _saveAsCmd;
        /// <summary>
        /// Plain Save needs both a non-empty Id and a valid pattern.
        /// </summary>
        private bool CanSave()
        {
            if (Pattern.Id != "" && Pattern.IsValid)
            {
                return true;
            }
            return false;
        }

        private void SaveExecute()
        {
            notifyRequestClose("Save");
        }

        public ICommand SaveCommand
        {
            get
            {
                // Created once and cached so UpdatePreviewData can raise CanExecuteChanged on the
                // same instance the view is bound to.
                if (_saveCmd == null)
                {
                    _saveCmd = new RelayCommand
                        (
                            o =>
                            {
                                SaveExecute();
                            },
                            o =>
                            {
                                return CanSave();
                            }
                        );
                }
                return _saveCmd;
            }
        }

        /// <summary>
        /// Save As only needs a valid pattern, because it supplies the Id itself.
        /// </summary>
        private bool CanSaveAs()
        {
            if (Pattern.IsValid)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks for a name in a modal query with one text field and Save/Cancel buttons, worded for
        /// a preset or for a pattern according to SelectedPatternType. Only when the Save button
        /// was pressed does the entered text become Pattern.Id and the editor close with "SaveAs";
        /// otherwise the editor stays open.
        /// </summary>
        private void SaveAsExecute()
        {
            IDialog dlg;
            SimpleQuery_VM querydlg = new SimpleQuery_VM();
            if (Pattern.SelectedPatternType != PatternType.Preset)
            {
                querydlg.Title = Translator.gettextTranslate("DialogTitle_SavePatternAs", false);
                querydlg.Question = Translator.gettextTranslate("EFMEdit_SavePatternAs", false);
                querydlg.Data.Add(new SimpleQueryData_VM(Translator.gettextTranslate("EFMEdit_PatternName", false), ""));
            }
            else
            {
                querydlg.Title = Translator.gettextTranslate("DialogTitle_SavePresetAs", false);
                querydlg.Question = Translator.gettextTranslate("EFMEdit_SavePresetAs", false);
                querydlg.Data.Add(new SimpleQueryData_VM(Translator.gettextTranslate("EFMEdit_Name", false), ""));
            }
            querydlg.Buttons.Add(Translator.gettextTranslate("EFMEdit_Save", false));
            querydlg.Buttons.Add(Translator.gettextTranslate("EFMEdit_Cancel", false));
            if (IsSimDesigner)
            {
                dlg = WindowManager.CreateCustomDialog(querydlg, querydlg.Title, ClientLeft, ClientTop, ClientWidth, ClientHeight, System.Windows.WindowStyle.ToolWindow, System.Windows.WindowState.Normal, System.Windows.WindowStartupLocation.Manual, System.Windows.ResizeMode.CanResize, false);
            }
            else
            {
                dlg = WindowManager.CreateOldStyleDialog(querydlg, true, false, null, null, true);
            }
            // The query view-model can only ask to close; this handler closes the actual window.
            querydlg.RequestClose += () =>
            {
                dlg.Close();
            };
            dlg.ShowDialog();
            // The query reports the caption of the pressed button, so it is compared with the same
            // translated text used to create the Save button.
            if (querydlg.Result == Translator.gettextTranslate("EFMEdit_Save", false))
            {
                // Data[0] is the single text field added above.
                Pattern.Id = querydlg.Data[0].Value;
                notifyRequestClose("SaveAs");
            }
        }

        public ICommand SaveAsCommand
        {
            get
            {
                if (_saveAsCmd == null)
                {
                    _saveAsCmd = new RelayCommand
                        (
                            o =>
                            {
                                SaveAsExecute();
                            },
                            o =>
                            {
                                return CanSaveAs();
                            }
                        );
                }
                return _saveAsCmd;
            }
        }
    }
}
