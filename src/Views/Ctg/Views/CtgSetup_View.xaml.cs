/*
 * Shows CTG setup options in a list whose item selection follows keyboard focus.
 */
namespace CtgGUI.Ctg.Views {
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for CtgSetup_View.xaml
  /// </summary>
  public partial class CtgSetup_View : LleapBaseSpecialIotUserControl {
    public CtgSetup_View() {
      InitializeComponent();
    }

    /// <summary>
    /// Selecting the item that gains keyboard focus keeps selection and focus on the same entry.
    /// </summary>
    private void Item_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
      ((ListBoxItem)sender).IsSelected = true;
    }
  }
}
