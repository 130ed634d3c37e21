/*
 * Offers a volume button whose menu holds increase and decrease controls. A mouse click or a touch
 * release on the main button shows the menu, and a touch leave hides it. Touch events forwarded by
 * the patient monitor view arrive with a hit-test result. Each handler walks up the visual tree
 * from the hit element until it reaches a known control. On release, increase or decrease changes
 * the view model's Volume by one and stores its text in a unified value.
 */
namespace CtgGUI.Ctg {
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Media;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for VolumeButton.xaml
  /// </summary>
  public partial class VolumeButton : LleapBaseSpecialIotUserControl {
    public VolumeButton() {
      InitializeComponent();
    }

    public enum VolumeStyle {
      Slider,
      Buttons
    }

    private void button_Click(object sender, RoutedEventArgs e) {
      LocalClickEventHandler(sender, e);

      ShowMenu(true);
    }

    /// <summary>
    /// The menu is collapsed first and then made visible only when show is true.
    /// </summary>
    private void ShowMenu(bool show) {
      buttonMenu.Visibility = Visibility.Collapsed;
      if (show) {
        buttonMenu.Visibility = Visibility.Visible;
      }
    }

    internal void CtgTouchLeave(HitTestResult res, Point pt) {
      ShowMenu(false);
    }

    internal void CtgTouchMove(HitTestResult res, Point pt) {

      var elem = res.VisualHit as FrameworkElement;
      while (elem != null) {
        if (elem == button) {
          break;
        }

        elem = VisualTreeHelper.GetParent(elem) as FrameworkElement;
      }
    }

    /// <summary>
    /// The nearest matching ancestor wins; with Volume 5, releasing on IncreaseBtn sets 6 and
    /// stores "6". Nothing happens if the data context is not a patient monitor view model.
    /// </summary>
    internal void CtgTouchUp(HitTestResult res, Point pt) {
      var CtgData = this.DataContext as CtgPatientMonitor_VM;
      if (CtgData == null) {
        return;
      }

      var elem = res.VisualHit as FrameworkElement;
      while (elem != null) {

        if (elem == IncreaseBtn) {
          CtgData.Volume++;
          CtgData.SetUnified("Zalrevel.Control.CTG.Monitor.Volume", CtgData.Volume.ToString());
          break;
        }

        if (elem == DecreaseBtn) {
          CtgData.Volume--;
          CtgData.SetUnified("Zalrevel.Control.CTG.Monitor.Volume", CtgData.Volume.ToString());
          break;
        }

        if (elem == button) {
          ShowMenu(true);
          break;
        }

        elem = VisualTreeHelper.GetParent(elem) as FrameworkElement;
      }
    }

    internal void CtgTouchDown(HitTestResult res, Point pt) {
      var elem = res.VisualHit as FrameworkElement;
      while (elem != null) {
        if (elem == button) {
          break;
        }

        elem = VisualTreeHelper.GetParent(elem) as FrameworkElement;
      }
    }
  }
}
