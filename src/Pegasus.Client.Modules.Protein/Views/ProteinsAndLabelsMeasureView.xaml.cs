/*
 * Code-behind for a measurement view implementing IMeasureView. It keeps the latest selected grid
 * row scrolled into view and sizes grid columns to their content on load. It limits integer text
 * boxes to digit and editing keys and writes typed values into the bound WavelengthContainer. On
 * right click it refreshes the enabled state of context-menu commands.
 */
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pegasus.Client.Core.CommonUI.Controls;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Interaction logic for ProteinsAndLabelsMeasureView.xaml
    /// </summary>
    public partial class ProteinsAndLabelsMeasureView : IMeasureView
    {
        public ProteinsAndLabelsMeasureView()
        {
            this.InitializeComponent();

            // Subscribed after InitializeComponent, because PcDataGrid exists only once the XAML
            // is loaded.
            this.PcDataGrid.SelectionChanged += this.PcDataGrid_SelectionChanged;
        }

        private void PcDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PcDataGrid.SelectedItem != null)
            {
                // With several rows selected, scrolls to the last entry in SelectedItems rather
                // than to SelectedItem.
                this.PcDataGrid.ScrollIntoView(this.PcDataGrid.SelectedItems[this.PcDataGrid.SelectedItems.Count - 1]);
            }
        }

        /// <summary>
        /// Auto-sets each column width on load
        /// </summary>
        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid != null)
            {
                foreach (var column in dataGrid.Columns)
                {
                    // Collapsing to zero and forcing a layout pass before switching to Auto makes
                    // the column re-measure, so it can shrink to its content instead of keeping an
                    // earlier, wider width.
                    column.Width = new DataGridLength(0);
                    dataGrid.UpdateLayout();
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
                }
            }
        }

        private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Allow numbers and tab, delete, backspace
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
            {
                // Shift with a top-row digit key types a symbol, so that combination is blocked.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
            else if (e.Key == Key.Decimal || e.Key == Key.OemPeriod)
            {
                e.Handled = true;
            }
            else if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                e.Handled = true;
            }
            else if (e.Key == Key.OemComma)
            {
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                e.Handled = false;
            }

            else if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = false;
            }

            else
            {
                // Anything else
                e.Handled = true;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txtBox = (TextBox)sender;
            // Get binding expression
            var be = txtBox.GetBindingExpression(TextBox.TextProperty);

            // Retrieve wavelengthcontainer tbvalue
            int textBoxValue;
            // TryParse leaves 0 on failure, so empty text, "abc" and "0" all take the else branch
            // and clear both TbValue and Hz.
            int.TryParse(txtBox.Text, out textBoxValue);

            // Requires the box's Text to be bound to a WavelengthContainer, since ResolvedSource
            // is cast to that type.
            if (textBoxValue != 0)
            {
                ((WavelengthContainer)be.ResolvedSource).TbValue = textBoxValue;
            }
            else
            {
                ((WavelengthContainer)be.ResolvedSource).TbValue = null;
                ((WavelengthContainer)be.ResolvedSource).Hz = null;
            }
        }

        private void RightClick_OnHandler(object sender, MouseButtonEventArgs e)
        {
            // This fires on a right click of the specified DataGridRow
            var row = sender as DataGridRow;
            if (row == null) return;

            var contextMenu = row.ContextMenu;
            if (contextMenu == null) return;

            if (contextMenu.Visibility != Visibility.Visible) return;

            foreach (var item in contextMenu.Items)
            {
                // Requires each menu item to be a MenuItem whose command is a DelegateCommand or
                // null; null commands are skipped.
                var command = (DelegateCommand)((MenuItem)item).Command;

                // Re-evaluates CanExecute so each item's enabled state matches the current state
                // when the menu opens.
                command?.RaiseCanExecuteChanged();
            }
        }
    }
}
