/*
 * Code-behind for a measurement view that keeps the newest selected grid row visible, limits
 * typing in integer boxes to unshifted digits and editing keys, refreshes context-menu command
 * states on right click, and writes parsed text straight into the bound WavelengthContainer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Client.Modules.AppBase;

namespace Pegasus.Client.Modules.Protein
{
	/// <summary>
	/// Interaction logic for ProteinA205MeasureView.xaml
	/// </summary>
	public partial class ProteinA205MeasureView : IMeasureView
    {
        public ProteinA205MeasureView()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, because PcDataGrid exists only once the XAML
            // has loaded.
            PcDataGrid.SelectionChanged += PcDataGrid_SelectionChanged;
        }

        private void PcDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, so nothing is scrolled then.
            if (PcDataGrid.SelectedItem != null)
            {
                // Keeps the last selected measurement in view. Eliminates need to frequently scroll down.
                PcDataGrid.ScrollIntoView(PcDataGrid.SelectedItems[PcDataGrid.SelectedItems.Count - 1]);
            }
        }

        /// <summary>
        /// Allows only digits from the top row or the numpad, plus Tab, Backspace, Delete, Left and
        /// Right; setting Handled to true stops a key from reaching the box.
        /// </summary>
        private void IntegerTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key >= Key.D0 && e.Key <= Key.D9) ||
                (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
            {
                // With Shift held, a top-row digit would type a symbol (Shift+5 gives '%'), so it
                // is blocked.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    e.Handled = true;
                    return;
                }
                e.Handled = false;

                return;
            }

            if (e.Key == Key.Decimal || e.Key == Key.OemPeriod)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Subtract || e.Key == Key.OemMinus)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.OemComma)
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab)//system keys
            {
                e.Handled = false;
                return;
            }

            if (e.Key == Key.Back || e.Key == Key.Delete || e.Key == Key.Left || e.Key == Key.Right)
            {
                e.Handled = false;
                return;
            }

            // Any key not matched above is swallowed.
            e.Handled = true;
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

            // Commands are refreshed only while the row's menu is visible.
            if (contextMenu.Visibility != Visibility.Visible)
            {
                return;
            }

            foreach (var mi in contextMenu.Items)
            {
                // Every item is cast to MenuItem with a Prism DelegateCommand; a null command is
                // skipped.
                var menuItem = (MenuItem)mi;
                var delegatedCommand = (Prism.Commands.DelegateCommand)menuItem.Command;
                // Makes each menu item re-query CanExecute so its enabled state matches the
                // current data.
                delegatedCommand?.RaiseCanExecuteChanged();
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var txtBox = (TextBox)sender;
            // The binding's resolved source is the WavelengthContainer that gets the value.
            var dBind = txtBox.GetBindingExpression(TextBox.TextProperty);
            // TryParse leaves 0 on failure, so "12" sets TbValue to 12, while "", "abc" and "0"
            // all clear TbValue and Hz.
            int.TryParse(txtBox.Text, out var valueReading);

            if (valueReading != 0)
            {
                ((WavelengthContainer)dBind.ResolvedSource).TbValue = valueReading;
            }
            else
            {
                ((WavelengthContainer)dBind.ResolvedSource).TbValue = null;
                ((WavelengthContainer)dBind.ResolvedSource).Hz = null;
            }
        }
    }

}
