/*
 * Holds a question for a dialog: the view shows Question, a text box for each Data item and a
 * button for each Buttons entry. Pressing a button stores the button's command parameter in Result
 * and raises RequestClose, so the host can close the window. Afterwards the caller reads Result
 * and the edited Data values.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Lleap.Ui.Base.Bases;
using Lleap.Ui.Base.Tools;

namespace CtgGUI.Framework
{
    /// <summary>
    /// A question with a text box per data item and a button per answer; the answer chosen is the Result.
    /// </summary>
    public class SimpleQuery_VM : PropertyChangedBase
    {
        public event Action RequestClose;

        public string Title { get; set; }
        public string Question { get; set; }
        public ObservableCollection<string> Buttons { get; } = new ObservableCollection<string>();
        public ObservableCollection<SimpleQueryData_VM> Data { get; } = new ObservableCollection<SimpleQueryData_VM>();
        public string Result { get; private set; }

        public ICommand ButtonCommand
        {
            get
            {
                // Each read of ButtonCommand builds a new RelayCommand. A parameter that is not a
                // string leaves Result null.
                return new RelayCommand(o =>
                {
                    Result = o as string;
                    // With no subscriber, Result is still set but nothing closes the dialog.
                    if (RequestClose != null) RequestClose();
                });
            }
        }
    }

    public class SimpleQueryData_VM : PropertyChangedBase
    {
        public SimpleQueryData_VM(string label, string value)
        {
            Label = label;
            Value = value;
        }

        public string Label { get; set; }
        public string Value { get; set; }
    }
}
