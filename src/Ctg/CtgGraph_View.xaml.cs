/*
 * Pushes the measured size of the graph area into the CtgGraph_VM held in graphView's DataContext.
 * It does this on load, on every resize and whenever the data context changes, and does nothing
 * while that context is not a CtgGraph_VM.
 */
using System.Windows;
using System.Windows.Controls;
using Lleap.Ui.Base.Bases.UserControls;

namespace CtgGUI.Ctg
{
    /// <summary>
    /// Interaction logic for CtgGraph_View.xaml
    /// </summary>
    public partial class CtgGraph_View : LleapBaseSpecialIotUserControl
    {
        public CtgGraph_View()
        {
            InitializeComponent();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing null is harmless because the size handler never reads its event arguments.
            Grid_SizeChanged(sender, null);
        }

        public void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var ctg = graphView.DataContext as CtgGraph_VM;
            if (ctg != null)
            {
                double height = 0;
                // The view model's height is the sum of the two rows, so a 300 px FHR row and a
                // 200 px UA row give 500.
                height += FhrRow.ActualHeight;
                height += UaRow.ActualHeight;
                ctg.Width = graphView.ActualWidth;
                ctg.Height = height;
                // In this case the grid height is capped at half the graph width, for example 400
                // for an 800 px wide graph.
                if (Common.IsPM() && ctg.FHR?.Setup?.XMajorTick == 20000)
                {
                    ctg.MaxGridHeight = graphView.ActualWidth / 2;
                }
            }
        }

        private void Grid_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Grid_SizeChanged(sender, null);
        }
    }
}
