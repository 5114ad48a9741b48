using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace ObmeTo.Hardware
{
    /// <summary>
    /// Interaction logic for DiagnosticsWindow.xaml
    /// </summary>
    public partial class DiagnosticsWindow : Window
    {
        DispatcherTimer refreshTimer;

        public DiagnosticsWindow()
        {
            InitializeComponent();
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Start();
        }

        /// <summary>
        /// The camera is read only while the window is shown.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            if (IsVisible)
            {
                (DataContext as ObmeToModel).UpdateDiagnostics();
            }
        }

        /// <summary>
        /// Hidden instead of closed, so MainWindow can show the same instance again.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Hide();
        }
    }
}
