/*
 * Intercepts closing of the host window so that the view model's cancel command handles it instead
 * of a direct close. The command comes from whichever of CtgManagePresets_VM or CtgSetup_VM is the
 * DataContext.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Lleap.Ui.Base.Bases.UserControls;
using Lleap.Ui.Base.Bases;

namespace CtgGUI.Ctg
{
    /// <summary>
    /// Interaction logic for CtgManagePresets_View.xaml
    /// </summary>
    public partial class CtgManagePresets_View : LleapBaseSpecialIotUserControl
    {
        public CtgManagePresets_View()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // manage X close window
            window.Closing -= window_Closing;
            window.Closing += window_Closing;

            // Clearing and restoring the same DataContext makes every binding re-evaluate against
            // it.
            var ctx = DataContext;
            DataContext = null;
            DataContext = ctx;
        }

        void window_Closing(object sender, CancelEventArgs e)
        {
            // A close whose call stack includes CancelCommand goes ahead. Any other close is
            // cancelled, and the cancel command is queued on the UI dispatcher so it runs after
            // this handler returns.
            if (Environment.StackTrace.Contains("CancelCommand"))
            {
                return;
            }

            e.Cancel = true;
            var t = new Task(() =>
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var vm = DataContext as CtgManagePresets_VM;
                    if (vm != null)
                    {
                        vm.CancelCommand.Execute(null);
                    }

                    var setupVm = DataContext as CtgSetup_VM;
                    if (setupVm != null)
                    {
                        setupVm.CancelCommand.Execute(null);
                    }
                }));
                
            });
            t.Start();
        }
    }
}
