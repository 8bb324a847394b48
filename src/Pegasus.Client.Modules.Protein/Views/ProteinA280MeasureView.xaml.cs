/*
 * Code-behind for the A280 measurement view. It keeps the most recently selected grid row in view
 * and sizes the grid columns to their content on load. It limits integer text boxes to plain digit
 * keys, writes the parsed number into the bound WavelengthContainer, and refreshes row
 * context-menu commands on right-click.
 */
namespace Pegasus.Client.Modules.Protein
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using Pegasus.Client.Core.ViewObjects;
    using Pegasus.Client.Modules.AppBase;

    /// <summary>
    /// Interaction logic for ProteinA280MeasureView.xaml
    /// </summary>
    public partial class ProteinA280MeasureView : UserControl, IMeasureView
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProteinA280MeasureView"/> class.
        /// </summary>
        public ProteinA280MeasureView()
        {
            this.InitializeComponent();
            this.PcDataGrid.SelectionChanged += this.PcDataGrid_SelectionChanged;
        }

        private void PcDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With several rows selected, the last entry in SelectedItems is the one scrolled into
            // view.
            if (this.PcDataGrid.SelectedItem != null)
                this.PcDataGrid.ScrollIntoView(this.PcDataGrid.SelectedItems[this.PcDataGrid.SelectedItems.Count - 1]);
        }

        private void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            if (dataGrid == null) return;

            foreach (var col in dataGrid.Columns)
            {
                // Shrinking to zero and forcing a layout pass before returning to Auto makes each
                // column measure its current content instead of keeping a wider earlier width.
                col.Width = 0;
                dataGrid.UpdateLayout();
                col.Width = DataGridLength.Auto;
            }
        }

        private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Digits are accepted only without Shift, since Shift with a number key yields a
            // symbol. The decimal point, minus and comma are rejected, so only non-negative
            // integers can be typed. Tab, Backspace, Delete and the left and right arrows stay
            // allowed for editing, and every other key is blocked.
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    e.Handled = true;
                }
                else
                {
                    e.Handled = false;
                }
            }
            else if ((e.Key == Key.Decimal) || (e.Key == Key.OemPeriod))
            {
                e.Handled = true;
            }
            else if ((e.Key == Key.Subtract) || (e.Key == Key.OemMinus))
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
            var textBox = (TextBox)sender;
            var be = textBox.GetBindingExpression(TextBox.TextProperty);
            // A failed parse leaves 0, so empty text, "0" or a number too large for int all clear
            // TbValue and Hz to null; for example, "260" sets TbValue to 260.
            int.TryParse(textBox.Text, out var number);
            ((WavelengthContainer)be.ResolvedSource).TbValue = number == 0 ? (double?)null : number;
            if (number == 0)
                ((WavelengthContainer)be.ResolvedSource).Hz = null;
        }

        private void RightClick_OnHandler(object sender, MouseButtonEventArgs e)
        {
            var row = sender as DataGridRow;
            if (row == null) return;

            var menu = row.ContextMenu;
            if (menu == null) return;
            // Commands are refreshed only when the row's menu is visible, so each item's enabled
            // state is re-evaluated through RaiseCanExecuteChanged.
            if (menu.Visibility != Visibility.Visible) return;

            foreach (MenuItem menuItem in menu.Items)
            {
                var command = (Prism.Commands.DelegateCommand)menuItem.Command;
                command?.RaiseCanExecuteChanged();
            }
        }
    }
}
