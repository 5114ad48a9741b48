/*
 * Code-behind for the main window, which passes each button, menu, mouse-wheel, checkbox and
 * slider event to one shared ObmeToModel instance. That model is also the DataContext of this
 * window and of the signals, diagnostics and about windows. The constructor builds the model and
 * the diagnostics and about windows. The signals window is made at startup only if the model
 * already reports an opened device; otherwise the open-file and configure handlers create it when
 * first needed. The close, stop and exit paths check the model's GuiStatus before asking the user
 * and stopping the acquisition, while pixel-selection and plot handlers work on the model's
 * LivePlots and mostly return early while it is null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;           // for SaveFileDialog
using Microsoft.WindowsAPICodePack;
using ObmeTo.Hardware;
using System.ComponentModel;
using System.Windows.Markup;
using static ObmeTo.PixelSelectionHandler;
using System.Windows.Threading;

namespace ObmeTo
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        bool openDeviceWindowOpen { get; set; }
        DeviceSelectionWindow deviceSelectionWindow;

        /// <summary>
        /// Null until first needed, unless a device was already open at construction; the
        /// open-file, configure and menu handlers create it once, then reuse and re-show the same
        /// instance.
        /// </summary>
        public SignalsConfigWindow signalsConfigWindow;
        private bool SignalsConfigWindowOpen { get; set; }

        DiagnosticsWindow DiagnosticsWindow;
        AboutWindow aboutWindow;

        /// <summary>
        /// Single model shared by reference with every window this class creates, so a setting
        /// changed in one window shows up in the others through their bindings.
        /// </summary>
        public ObmeToModel obmeToModel;

        #region mainwindow
        public MainWindow()
        {
            InitializeComponent();
            // The model is created first because the device check and every DataContext assignment
            // below read it.
            obmeToModel = new ObmeToModel();
            
            DiagnosticsWindow = new DiagnosticsWindow();
            aboutWindow = new AboutWindow();
            _ = System.Windows.Forms.Screen.PrimaryScreen.Bounds; // here you will get the bounds of your Screen
            // The main window is pinned to the top-left corner, and the signals window is placed
            // at Left 1230 on the same top edge so the two sit side by side.
            this.Top = 0;
            this.Left = 0;
            if (obmeToModel.DeviceIsOpened)
            {
                signalsConfigWindow = new SignalsConfigWindow();
                signalsConfigWindow.DataContext = obmeToModel;
                signalsConfigWindow.Top = 0;
                signalsConfigWindow.Left = 1230;
                signalsConfigWindow.Show();
            }

            DiagnosticsWindow.DataContext = obmeToModel;
            aboutWindow.DataContext = obmeToModel;
            this.DataContext = obmeToModel;
        }
        #endregion

        #region window events
        /// <summary>
        /// Closing asks for confirmation only while GuiStatus is ACQUIRING; in any other state the
        /// window closes without a question. Answering No sets e.Cancel, so the window stays open
        /// and the acquisition continues; Yes raises ForceExit and RequestStop, then closes the
        /// device before the close proceeds.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (obmeToModel.GuiStatus == ObmeToModel.SydadexGuiStatus.ACQUIRING)
            {
                if (System.Windows.MessageBox.Show("Are you sure to stop the ongoing acquisition and exit the application?", "Ongoing Acquisition", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    obmeToModel.ForceExit = true;
                    obmeToModel.RequestStop = true;
                    obmeToModel.CloseDevice();
                }
            }
        }
        #endregion

        #region shared event handler
        /// <summary>
        /// Shared wheel handler for numeric text boxes: the text is parsed as an int, stepped by
        /// one in the wheel direction, written back and pushed to the bound source. Text that is
        /// empty, not a number or outside the int range counts as 0, so scrolling up on "abc" gives
        /// "1" and scrolling down gives "-1".
        /// </summary>
        private void TextBox_NumericScrollIncDec(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender.GetType().Name == "TextBox")
            {
                int val=0;
                try
                {
                    val = int.Parse((sender as System.Windows.Controls.TextBox).Text);
                }
                catch (FormatException)
                {
                    val = 0;
                }
                catch (OverflowException)
                {
                    val = 0;
                }
                catch (ArgumentNullException)
                {
                    val = 0;
                }
                int newVal;
                
                // Any positive Delta, such as 120 for one notch away from the user, adds one; any
                // other delta subtracts one, whatever the notch size.
                if (e.Delta > 0) newVal= val + 1;
                else newVal = val - 1;
                (sender as System.Windows.Controls.TextBox).Text = newVal.ToString();

                // if we want to apply a formatting we have to update the text box
                (sender as System.Windows.Controls.TextBox).GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
            }
            
        }

        /// <summary>
        /// Replays a raw data file: the chosen path and FileReaderMode are stored on the model
        /// before OpenDevice is called, and a cancelled dialog changes nothing.
        /// </summary>
        private void OpenRawFileButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Raw Data File (.Raw.dat)|*.Raw.dat|Any file|*.*";

            // Show open file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                obmeToModel.ReaderModeRawDataPath = filename;
                obmeToModel.FileReaderMode = true;
                if (obmeToModel.OpenDevice())
                {
                    // The signals window is created only after a successful open, and only if it
                    // does not exist yet.
                    if (signalsConfigWindow == null)
                    {
                        signalsConfigWindow = new SignalsConfigWindow();
                        signalsConfigWindow.DataContext = obmeToModel;
                        signalsConfigWindow.Top = 0;
                        signalsConfigWindow.Left = 1230;
                    }
                }
                // This check sits outside the OpenDevice branch, so a window that already exists
                // is shown even when the open returns false.
                if (signalsConfigWindow != null)
                {
                    signalsConfigWindow.Show();
                    signalsConfigWindow.Activate();
                }
            }
        }

        /// <summary>
        /// Device selection runs in a separate non-modal window. The model's device list is
        /// requested first, a fresh window is created on every click with a back reference to this
        /// window, and the handler returns as soon as that window is shown.
        /// </summary>
        private void OpenDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            obmeToModel.GetAvailableDevices();
            deviceSelectionWindow = new DeviceSelectionWindow();
            deviceSelectionWindow.parent = this;
            deviceSelectionWindow.DataContext = obmeToModel;
            obmeToModel.FileReaderMode = false; // assume the user selected device acquisition
            deviceSelectionWindow.Show();
            deviceSelectionWindow.Activate();
        }

        /// <summary>
        /// While acquiring, the device is closed only after a Yes, and a No leaves both the
        /// acquisition and the device as they are. Outside acquisition the device closes at once.
        /// Both closing paths reset InputSourceDescription to an empty string.
        /// </summary>
        private void CloseDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            if (obmeToModel.GuiStatus == ObmeToModel.SydadexGuiStatus.ACQUIRING)
            {
                if (System.Windows.MessageBox.Show("Are you sure to stop the ongoing acquisition and close the device?", "Ongoing Acquisition", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {

                    obmeToModel.ForceExit = true;
                    obmeToModel.RequestStop = true;
                    obmeToModel.CloseDevice();
                    obmeToModel.InputSourceDescription = "";
                }
            }
            else
            {
                obmeToModel.CloseDevice();
                obmeToModel.InputSourceDescription = "";
            }
        }

        private void SetDeadTimeToMin_Click(object sender, RoutedEventArgs e)
        {
            obmeToModel.DeadTimeNs = obmeToModel.DeadTimeMin;
        }

        private void SetActivePixelsToMax_Click(object sender, RoutedEventArgs e)
        {
            obmeToModel.ActivePixels = obmeToModel.ActivePixelsMax;
        }

        /// <summary>
        /// Folder picker from the Windows API Code Pack, whose FileName holds the chosen directory;
        /// a cancelled dialog leaves AcquisitionFilesDirectory unchanged.
        /// </summary>
        private void SetAcquisitionPath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog();
            dialog.IsFolderPicker = true;

            if (dialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
                obmeToModel.AcquisitionFilesDirectory = dialog.FileName;
            }
        }

        /// <summary>
        /// Same create-once-then-show steps as the menu item below; Activate brings a window that
        /// is already open to the front.
        /// </summary>
        private void ConfigureSignalsButton_Click(object sender, RoutedEventArgs e)
        {
            if (signalsConfigWindow == null)
            {
                signalsConfigWindow = new SignalsConfigWindow();
                signalsConfigWindow.DataContext = obmeToModel;
                signalsConfigWindow.Top = 0;
                signalsConfigWindow.Left = 1230;
            }
            signalsConfigWindow.Show();
            signalsConfigWindow.Activate();
        }

        public void SignalsConfigWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (signalsConfigWindow == null)
            {
                signalsConfigWindow = new SignalsConfigWindow();
                signalsConfigWindow.DataContext = obmeToModel;
                signalsConfigWindow.Top = 0;
                signalsConfigWindow.Left = 1230;
            }
            signalsConfigWindow.Show();
            signalsConfigWindow.Activate();
        }

        /// <summary>
        /// DiagnosticsWindow and aboutWindow are built in the constructor, so the null checks here
        /// rebuild them only if the field has been set to null.
        /// </summary>
        private void ViewDiagnosticsWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DiagnosticsWindow == null)
            {
                DiagnosticsWindow = new DiagnosticsWindow();
                DiagnosticsWindow.DataContext = obmeToModel;
            }
            DiagnosticsWindow.Show();
            DiagnosticsWindow.Activate();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (aboutWindow == null)
            {
                aboutWindow = new AboutWindow();
                aboutWindow.DataContext = obmeToModel;
            }
            aboutWindow.Show();
            aboutWindow.Activate();
        }

        private void StartAcqButton_Click(object sender, RoutedEventArgs e)
        {
            obmeToModel.StartAcquisition(false); // false indicate that we want a complete acquisition, not only live monitors updates
        }

        /// <summary>
        /// The stop action depends on the phase: during ACQUIRING a regular stop is requested,
        /// during FINALIZING_ACQUISITION the finalisation is aborted, and in any other state the
        /// click does nothing.
        /// </summary>
        private void StopAcqButton_Click(object sender, RoutedEventArgs e)
        {
            if(obmeToModel.GuiStatus == ObmeToModel.SydadexGuiStatus.ACQUIRING)
            {
                obmeToModel.StopAcquisition();
            }
            else if(obmeToModel.GuiStatus == ObmeToModel.SydadexGuiStatus.FINALIZING_ACQUISITION)
            {
                obmeToModel.AbortAcquisition();
            }
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Closing the main window ends the program, and Window_Closing can still cancel it.
            Close();
        }

        /// <summary>
        /// Pixel selection is re-initialised after the defaults are applied, and both happen only
        /// after a Yes.
        /// </summary>
        private void ResetSettingsToDefault_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Are you sure to reset all configurations to default?", "Configuration Reset Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                obmeToModel.ApplyDefaultSettings();
                obmeToModel.InitPixelSelection();
            }
        }

        /// <summary>
        /// Saves the GUI configuration as XML through the model; a cancelled dialog writes nothing.
        /// </summary>
        private void SaveGuiConfigMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "SydadexGuiConfiguration"; // Default file name
            dlg.DefaultExt = ".txt"; // Default file extension
            dlg.Filter = "Sydadex Gui Configuration File (.xml)|*.xml"; // Filter files by extension

            // Show save file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Save document
                string filename = dlg.FileName;
                obmeToModel.SaveGuiConfiguration(filename);
            }
        }

        private void ExportSydadexConfigFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "SydadexConfiguration"; // Default file name
            dlg.DefaultExt = ".txt"; // Default file extension
            dlg.Filter = "Sydadex Configuration File (.ccf)|*.ccf"; // Filter files by extension

            // Show save file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                // Save document
                string filename = dlg.FileName;
                obmeToModel.ExportSydadexConfiguration(filename);
            }
        }

        /// <summary>
        /// The import dialog offers .ccf configuration files, .dat acquisition files and any file,
        /// and passes whichever path is chosen straight to ImportSydadexConfiguration.
        /// </summary>
        private void ImportSydadexConfigFileMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.FileName = "SydadexConfiguration"; // Default file name
            dlg.DefaultExt = ".txt"; // Default file extension
            dlg.Filter = "Sydadex Configuration File (.ccf)|*.ccf|Sydadex Acquisition File (.dat)|*.dat|Any file|*.*"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                obmeToModel.ImportSydadexConfiguration(filename);
            }
        }

        /// <summary>
        /// Loads an XML configuration through LoadConfigurationFromFile, using the same .xml filter
        /// as the GUI configuration save handler.
        /// </summary>
        private void OpenConfigMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".txt";
            dlg.Filter = "Sydadex Configuration File (.xml)|*.xml";

            // Show open file dialog box
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                obmeToModel.LoadConfigurationFromFile(filename);
            }
        }

        private void SetFileFramesToMaxButton_Click(object sender, RoutedEventArgs e)
        {
            obmeToModel.SetFileFramesToMax();
        }

        private void SetTrigBurstToInfiniteButton_Click(object sender, RoutedEventArgs e)
        {
            // Writes a burst count of 0 to the signal configuration view model; the handler's name
            // ties this value to an unlimited burst.
            obmeToModel.SignalConfigVm.ExternalTriggerBurstCount = 0;
        }
        #endregion

        #region pixel selection window
        /// <summary>
        /// Handles a click on a pixel rectangle in the selection grid. Without Ctrl, every pixel is
        /// first deselected and removed from the group chosen in PixelGroupsListBox, then the
        /// clicked pixel is toggled, so a plain click always leaves just that pixel selected, even
        /// if it was selected before. With Ctrl held, only the clicked pixel flips, which builds
        /// multi-pixel selections. The trends plot is cleared afterwards.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext == null) return;
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            // The rectangle's DataContext is its SelectablePixel, whose index is the position
            // passed to ChangePixelInGrid.
            SelectablePixel senderPixelGroup = (sender as Rectangle).DataContext as SelectablePixel;
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                foreach (var pixelGroup in (this.DataContext as ObmeToModel).DisplaySelectablePixels)
                {
                    pixelGroup.IsSelected = false;
                    (this.DataContext as ObmeToModel).LivePlots.ChangePixelInGrid(false, PixelGroupsListBox.SelectedIndex, pixelGroup.index);
                }
            }
            senderPixelGroup.IsSelected = !senderPixelGroup.IsSelected;
            (this.DataContext as ObmeToModel).LivePlots.ChangePixelInGrid(senderPixelGroup.IsSelected, PixelGroupsListBox.SelectedIndex, senderPixelGroup.index);
            (this.DataContext as ObmeToModel).LivePlots.ClearTrendsPlot();
        }

        private void AddSelGridButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext == null) return;
            (this.DataContext as ObmeToModel).AddPixelSelectionGroup();
        }

        private void RemoveSelGridButton_Click(object sender, RoutedEventArgs e)
        {
            // Removal runs only if at least one group stays unselected, so the last group is never
            // deleted: with 3 groups and 2 selected, 3 - 2 = 1 and the two go; with all 3
            // selected, 3 - 3 = 0 and nothing happens.
            if (PixelGroupsListBox.Items.Count - PixelGroupsListBox.SelectedItems.Count > 0)
            {
                List<int> indexToRemove = new List<int>();

                foreach (object item in PixelGroupsListBox.SelectedItems)
                {
                    indexToRemove.Add(PixelGroupsListBox.Items.IndexOf(item));
                }
                // Indices are removed from highest to lowest so each deletion leaves the lower
                // positions valid: selecting groups 0 and 2 deletes 2 first, then 0, whereas
                // deleting 0 first would shift group 2 to position 1.
                indexToRemove.Sort();
                indexToRemove.Reverse();
                foreach (int index in indexToRemove)
                {
                    (this.DataContext as ObmeToModel).DeletePixelSelectionGroup(index);
                }
                // At least one group remains after the deletes, so index 0 exists and becomes the
                // active group.
                PixelGroupsListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Marks every displayed pixel as selected in the active group, then clears the trends and
        /// rescales the histogram Y axis; nothing happens when no group is selected or LivePlots is
        /// null.
        /// </summary>
        private void SelectAllInGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            if (PixelGroupsListBox.SelectedItems.Count > 0)
            {
                foreach (var pixelGroup in (this.DataContext as ObmeToModel).DisplaySelectablePixels)
                {
                    pixelGroup.IsSelected = true;
                    (this.DataContext as ObmeToModel).LivePlots.ChangePixelInGrid(true, PixelGroupsListBox.SelectedIndex, pixelGroup.index);
                }
                (this.DataContext as ObmeToModel).LivePlots.ClearTrendsPlot();
                (this.DataContext as ObmeToModel).LivePlots.AutoscaleHistogramY();
            }
        }

        private void IntensityAutosetButton_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as ObmeToModel).AutosetPixelIntensity();
        }
        #endregion

        #region graph control
        /// <summary>
        /// Each graph handler returns early while the model has no LivePlots, so these controls can
        /// be used before any plots exist.
        /// </summary>
        private void ResetTrendPlotAxesButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.ResetTrendsPlotAxes();
        }

        private void ClearTrendPlotButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.ClearTrendsPlot();
        }

        private void AutoscaleHistogramsXButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.AutoscaleHistogramX();
        }

        private void AutoscaleHistogramsYButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.AutoscaleHistogramY();
        }

        private void ResetHistogramButton_Click(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.ResetHistogram();
        }

        /// <summary>
        /// The checkbox means linear Y, so its value is inverted: checked turns log Y off, while
        /// unchecked or indeterminate (IsChecked null) turns log Y on.
        /// </summary>
        private void HistogramLinearYCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.SetHistogramsLogY((sender as CheckBox).IsChecked != true);
        }

        /// <summary>
        /// Comparing IsChecked with true maps the indeterminate null state to false, the same as an
        /// unchecked box.
        /// </summary>
        private void AccumulationCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.SetHistoAccumulation((sender as CheckBox).IsChecked == true);
        }

        /// <summary>
        /// The cast to byte drops the fractional part, so a slider value of 127.8 sets alpha 127.
        /// </summary>
        private void HistogramAlphaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.SetHistogramAlpha((byte)e.NewValue);
        }

        private void TrendLogYCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.SetTrendLogY((sender as CheckBox).IsChecked == true);
        }

        private void NormalizeCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            (this.DataContext as ObmeToModel).LivePlots.NormalizeForNumberOfPixels = (sender as CheckBox).IsChecked == true;
        }

        /// <summary>
        /// Text that is not a number leaves the factor as it is.
        /// </summary>
        private void TimeScalingTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as ObmeToModel).LivePlots == null) return;
            // TryParse reads the text with the current culture, so the decimal separator it
            // expects depends on the system's regional settings.
            if (double.TryParse((sender as TextBox).Text, out double factor))
            {
                (this.DataContext as ObmeToModel).LivePlots.TimeScalingFactor = factor;
            }
        }
        #endregion

        #region configurations
        private void StartLiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Replay from a file uses the full acquisition run, while a hardware device uses the
            // run that only updates the live monitors.
            if (obmeToModel.FileReaderMode)
            {
                obmeToModel.StartAcquisition(false); // in live from file we want to stop the replay when a condition is reached
            }
            else
            {
                obmeToModel.StartAcquisition(true); // true indicate that we want a simulation of the acquisition
            }
        }

        /// <summary>
        /// Start stays enabled while at least one of the four outputs (time tags, raw, histograms,
        /// frames) is on, and is disabled when all four are off.
        /// </summary>
        private void AcqCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (obmeToModel.AcqTimeTagsEnable ||
                obmeToModel.AcqRawEnable ||
                obmeToModel.AcqHistogramsEnable ||
                obmeToModel.AcqFramesEnable)
            {
                obmeToModel.StartButtonEnable = true;
            }
            else
            {
                obmeToModel.StartButtonEnable = false;
            }
        }

        #endregion
    }
}
