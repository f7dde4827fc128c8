/*
 * Code-behind for a user control that can be built with or without its data context.
 */
using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for CalibrationView.xaml
    /// </summary>
    public partial class CalibrationView : UserControl
    {
        public CalibrationView()
        {
            InitializeComponent();
        }

        public CalibrationView(object context)
        {
            // Because this assignment comes before the markup loads, its bindings find this
            // context from the start.
            DataContext = context;
            InitializeComponent();
        }
    }
}
