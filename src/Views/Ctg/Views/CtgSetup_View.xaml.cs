namespace CtgGUI.Ctg.Views {
  using System.Windows;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for CtgSetup_View.xaml
  /// </summary>
  public partial class CtgSetup_View : LleapBaseSpecialIotUserControl {
    public CtgSetup_View() {
      InitializeComponent();
    }
  }
}
