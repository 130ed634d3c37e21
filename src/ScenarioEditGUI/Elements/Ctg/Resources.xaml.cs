namespace CtgGUI.Controls {
  using System.Windows;
  using System.Windows.Controls;
  using Lleap.Ui.Base.Bases;

  /// <summary>
  /// Interaction logic for Resources.xaml
  /// </summary>
  public partial class Resources : LleapBaseResourceDictionary {
    /// <summary>
    /// Empty constructor. The type adds nothing to its base dictionary here.
    /// </summary>
    public Resources() {
    }
  }
}
