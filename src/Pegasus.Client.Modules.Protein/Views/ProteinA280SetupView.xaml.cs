/*
 * Code-behind without logic; the constructor only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace Pegasus.Client.Modules.Protein
{
    public partial class ProteinA280SetupView : UserControl
    {
        public ProteinA280SetupView()
        {
            InitializeComponent();
        }
    }
}
