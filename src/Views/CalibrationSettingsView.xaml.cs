/*
 * Code-behind for a user control whose data context can either be passed in or left for the caller
 * to set.
 */
using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for CalibrationSettingsView.xaml
    /// </summary>
    public partial class CalibrationSettingsView : UserControl
    {
        public CalibrationSettingsView()
        {
            InitializeComponent();
        }

        public CalibrationSettingsView(object context)
        {
            // The context is assigned before InitializeComponent, so bindings built from the
            // markup resolve against it right away.
            DataContext = context;
            InitializeComponent();
        }
    }
}
