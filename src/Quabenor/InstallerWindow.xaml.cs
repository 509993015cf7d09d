/*
 * The installer's main window has one button. It closes the window once the bootstrapper in
 * DataContext reports completion, and otherwise asks that bootstrapper to cancel.
 */
using System;
using System.Windows;

namespace Quabenor
{
    public partial class InstallerWindow : Window
    {
        public InstallerWindow()
        {
            InitializeComponent();
        }

        void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // The cast throws if DataContext holds anything other than an InstallerBootstrapper.
            InstallerBootstrapper bootstrapper = (InstallerBootstrapper)DataContext;
            if (bootstrapper.HasCompleted)
            {
                Close();
            }
            else
            {
                bootstrapper.Cancel();
            }
        }

        // The installer waits in Dispatcher.Run() until the window is gone.
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Dispatcher.InvokeShutdown();
        }
    }
}
