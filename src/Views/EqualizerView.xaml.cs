/*
 * Forwards clicks and wheel turns on equalizer points to CalibrateEqualizerViewModel. The point
 * passed along is the DataContext of the element that raised the event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Cores.AudCalibration.ViewModels;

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

		private void OnPointMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (DataContext is CalibrateEqualizerViewModel viewModel)
				viewModel.MouseClickAction(e, ((FrameworkElement)sender).DataContext);
			// The event is marked handled even when the DataContext is not that view model, so it
			// stops bubbling to enclosing controls.
			e.Handled = true;
		}

		private void OnPointMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (DataContext is CalibrateEqualizerViewModel viewModel)
				viewModel.MouseWheelAction(e.Delta, ((FrameworkElement)sender).DataContext);
			// As with clicks, marking the wheel event handled stops it bubbling, so enclosing
			// controls do not also react to it, for example by scrolling.
			e.Handled = true;
		}
	}
}
