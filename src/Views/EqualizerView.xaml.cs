using System.Windows.Controls;

namespace Cores.AudCalibration.Views
{
	/// <summary>
	/// Interaction logic for EqualizerView.xaml
	/// </summary>
	public partial class EqualizerView : UserControl
	{
		public EqualizerView()
		{
			InitializeComponent();
		}

		public EqualizerView(object context)
		{
			DataContext = context;
			InitializeComponent();
		}
	}
}
