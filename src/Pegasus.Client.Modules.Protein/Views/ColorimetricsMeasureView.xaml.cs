/*
 * Code-behind for the colorimetrics measurement view: it keeps the most recent grid selection
 * scrolled into view, sizes grid columns to content on load, limits integer text boxes to
 * unshifted digits and editing keys, writes parsed text into the bound WavelengthContainer, and
 * refreshes context-menu command states on right click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Pegasus.Client.Core;
using Pegasus.Client.Core.CommonUI;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;
using Prism.Commands;
using UserControl = System.Windows.Controls.UserControl;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    ///     Interaction logic for ColorimetricsMeasureView.xaml
    /// </summary>
    public partial class ColorimetricsMeasureView : UserControl, IMeasureView
    {
        public ColorimetricsMeasureView()
        {
            InitializeComponent();
            this.PcDataGrid.SelectionChanged += PcDataGrid_SelectionChanged;
        }

        private void PcDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PcDataGrid.SelectedItem != null)
            { 
                // With multiple selection, scrolls to the last entry of SelectedItems rather than
                // SelectedItem, so the newest extension of the selection stays visible.
                PcDataGrid.ScrollIntoView(PcDataGrid.SelectedItems[PcDataGrid.SelectedItems.Count - 1]);
            }
         }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid != null)
            {
                foreach (var col in dataGrid.Columns)
                {
                    // Setting width to 0 and running a layout pass before switching to Auto makes
                    // each column re-measure from its loaded content instead of keeping an earlier
                    // width.
                    col.Width = 0;
                    dataGrid.UpdateLayout();
                    col.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
                }
            }
        }

        private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((((e.Key >= Key.D0 && e.Key <= Key.D9)) ||
                 ((e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))))
            {
                // Shift with a digit key types a symbol, so shifted digits are blocked and only
                // plain digits pass.
                if ((Keyboard.IsKeyDown(Key.LeftShift)) ||
                    (Keyboard.IsKeyDown(Key.RightShift)))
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
                e.Handled = true;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            BindingExpression expression = textBox.GetBindingExpression(TextBox.TextProperty);

            // Only a non-zero integer is stored; "0", empty text or "12a" clear both TbValue and
            // Hz on the bound WavelengthContainer.
            if (int.TryParse(textBox.Text, out int value) && value != 0)
            {
                ((WavelengthContainer)expression.ResolvedSource).TbValue = value;
            }
            else
            {
                ((WavelengthContainer)expression.ResolvedSource).TbValue = null;
                ((WavelengthContainer)expression.ResolvedSource).Hz = null;
            }
        }

        private void RightClick_OnHandler(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row == null)
            {
                return;
            }

            var contextMenu = row.ContextMenu;
            if (contextMenu == null)
            {
                return;
            }

            // Only a visible context menu has its commands refreshed.
            if (contextMenu.Visibility != Visibility.Visible)
            {
                return;
            }

            // Raising CanExecuteChanged on each item's DelegateCommand updates enablement for the
            // clicked row; items with a null command are skipped by the null-conditional call.
            foreach (var item in contextMenu.Items)
            {
                ((DelegateCommand)((MenuItem)item).Command)?.RaiseCanExecuteChanged();
            }
        }
    }
}
