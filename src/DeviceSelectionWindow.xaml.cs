using System.Windows;

namespace ObmeTo
{
    /// <summary>
    /// Interaction logic for DeviceSelectionWindow.xaml
    /// </summary>
    public partial class DeviceSelectionWindow : Window
    {
        public MainWindow parent;

        public DeviceSelectionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// On a failed open the model shows the SDK's error and this window stays open for another
        /// choice.
        /// </summary>
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            if ((DataContext as ObmeToModel).OpenDevice())
            {
                parent.SignalsConfigWindowMenuItem_Click(this, e);
                Close();
            }
        }
    }
}
