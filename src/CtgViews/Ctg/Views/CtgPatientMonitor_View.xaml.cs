/*
 * Turns mouse and touch input on a fetal monitor chart into horizontal scrolling and taps. A press
 * records its start point and starts a stopwatch. Movement beyond 20 units adds each step's X
 * change to the view model's scroll offset. A release that stayed within 20 units and came under
 * 400 ms counts as a tap, which either sets the probe-connected value or toggles the volume
 * button. Touch calls hit-test and walk up the visual tree to the control touched, remembering it
 * in startCtrl so move and up events act only while the touch stays on that control.
 */
namespace CtgGUI.Ctg {
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for CtgPatientMonitor_View.xaml
  /// </summary>
  public partial class CtgPatientMonitor_View : LleapBaseSpecialIotUserControl {
    /// <summary>
    /// A press whose point stays less than this many units from the start on both X and Y is not a
    /// drag.
    /// </summary>
    int clickLimit = 20;

    /// <summary>
    /// Null means no press is in progress, so CheckIfDrag reports no drag and moves do not scroll.
    /// </summary>
    Point? startPt = null;
    /// <summary>
    /// currPt and lastPt hold the two most recent drag positions; their X difference is the scroll
    /// step.
    /// </summary>
    Point currPt;
    Point lastPt;
    /// <summary>
    /// Times the current press from ChartMouseDown; it is reset on release or leave so the next
    /// press starts from zero.
    /// </summary>
    System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

    public CtgPatientMonitor_View() {
      // An exception while building the XAML content is shown in a message box instead of being
      // thrown from the constructor.
      try {
        InitializeComponent();
      } catch (Exception exp) {
        System.Windows.MessageBox.Show(exp.ToString());
      }
    }

    private void Grid_SizeChanged(object sender, SizeChangedEventArgs e) {  }

    /// <summary>
    /// Mouse positions are taken relative to this control, the same space the touch methods
    /// hit-test in, so both input paths share the Chart methods.
    /// </summary>
    private void Graph_MouseDown(object sender, MouseButtonEventArgs e) {
      var pt = e.MouseDevice.GetPosition(this);
      ChartMouseDown(pt);
    }

    private void Graph_MouseUp(object sender, MouseButtonEventArgs e) {
      var pt = e.MouseDevice.GetPosition(this);
      ChartMouseUp(pt);
    }

    private void Graph_MouseMove(object sender, MouseEventArgs e) {
      var pt = e.MouseDevice.GetPosition(this);
      ChartMouseMove(pt);
    }

    /// <summary>
    /// All three points start at the press point, so the first scroll step is measured from where
    /// the press began.
    /// </summary>
    private void ChartMouseDown(Point pt) {
      stopwatch.Start();
      startPt = pt;
      lastPt = pt;
      currPt = pt;
    }

    /// <summary>
    /// Example: press at X=100, move to X=115 gives no scroll (inside 20 units) and currPt stays
    /// 100; move to X=130 adds 30 to Scroll; then X=125 adds -5.
    /// </summary>
    private void ChartMouseMove(Point pt) {
      if (!CheckIfDrag(pt)) {
        return;
      }

      if (startPt.HasValue) {
        var CtgData = this.DataContext as CtgPatientMonitor_VM;
        if (CtgData == null) {
          return;
        }

        lastPt = currPt;
        currPt = pt;

        var delta = currPt.X - lastPt.X;

        CtgData.CtgDisplay.Scroll += delta;
      }
    }

    /// <summary>
    /// Returns true only during a press once the point is at least clickLimit away on X or on Y;
    /// from (0,0), (19,19) is no drag and (20,0) is a drag.
    /// </summary>
    private bool CheckIfDrag(Point pt) {
      if (!startPt.HasValue) {
        return false;
      }

      if (Math.Abs(startPt.Value.X - pt.X) < clickLimit) {
        if (Math.Abs(startPt.Value.Y - pt.Y) < clickLimit) {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The drag test uses the release point, so a fast press that moves away and returns within 20
    /// units still counts as a tap. Press state is cleared either way.
    /// </summary>
    private void ChartMouseUp(Point pt) {
      if (!CheckIfDrag(pt) && stopwatch.ElapsedMilliseconds < 400) {
        ChartClick(pt);
      }

      startPt = null;
      stopwatch.Reset();
    }

    /// <summary>
    /// Abandons the press without a tap, so a later release does not click.
    /// </summary>
    private void ChartMouseLeave(Point pt) {
      if (startPt.HasValue) {
        startPt = null;
      }
      stopwatch.Reset();
    }

    /// <summary>
    /// While the probe value reads "False", a tap only sets it to "True"; later taps hide or show
    /// the volume button.
    /// </summary>
    private void ChartClick(Point pt) {
      var CtgData = this.DataContext as CtgPatientMonitor_VM;
      if (CtgData == null) {
        return;
      }

      if (CtgData.GetUnified("Zalrevel.Control.CTG.ProbeConnected") == "False") {
        CtgData.SetUnified("Zalrevel.Control.CTG.ProbeConnected", "True");
        return;
      }

      if (CtgData.ShowVolume) {
        CtgData.ShowVolume = false;
      } else {
        // The button's left and top margins take the tap point in this control's coordinates, so
        // it appears where the user tapped.
        volumeBtn.Margin = new Thickness(pt.X, pt.Y, 0, 0);
        CtgData.ShowVolume = true;
      }
    }

    public void Reset() { }

    /// <summary>
    /// startCtrl is the control a touch began on, cleared when the touch leaves it or ends;
    /// latestCtrl is the control from the previous touch down.
    /// </summary>
    FrameworkElement startCtrl = null;
    FrameworkElement latestCtrl = null;

    /// <summary>
    /// Walks up from the hit element until it reaches a known control; res ends as that control, or
    /// null if none matched.
    /// </summary>
    public void CtgTouchDown(Point pt) {
      var result = VisualTreeHelper.HitTest(this, pt);
      if (result == null) {
        return;
      }

      var res = result.VisualHit as FrameworkElement;

      while (res != null) {

        if (res == toStartBtn) {
          // For both skip buttons the point is converted to screen coordinates, which the
          // volume-leave call below relies on.
          pt = this.PointToScreen(pt);

          break;
        }
        if (res == toEndBtn) {
          pt = this.PointToScreen(pt);

          break;
        }
        if (res == volumeBtn) {
          pt = this.PointToScreen(pt);

          volumeBtn.CtgTouchDown(result, pt);

          break;
        }
        // The speed button only stops the walk here; its action runs on touch up.
        if (res is Button && res.Name == "CtgSpeedButton") {
          break;
        }

        if (res == GraphContainer) {
          ChartMouseDown(pt);
          break;
        }
        
        res = VisualTreeHelper.GetParent(res) as FrameworkElement;
      }

      startCtrl = res;

      if (latestCtrl == volumeBtn && res != volumeBtn) {
        // pt is already in screen coordinates when a skip button was hit, so it is converted only
        // in the other cases.
        volumeBtn.CtgTouchLeave(result, res == toStartBtn || res == toEndBtn ? pt : this.PointToScreen(pt));
      }

      latestCtrl = res;
    }

    /// <summary>
    /// If the touch has moved off the control it started on, the chart press is cancelled or the
    /// volume menu closed, and startCtrl is cleared so the release does nothing. Exceptions thrown
    /// during a move are caught and ignored.
    /// </summary>
    public void CtgTouchMove(Point pt) {
      try {
        var result = VisualTreeHelper.HitTest(this, pt);
        if (result == null) {
          return;
        }

        var res = result.VisualHit as FrameworkElement;

        while (res != null) {

          // Skip buttons act only on release, so moves over them end the walk with no effect.
          if (res == toStartBtn || res == toEndBtn) {
            break;
          }
          if (res == volumeBtn) {
            pt = this.PointToScreen(pt);

            volumeBtn.CtgTouchMove(result, pt);
            break;
          }
          if (res == GraphContainer) {
            ChartMouseMove(pt);
            break;
          }
          if (res is Button && res.Name == "CtgSpeedButton") {
            break;
          }


          res = VisualTreeHelper.GetParent(res) as FrameworkElement;
        }

        if (startCtrl != null && res != startCtrl) {
          if (startCtrl == GraphContainer) {
            ChartMouseLeave(pt);
          }

          if (startCtrl == volumeBtn) {
            volumeBtn.CtgTouchLeave(result, this.PointToScreen(pt));
          }

          startCtrl = null;
        }
      } catch { }
    }

    /// <summary>
    /// Acts only when startCtrl is still set, and on the control under the release point. Skip
    /// buttons run their commands from that element's view model, and the speed button toggles the
    /// region.
    /// </summary>
    public void CtgTouchUp(Point pt) {
      var result = VisualTreeHelper.HitTest(this, pt);
      if (result == null) {
        return;
      }

      var res = result.VisualHit as FrameworkElement;

      while(startCtrl != null && res != null) {

        if (res == toStartBtn) {
          (res.DataContext as CtgPatientMonitor_VM).CtgDisplay.SkipToStartCmd.Execute(null);
          break;
        }
        if (res == toEndBtn) {
          (res.DataContext as CtgPatientMonitor_VM).CtgDisplay.SkipToEndCmd.Execute(null);
          break;
        }
        if (res == volumeBtn) {
          pt = this.PointToScreen(pt);

          volumeBtn.CtgTouchUp(result, pt);
          break;
        }
        if (res == GraphContainer) {
          ChartMouseUp(pt);
          break;
        }

        if (res is Button && res.Name == "CtgSpeedButton") {
          var CtgData = this.DataContext as CtgPatientMonitor_VM;
          if (CtgData == null) {
            break;
          }

          CtgData.ToggleRegion();
          break;
        }

        res = VisualTreeHelper.GetParent(res) as FrameworkElement;
      }

      startCtrl = null;
    }

    public void MouseLeftWindow() {
      // ChartMouseLeave does not use the point, so the current mouse position only fills the
      // argument.
      ChartMouseLeave(Mouse.GetPosition(this));
    }

    public void PrepareToClose() {
      (DataContext as CtgPatientMonitor_VM).PrepareToClose();
    }
  }
}
