/*
 * Edits gate and laser signal patterns in two grids, working on the SignalConfigVm of the
 * ObmeToModel data context. When a grid's current cell changes, its binding group is committed. On
 * success the entries' edit flags are cleared and the view model recomputes actual time values and
 * plots. On failure every entry's edit is cancelled and the first validation error is shown under
 * a recoverable-error GUI status. The start tab chooses internal or external start, and closing
 * only hides the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;

namespace ObmeTo
{
    /// <summary>
    /// Interaction logic for SignalsConfigWindow.xaml
    /// </summary>
    public partial class SignalsConfigWindow : Window
    {
        public SignalsConfigWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Cancelling the close keeps this instance and its bindings alive, and Hide makes it
        /// invisible instead.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Hide Window instead of closing it
            e.Cancel = true;
            Hide();
        }



        /*Make sure data is recorded without pressing Enter (when changing tabs*/
        private void OnGateDataGridEdited()
        {
            var vm = (DataContext as ObmeToModel).SignalConfigVm;
            if (vm == null) return;

            // CommitEdit returns false when any validation rule of the binding group fails, which
            // selects the cancel-and-report branch.
            if (DataGridGate.BindingGroup.CommitEdit())
            {
                foreach (SignalPatternEntry item in DataGridGate.ItemsSource)
                {
                    // A newly added entry loses only its isNew flag on its first successful
                    // commit, while existing entries leave edit mode.
                    if (item.isNew) item.isNew = false;
                    else item.inEdit = false;
                }
                vm.UpdateActualTimeValues();
                vm.UpdatePlots();
            }
            else
            {
                foreach (var item in DataGridGate.ItemsSource) (item as SignalPatternEntry).CancelEdit();
                (DataContext as ObmeToModel).GuiStatus = ObmeToModel.SydadexGuiStatus.ERROR_RECOVERABLE;
                // The modal message box blocks until dismissed, so the ERROR_RECOVERABLE status
                // lasts as long as the error is shown.
                MessageBox.Show(DataGridGate.BindingGroup.ValidationErrors[0].ErrorContent.ToString(), "INVALID PATTERN", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Status returns to IDLE only if nothing changed it while the box was open.
                if ((DataContext as ObmeToModel).GuiStatus == ObmeToModel.SydadexGuiStatus.ERROR_RECOVERABLE) (DataContext as ObmeToModel).GuiStatus = ObmeToModel.SydadexGuiStatus.IDLE;
            }
        }

        private void GateDataGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            OnGateDataGridEdited();
        }



        /*Make sure data is recorded without pressing Enter (when changing tabs*/
        private void OnLaserDataGridEdited()
        {
            var vm = (DataContext as ObmeToModel).SignalConfigVm;
            if (vm == null) return;

            if (DataGridLaser.BindingGroup.CommitEdit())
            {
                // Here the view model is updated before the flags are cleared, the reverse of the
                // gate grid's order.
                vm.UpdateActualTimeValues();
                vm.UpdatePlots();

                foreach (SignalPatternEntry item in DataGridLaser.ItemsSource)
                {
                    if (item.isNew) item.isNew = false;
                    else item.inEdit = false;
                }
            }
            else
            {
                foreach (var item in DataGridLaser.ItemsSource) (item as SignalPatternEntry).CancelEdit();
                (DataContext as ObmeToModel).GuiStatus = ObmeToModel.SydadexGuiStatus.ERROR_RECOVERABLE;
                MessageBox.Show(DataGridLaser.BindingGroup.ValidationErrors[0].ErrorContent.ToString(), "INVALID PATTERN", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                if ((DataContext as ObmeToModel).GuiStatus == ObmeToModel.SydadexGuiStatus.ERROR_RECOVERABLE) (DataContext as ObmeToModel).GuiStatus = ObmeToModel.SydadexGuiStatus.IDLE;
            }
        }

        private void LaserDataGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            OnLaserDataGridEdited();
        }

        private void StartTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = (DataContext as ObmeToModel).SignalConfigVm;
            if (vm == null) return;

            // Tab index 0 means internal start, and any other tab means external.
            if ((sender as TabControl).SelectedIndex == 0)
            {
                vm.StartIsInternal = true;
            }
            else
            {
                vm.StartIsInternal = false;
            }
        }

        private void TextBox_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

    }
}
