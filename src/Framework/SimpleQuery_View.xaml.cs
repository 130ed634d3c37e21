/*
 * Loads the XAML view that WindowManager pairs by name with SimpleQuery_VM.
 */
using System.Windows.Controls;

namespace CtgGUI.Framework
{
    public partial class SimpleQuery_View : UserControl
    {
        public SimpleQuery_View()
        {
            InitializeComponent();
        }
    }
}
