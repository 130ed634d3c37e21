/*
 * Shows the instant trend view, with no logic beyond loading its XAML.
 */
namespace CtgGUI.Ctg.Views {
  using System.Windows;
  using System.Windows.Controls;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for InstantTrend_View.xaml
  /// </summary>
  public partial class InstantTrend_View : LleapBaseSpecialIotUserControl {
    public InstantTrend_View() {
      InitializeComponent();
    }
  }
}
