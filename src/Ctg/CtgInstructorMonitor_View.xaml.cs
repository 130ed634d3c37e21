/*
 * Turns mouse input on the instructor monitor chart into either horizontal scrolling or a click. A
 * press records the start point and starts a stopwatch. Moves scroll the display once the pointer
 * has left a square of clickLimit pixels around that point. A release inside the square within 400
 * ms counts as a click, which runs the view model's setup command. Release and leave both clear
 * the start point and reset the stopwatch, so moves without a press do nothing.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lleap.Ui.Base.Bases.UserControls;

namespace CtgGUI.Ctg
{
    /// <summary>
    /// Interaction logic for CtgInstructorMonitor_View.xaml
    /// </summary>
    public partial class CtgInstructorMonitor_View : LleapBaseSpecialIotUserControl
    {
        public CtgInstructorMonitor_View()
        {
            // An exception thrown while loading the XAML is shown in a message box instead of
            // escaping the constructor.
            try
            {
                InitializeComponent();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void Graph_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var pt = e.MouseDevice.GetPosition(this);
            ChartMouseDown(pt);
        }
        private void Graph_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var pt = e.MouseDevice.GetPosition(this);
            ChartMouseUp(pt);
        }

        private void Graph_MouseMove(object sender, MouseEventArgs e)
        {
            var pt = e.MouseDevice.GetPosition(this);
            ChartMouseMove(pt);
        }

        private void Graph_MouseLeave(object sender, MouseEventArgs e)
        {
            var pt = e.MouseDevice.GetPosition(this);
            ChartMouseLeave(pt);
        }

        /// <summary>
        /// startPt is non-null only between a press and the next release or leave. lastPt and
        /// currPt hold the previous and latest accepted drag positions.
        /// </summary>
        Point? startPt;
        Point currPt;
        Point lastPt;
        Stopwatch stopwatch = new Stopwatch();
        int clickLimit = 20;

        private void ChartMouseDown(Point pt)
        {
            stopwatch.Start();
            startPt = pt;
            lastPt = pt;
            currPt = pt;
        }

        private void ChartMouseMove(Point pt)
        {
            if (!CheckIfDrag(pt)) return;

            if (startPt != null)
            {
                var ctg = this.DataContext as CtgInstructorMonitor_VM;
                if (ctg == null) return;

                lastPt = currPt;
                currPt = pt;
                // Scroll grows by the X movement since the previous accepted move. After a press
                // at X 100, moves to 125 and then 130 add 25 and then 5; moves still inside the
                // click square are skipped.
                var change = currPt.X - lastPt.X;
                ctg.CtgDisplay.Scroll += change;
            }
        }

        /// <summary>
        /// if mouse has moved more than an arbitrary amount
        /// eg a click is never just exact same location
        /// </summary>
        private bool CheckIfDrag(Point pt)
        {
            if (startPt == null) return false;
            // Both offsets must be under clickLimit for a click, so a 20 px move on either axis
            // already counts as a drag.
            if (Math.Abs(startPt.Value.X - pt.X) < clickLimit)
                if (Math.Abs(startPt.Value.Y - pt.Y) < clickLimit)
                    return false;
            return true;
        }

        private void ChartMouseUp(Point pt)
        {
            // This is checked before startPt is cleared, because CheckIfDrag returns false once
            // startPt is null.
            if (!CheckIfDrag(pt) && stopwatch.ElapsedMilliseconds < 400)
            {
                ChartClick(pt);
            }
            startPt = null;
            stopwatch.Reset();
        }

        private void ChartMouseLeave(Point pt)
        {
            if (startPt != null)
            {
                startPt = null;
            }
            stopwatch.Reset();
        }

        private void ChartClick(Point pt)
        {
            var ctg = this.DataContext as CtgInstructorMonitor_VM;
            ctg?.SetupExecute();
        }

    }
}
