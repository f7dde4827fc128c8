/*
 * Code-behind for an equalizer calibration view. Turning the mouse wheel over a text box steps its
 * number up or down, and the three internal handlers differ only in step size.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for CalibrateEqualizerView.xaml
    /// </summary>
    public partial class CalibrateEqualizerView : UserControl
    {
        public CalibrateEqualizerView()
        {
            InitializeComponent();
        }

        public CalibrateEqualizerView(object context)
        {
            // The DataContext is set before InitializeComponent, so bindings resolve against it
            // from the start.
            DataContext = context;
            InitializeComponent();
        }

        private void OnTextBoxMouseWheel(object sender, MouseWheelEventArgs e, double delta)
        {
            if (!(sender is TextBox textBox))
                return;

            // Only the sign of the wheel delta counts, so each event moves exactly one step
            // whatever its magnitude.
            int direction = (e.Delta > 0) ? 1 : -1;

            // Text that does not parse is left unchanged.
            if (double.TryParse(textBox.Text, out double value))
            {
                value += direction * delta;
                // Steps below 1 keep up to two decimals, so "2.3" plus 0.1 becomes "2.4". Whole
                // steps format with no decimals, so "2.3" plus 1 becomes "3".
                textBox.Text = value.ToString((delta < 1)?"0.##":"0");
            }
        }

        internal void OnTextBoxMouseWheel1dB(object sender, MouseWheelEventArgs e)
        {
            OnTextBoxMouseWheel(sender, e, 1.0);
        }

        internal void OnTextBoxMouseWheel(object sender, MouseWheelEventArgs e)
        {
            OnTextBoxMouseWheel(sender, e, 0.1);
        }

        internal void OnTextBoxOrderMouseWheel(object sender, MouseWheelEventArgs e)
        {
            OnTextBoxMouseWheel(sender, e, 1);
        }
    }
}
