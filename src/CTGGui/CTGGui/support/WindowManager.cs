/*
 * Shows a view model in a WPF window. CreateWindow finds the view type in this assembly by its
 * name, builds it with the view model as DataContext, and wraps it in a Window that has the same
 * DataContext. The two factories then set the window's title, owner, size and style. Each returns
 * the window inside a Dialog, and the caller shows it through IDialog's Show or ShowDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CtgGUI
{
    public interface IDialog
    {
        void Show();
        void ShowDialog();
        void Close();
        void BringToFront();
    }

    /// <summary>
    /// Opens a view model in a window: the content is the view named after it (X_VM shows X_View),
    /// the view model is the DataContext and its Title the window's title.
    /// </summary>
    public static class WindowManager
    {
        /// <summary>
        /// A thin wrapper that passes each IDialog call to the Window it holds.
        /// </summary>
        class Dialog : IDialog
        {
            public Window Window;

            public void Show() { Window.Show(); }
            public void ShowDialog() { Window.ShowDialog(); }
            public void Close() { Window.Close(); }

            public void BringToFront()
            {
                // A minimized window is first set back to Normal, then activated.
                if (Window.WindowState == WindowState.Minimized)
                {
                    Window.WindowState = WindowState.Normal;
                }
                Window.Activate();
            }
        }

        static Window CreateWindow(object viewModel)
        {
            // Every "_VM" in the name is replaced, so CtgSetup_VM looks for CtgSetup_View.
            var viewName = viewModel.GetType().Name.Replace("_VM", "_View");
            // Only this assembly is searched, so a view must live here. If no type matches, First
            // throws InvalidOperationException.
            var viewType = typeof(WindowManager).Assembly.GetTypes().First(t => t.Name == viewName);
            // The view type needs a public parameterless constructor and must be a
            // FrameworkElement, or the cast fails.
            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            view.DataContext = viewModel;

            return new Window { Content = view, DataContext = viewModel };
        }

        public static IDialog CreateOldStyleDialog(object viewModel, bool hasOwner = true, bool resizable = false,
            double? width = null, double? height = null, bool sizeToContent = false)
        {
            var window = CreateWindow(viewModel);
            // The title is bound to the view model's Title through the window's DataContext, so it
            // follows that property.
            window.SetBinding(Window.TitleProperty, new Binding("Title"));
            // The window gets an owner only when an application is running and its main window is
            // a different window; it then opens centred on that owner.
            if (hasOwner && Application.Current != null && Application.Current.MainWindow != window)
            {
                window.Owner = Application.Current.MainWindow;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;
            if (width.HasValue) window.Width = width.Value;
            if (height.HasValue) window.Height = height.Value;
            // Without a width, the window sizes itself to its content. With a width and
            // sizeToContent false, the given size is kept.
            if (sizeToContent || !width.HasValue) window.SizeToContent = SizeToContent.WidthAndHeight;
            return new Dialog { Window = window };
        }

        /// <summary>
        /// The title is set once here rather than bound. Position, size, style and state all come
        /// from the caller.
        /// </summary>
        public static IDialog CreateCustomDialog(object viewModel, string title, double left, double top, double width, double height,
            WindowStyle style, WindowState state, WindowStartupLocation location, ResizeMode resizeMode = ResizeMode.CanResize, bool sizeToContent = false)
        {
            var window = CreateWindow(viewModel);
            window.Title = title;
            window.Left = left;
            window.Top = top;
            window.Width = width;
            window.Height = height;
            window.WindowStyle = style;
            window.WindowState = state;
            window.WindowStartupLocation = location;
            window.ResizeMode = resizeMode;
            if (sizeToContent) window.SizeToContent = SizeToContent.WidthAndHeight;
            return new Dialog { Window = window };
        }
    }
}
