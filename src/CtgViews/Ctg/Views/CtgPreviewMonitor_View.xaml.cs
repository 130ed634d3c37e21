/*
 * Lets a preview chart be dragged sideways with the mouse, using the same 20-unit, 400 ms press
 * rules as the patient monitor view. Taps are detected but do nothing. After loading it subscribes
 * to the display's property changes and reloads data whenever Scroll or AutoScroll changes. On
 * load and on resize it makes the graph recompute its size, then rebuilds the view model's data.
 */
namespace CtgGUI.Ctg {
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using Lleap.Ui.Base.Bases.UserControls;

  /// <summary>
  /// Interaction logic for CtgPreviewMonitor_View.xaml
  /// </summary>
  public partial class CtgPreviewMonitor_View : LleapBaseSpecialIotUserControl {

    /// <summary>
    /// Movement under this many units on both axes is not a drag.
    /// </summary>
    int clickLimit = 20;

    /// <summary>
    /// Null when no press is active; ChartMouseMove and CheckIfDrag depend on it.
    /// </summary>
    Point? startPt = null;
    Point currPt;
    Point lastPt;
    /// <summary>
    /// Measures how long the press has lasted; it is reset on release or leave.
    /// </summary>
    System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();

    public CtgPreviewMonitor_View() {
      InitializeComponent();
    }

    void CtgDisplay_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      var CtgData = this.DataContext as CtgPreviewMonitor_VM;
      if (CtgData == null) {
        return;
      }

      // Only scroll-related changes reload data; other display properties are ignored.
      if(e.PropertyName == "Scroll" 
        || e.PropertyName == "AutoScroll") {
        CtgData.RefreshData();
      }

    }

    private void CtgGraph_View_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
      var CtgData = this.DataContext as CtgPreviewMonitor_VM;
      if (CtgData != null) {
        // The graph's size handler is called directly with null arguments before the data is
        // rebuilt for the new size.
        graph.Grid_SizeChanged(null, null);
        CtgData.RecreateData();
      }
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
      var CtgData = this.DataContext as CtgPreviewMonitor_VM;
      if (CtgData != null) {
        this.graph.Grid_SizeChanged(null, null);
        CtgData.RecreateData();
        // Removing before adding keeps one subscription even if Loaded fires more than once.
        CtgData.CtgDisplay.PropertyChanged -= CtgDisplay_PropertyChanged;
        CtgData.CtgDisplay.PropertyChanged += CtgDisplay_PropertyChanged;
      }
    }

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
    /// Leaving the graph cancels the press, so a release elsewhere is not taken as a tap.
    /// </summary>
    private void Graph_MouseLeave(object sender, MouseEventArgs e) {
      var pt = e.MouseDevice.GetPosition(this);
      ChartMouseLeave(pt);
    }

    private void ChartMouseDown(Point pt) {
      stopwatch.Start();
      startPt = pt;
      lastPt = pt;
      currPt = pt;
    }

    /// <summary>
    /// Scrolls by the X change since the last move once the pointer is 20 units from the press
    /// point; a move from X=40 to X=25 after dragging subtracts 15.
    /// </summary>
    private void ChartMouseMove(Point pt) {
      if (!CheckIfDrag(pt)) {
        return;
      }

      if (startPt.HasValue) {
        var CtgData = this.DataContext as CtgPreviewMonitor_VM;
        if (CtgData == null) {
          return;
        }

        lastPt = currPt;
        currPt = pt;

        var delta = currPt.X - lastPt.X;

        CtgData.CtgDisplay.Scroll += delta;
      }
    }

    private bool CheckIfDrag(Point pt) {
      if (!startPt.HasValue) {
        return false;
      }

      if (System.Math.Abs(startPt.Value.X - pt.X) < clickLimit) {
        if (System.Math.Abs(startPt.Value.Y - pt.Y) < clickLimit) {
          return false;
        }
      }
      return true;
    }

    private void ChartMouseUp(Point pt) {
      // A tap needs a release within 20 units of the press and under 400 ms.
      if (!CheckIfDrag(pt) && stopwatch.ElapsedMilliseconds < 400) {
        ChartClick(pt);
      }

      startPt = null;
      stopwatch.Reset();
    }

    private void ChartMouseLeave(Point pt) {
      if (startPt.HasValue) {
        startPt = null;
      }
      stopwatch.Reset();
    }

    /// <summary>
    /// A detected tap ends here with no action.
    /// </summary>
    private void ChartClick(Point pt) {
    }

  }
}
