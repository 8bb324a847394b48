/*
 * WPF user control code-behind: the constructor builds the XAML content, and the handler puts
 * keyboard focus on the data grid.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pegasus.Client.Modules.Protein
{
    /// <summary>
    /// Interaction logic for ProteinAcclaroContaminantAnalysisView.xaml
    /// </summary>
    public partial class ProteinAcclaroContaminantAnalysisView : UserControl
    {
        public ProteinAcclaroContaminantAnalysisView()
        {
            InitializeComponent();
        }
        private void AcclaroContaminantAnalysisView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus fails on elements not yet in a live visual tree, so the constructor cannot do
            // this.
            PcDataGrid.Focus();
        }
    }
}
