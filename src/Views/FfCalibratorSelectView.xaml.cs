/*
 * Code-behind for a user control whose data context can either be passed in or set afterward.
 */
using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for FfCalibratorSelectView.xaml
    /// </summary>
    public partial class FfCalibratorSelectView : UserControl
    {
        public FfCalibratorSelectView()
        {
            InitializeComponent();
        }

        public FfCalibratorSelectView(object context)
        {
            // The context is set first so that bindings created during InitializeComponent see it
            // immediately rather than after a later change.
            DataContext = context;
            InitializeComponent();
        }
    }
}
