using System.Windows.Controls;

namespace Pegasus.Client.Core.CommonUI.Controls
{
    /// <summary>The measure views' header: Setup, Blank, Measure, Print, End and the unit picker.</summary>
    public partial class HeaderView : UserControl
    {
        public HeaderView()
        {
            InitializeComponent();
        }
    }
}
