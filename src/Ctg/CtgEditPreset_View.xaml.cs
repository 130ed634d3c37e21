/*
 * Code-behind for the preset editing view, in which keyboard focus moving into a phase list item
 * also selects that item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lleap.Ui.Base.Bases.UserControls;

namespace CtgGUI.Ctg
{
    /// <summary>
    /// Interaction logic for CtgEditPreset_View.xaml
    /// </summary>
    public partial class CtgEditPreset_View : LleapBaseSpecialIotUserControl
    {
        public CtgEditPreset_View()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selecting on preview focus makes the list's current item follow tabbing into an item's
        /// controls. The sender must be a ListBoxItem or the cast throws.
        /// </summary>
        private void Phase_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ((ListBoxItem)sender).IsSelected = true;
        }
    }
}
