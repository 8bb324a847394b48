/*
 * Code-behind for a WPF user control that loads its XAML content and handles selection changes on
 * the StandardDataGrid element.
 */
using System.Windows.Controls;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Interaction logic for ColorimetricsLoadView.xaml
    /// </summary>
    public partial class ColorimetricsLoadView : UserControl
    {
        public ColorimetricsLoadView()
        {
            // Must run first, since it creates StandardDataGrid and the other named elements this
            // class uses.
            InitializeComponent();
        }

        private void StandardDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so the source is checked to act only on
            // changes raised by a ListView.
            if (e.OriginalSource is ListView lvw)
            {
                if (lvw != null)
                {
                    var item = StandardDataGrid.SelectedItem;
                }
            }
        }
    }
}
