using System.Windows;
using System.Windows.Controls;

namespace PRITEVEL.Controls
{
    /// <summary>
    /// Interaction logic for BatteryYellow.xaml
    /// </summary>
    public partial class batteryYellow : UserControl
    {
        /// <summary>
        /// The icon is drawn entirely in XAML, and later canvases paint over earlier ones.
        /// </summary>
        public batteryYellow()
        {
            InitializeComponent();
        }
    }
}
