/*
 * Code-behind for the calibration info view, with the view model set as DataContext before
 * InitializeComponent; two click handlers open and close an info popup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
    /// <summary>
    /// Interaction logic for CalibrationInfoView.xaml
    /// </summary>
    public partial class CalibrationInfoView : UserControl
    {
        public CalibrationInfoView()
        {
            InitializeComponent();
        }

        public CalibrationInfoView(object context)
        {
            DataContext = context;
            InitializeComponent();
        }

        private void ShowInfo_Click(object sender, RoutedEventArgs e)
        {
            InfoPopup.IsOpen = true;
        }

        private void Popup_CloseButtonClick(object sender, RoutedEventArgs e)
        {
            InfoPopup.IsOpen = false;
        }
    }
}
