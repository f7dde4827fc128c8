/*
 * Code-behind for a user control that optionally takes its data context through its constructor.
 */
using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for TransducerSelectView.xaml
    /// </summary>
    public partial class TransducerSelectView : UserControl
    {
        public TransducerSelectView()
        {
            InitializeComponent();
        }

        public TransducerSelectView(object context)
        {
            // The context is assigned ahead of InitializeComponent, so the bindings in the markup
            // resolve against it from the start.
            DataContext = context;
            InitializeComponent();
        }
    }
}
