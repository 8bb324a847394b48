using System.ComponentModel;
using System.Windows;
using Prism.Services.Dialogs;

namespace ProteinShell
{
    /// <summary>The window the dialog service shows a dialog view in: Content, DataContext, Show, ShowDialog, Close and Closed come from <see cref="Window"/>.</summary>
    public partial class DialogWindow : Window, IDialogWindow
    {
        /// <summary>
        /// WPF only accepts an Owner that has already been shown, so the main window becomes the
        /// owner only once it is visible; otherwise the dialog opens without one.
        /// </summary>
        public DialogWindow()
        {
            InitializeComponent();
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
            }
        }

        public IDialogResult Result { get; set; }

        /// <summary>Only the dialog's own buttons close it, so its callback learns whether the user chose OK or Cancel.</summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Result is still null when the close comes from the window itself rather than from
            // the view model's request, and such a close is cancelled.
            e.Cancel = Result == null;
            base.OnClosing(e);
        }
    }
}
