/*
 * Code-behind without logic; the constructor only loads the control's XAML layout.
 */
using System.Windows.Controls;

namespace Pegasus.Client.Core.CommonUI.Controls
{
    public partial class EndExperimentView : UserControl
    {
        public EndExperimentView()
        {
            InitializeComponent();
        }
    }
}
