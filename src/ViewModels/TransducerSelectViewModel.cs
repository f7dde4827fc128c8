/*
 * Runs a calibration dialog in which the user picks a transducer, an ear side, an output and an
 * impedance, and from which the calibrate, import, export, setup and information dialogs are
 * opened. The constructor resolves the transducer manager and settings from the service provider,
 * builds a filtered transducer list, chooses a starting transducer and then lays out the dialog
 * buttons. Setting Transducer rebuilds the output and impedance lists and raises change
 * notifications for the serial, date and days-left values, each of which reads the calibration for
 * ActualEarside. A successful calibration or import sets m_isModified, which turns the cancel
 * button into a close button.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Common.Config.Suite;
using Common.Icons;
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Interfaces.Setup;
using Common.Localization.Properties;
using Common.SettingsUi;
using Common.SuiteTools;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using Seldavex.MvvmTools.Services;
using Seldavex.MvvmTools.Collections.Interfaces;
using Cores.AudCalibration.Views;

namespace Cores.AudCalibration.ViewModels
{
	public class TransducerSelectViewModel : BaseDialogViewModel
	{
		#region Private Fields

		Earside m_earside;
		/// <summary>
		/// Both is not offered here; mono transducers use it through ActualEarside instead.
		/// </summary>
		readonly IObservableCollection<Earside> m_earsides = new ObservableCollection<Earside> { Earside.Left, Earside.Right };

		readonly ITransducerManager m_transducerManager;
		/// <summary>
		/// Live view of the manager's transducers, narrowed by TransducerFilter.
		/// </summary>
		readonly FilteredObservableCollection<ITransducer> m_transducers;
		ITransducer m_transducer;

		readonly ObservableCollection<OutputType> m_outputTypes = new ObservableCollection<OutputType>();
		OutputType m_outputType;

		/// <summary>
		/// Set after a successful calibration or import and read by TranslateButtonType.
		/// </summary>
		bool m_isModified;

		readonly ObservableCollection<int> m_impedances = new ObservableCollection<int>();
		/// <summary>
		/// Null while the current transducer lists no impedances.
		/// </summary>
		int? m_impedance;

		readonly ISettingsManager m_settingsManager;
		readonly IHardware m_hardware;
		readonly CalibrationSettings m_calibrationSettings;

		readonly ISplMeterManager m_splMeterManager;
		readonly GenericSetupTabViewModel m_environmentSetupPage;

		#endregion

		#region Object Life Cycle

		public TransducerSelectViewModel(IHardware hardware, ISettingsManager settingsManager, ITransducer selectedTransducer = null)
		{
			m_hardware = hardware;

			m_transducerManager = SeldavexServiceProvider.Resolve<IAudCore>().TransducerManager;

			var configuration = SeldavexServiceProvider.Resolve<IConfiguration>();

			// The parameter is reassigned so that this field and the later GetSetting calls use
			// the same manager when the caller passed null.
			settingsManager = settingsManager ?? configuration.SettingsManager;
			m_settingsManager = settingsManager;
			m_calibrationSettings = settingsManager.GetSetting<CalibrationSettings>();

			m_transducerManager.Hardware = Hardware;
			m_transducers = new FilteredObservableCollection<ITransducer>(m_transducerManager.Transducers, TransducerFilter);

			// Personal transducers are filtered out of the list, so a personal selection is
			// replaced by the filtered transducer whose Id equals its ParentId, or by null if none
			// matches.
			while (selectedTransducer != null && (selectedTransducer.Flags & TransducerTypeFlags.Personal) != 0)
			{
				selectedTransducer = Transducers.FirstOrDefault(t => t.Id == selectedTransducer.ParentId);
			}

			// m_transducer is still null here, so IsStereo is true and ActualEarside is the
			// default Earside value. The fallbacks come from the unfiltered list: first a
			// transducer with a serial for that side, then any transducer. Assigning runs the
			// setter, which fills the outputs and impedances.
			Transducer = selectedTransducer
				?? m_transducerManager.Transducers.FirstOrDefault(t => !string.IsNullOrEmpty(t.Calibration.GetSerial(ActualEarside)))
				?? m_transducerManager.Transducers.FirstOrDefault();

			// Covers the case where the setter found no usable output or no transducer was
			// assigned: it takes the device's first output, or the type's default when the device
			// lists none.
			if (OutputType == OutputType.None)
			{
				OutputType = m_hardware.Device.Outputs.FirstOrDefault();
			}

			m_environmentSetupPage = new GenericSetupTabViewModel(
				null,
				null,
				null,
				settingsManager.GetSetting<EnvironmentSettings>());

			// Find the SPL meter manager; using reflection to avoid a hard dependency on the assembly
			m_splMeterManager = SeldavexServiceProvider.ResolveOrDefault<ISplMeterManager>();
			// The assembly is loaded only when no ISplMeterManager is registered. The type is
			// created with the configuration as its constructor argument, and the instance is
			// registered so later resolves find it. Any exception leaves the field null.
			if (m_splMeterManager == null)
			{
				try
				{
					var splMeterManagerType = Assembly.Load("SplMeterManager")?.GetType("Hardware.SplMeters.SplMeterManager");
					if (splMeterManagerType != null)
					{
						m_splMeterManager = Activator.CreateInstance(splMeterManagerType, configuration) as ISplMeterManager;
					}

					if (m_splMeterManager != null)
					{
						SeldavexServiceProvider.Register(m_splMeterManager);
					}
				}
				catch (Exception)
				{
					// no SPL meter found
				}
			}

			Icon = new CalibrationIcon();
			// Puts the manager's Standard text in front of the localized word for calibration.
			Title = m_transducerManager.Standard + " " + SuiteProps.ResourceString("Calibration");

			// The base buttons are cleared so that only these appear: import and copy on the left,
			// options and settings in the centre, cancel on the right.
			Buttons.Clear();
			AddButton(ButtonType.Import, new Command(ImportCalibration)).HorizontalAlignment = HorizontalAlignment.Left;
			AddButton(ButtonType.Copy, new Command(ExportCalibration)).HorizontalAlignment = HorizontalAlignment.Left;
			AddButton(ButtonType.Options, new Command(ShowCalibrationInformation)).HorizontalAlignment = HorizontalAlignment.Center;
			var setupButton = AddButton(ButtonType.Settings, new Command(Setup));
			setupButton.HorizontalAlignment = HorizontalAlignment.Center;
			setupButton.Icon = new SettingsIcon();
			// Calibrate is usable only while an output type other than None is selected.
			var calibrateButton = AddButton(ButtonType.Calibrate, new Command(Calibrate, () => OutputType != OutputType.None));
			calibrateButton.Label = SuiteProps.ResourceString("Calibrate");
			calibrateButton.Icon = new CalibrationIcon();
			AddButton(ButtonType.Cancel).HorizontalAlignment = HorizontalAlignment.Right;
		}

		#endregion

		#region Button Behavior

		protected override ButtonType TranslateButtonType(ButtonType buttonType)
		{
			// The requested type is ignored. The result is Cancel until something changed and
			// Close after it.
			return !m_isModified ? ButtonType.Cancel : ButtonType.Close;
		}

		#endregion

		#region Transducers

		bool TransducerFilter(ITransducer transducer)
		{
			// Personal transducers never appear. Any other transducer passes if at least one
			// device output accepts its type and flags.
			if ((transducer.Flags & TransducerTypeFlags.Personal) != 0)
			{
				return false;
			}

			return m_hardware.Device.Outputs.Any(o => o.CanAssignTransducer(transducer.Type, transducer.Flags));
		}

		public ITransducerManager TransducerManager => m_transducerManager;

		public IObservableCollection<ITransducer> Transducers => m_transducers;

		#endregion

		#region Handling Button commands Calibrate

		void Calibrate()
		{
			// ActualEarside is passed, so a mono transducer is calibrated as Earside.Both. Only an
			// OK result marks the dialog modified.
			if (SuiteProps.Dialog.ShowDialog(new FfCalibratorViewModel(m_transducerManager, ActualEarside, m_outputType, m_transducer, Impedance, m_settingsManager)).IsOK())
			{
				m_isModified = true;
			}
		}

		#endregion

		#region Handling Button Commands Import / Export

		string GetCalImportDrive()
		{
			DriveInfo[] drives = DriveInfo.GetDrives();

			string path;

			foreach (var drive in drives)
			{
				if (drive.DriveType != DriveType.Removable || !drive.IsReady)
				{
					continue;
				}

				if (File.Exists(path = Path.Combine(drive.Name, @"*.cal")))
				{
					return path;
				}

				if (File.Exists(path = Path.Combine(drive.Name, @"Calibration\*.cal")))
				{
					return path;
				}
			}

			// no removable drive

			foreach (var drive in drives)
			{
				if (drive.DriveType == DriveType.Removable || !drive.IsReady)
				{
					continue;
				}

				if (File.Exists(path = Path.Combine(drive.Name, @"*.cal")))
				{
					return path;
				}

				if (File.Exists(path = Path.Combine(drive.Name, @"Calibration\*.cal")))
				{
					return path;
				}
			}

			return null;
		}

		void ImportCalibration()
		{
			SuiteProps.StartWaitCursor();
			// The returned success flag decides whether the cancel button becomes close. Export
			// does not change it.
			if (m_transducerManager.ImportCalibration(null))
			{
				m_isModified = true;
			}
		}

		void ExportCalibration()
		{
			SuiteProps.StartWaitCursor();
			m_transducerManager.ExportCalibration(m_transducer, null);
		}

		#endregion

		#region Handling Button commands IoSetup

		void Setup()
		{
			SuiteProps.Dialog.ShowDialog(new CalibrationSetupViewModel(m_settingsManager));
		}

		#endregion

		#region Outputs

		public OutputType OutputType
		{
			get => m_outputType;
			set
			{
				if (value == m_outputType) return;
				m_outputType = value;
			}
		}
		public IObservableCollection<OutputType> Outputs => m_outputTypes;

		/// <summary>
		/// Needs a non-null m_transducer, which the Transducer setter guarantees before calling.
		/// </summary>
		void UpdateOutputs()
		{
			m_outputTypes.Clear();

			foreach (var output in m_hardware.Device.Outputs)
			{
				if (output.CanAssignTransducer(m_transducer.Type, m_transducer.Flags))
				{
					m_outputTypes.Add(output);
				}
			}

			// A selection that is still offered is kept and only announced again. Otherwise the
			// first offered output is used, or None when nothing is offered, which disables
			// Calibrate.
			if (!m_outputTypes.Any(o => o == OutputType))
			{
				if (m_outputTypes.Any())
				{
					OutputType = m_outputTypes.First();
				}
				else
				{
					OutputType = OutputType.None;
				}
			}
			else
			{
				OnPropertyChanged(nameof(OutputType));
			}
		}

		#endregion

		#region Impedances

		public int? Impedance
		{
			get => m_impedance;
			set => SetProperty(value, ref m_impedance);
		}

		public IObservableCollection<int> Impedances => m_impedances;

		void UpdateImpedances()
		{
			m_impedances.Clear();

			if (m_transducer.Impedances != null)
			{
				foreach (var impedance in m_transducer.Impedances)
				{
					m_impedances.Add(impedance);
				}
			}

			// Prefers the impedance stored in the calibration, then the first listed one. For
			// example, with impedances {10, 40} and no stored impedance, the result is 10. With no
			// listed impedances the result is null.
			Impedance = m_impedances.Any()
				? m_transducer.Calibration?.Impedance ?? m_impedances.First()
				: (int?)null;
		}

		#endregion

		#region Transducers

		public ITransducer Transducer
		{
			get => m_transducer;
			set
			{
				if (value == m_transducer) return;

				m_transducer = value;

				// A null value is stored, but the lists and notifications keep their previous
				// state.
				if (m_transducer == null)
				{
					return;
				}

				// The lists are refreshed before the notifications, so bound views read the new
				// outputs and impedance.
				UpdateOutputs();
				UpdateImpedances();

				OnPropertyChanged(nameof(Transducer));
				OnPropertyChanged(nameof(IsStereo));
				OnPropertyChanged(nameof(Earside));
				OnPropertyChanged(nameof(OutputType));
				OnPropertyChanged(nameof(Serial));
				OnPropertyChanged(nameof(CalibrationDate));
				OnPropertyChanged(nameof(DaysLeft));
			}
		}

		#endregion

		#region Mono/Stereo

		/// <summary>
		/// True unless the transducer's flags report mono, and also true when no transducer is set.
		/// </summary>
		public bool IsStereo => m_transducer?.Flags.IsMono() != true;

		Earside ActualEarside => IsStereo ? Earside : Earside.Both;

		#endregion

		#region Earside

		public Earside Earside
		{
			get => m_earside;
			set
			{
				if (value == m_earside) return;

				m_earside = value;
				// Serial, date and days left all read ActualEarside, so they are announced again
				// when the side changes.
				OnPropertyChanged(nameof(Earside));
				OnPropertyChanged(nameof(IsStereo));
				OnPropertyChanged(nameof(Serial));
				OnPropertyChanged(nameof(CalibrationDate));
				OnPropertyChanged(nameof(DaysLeft));
			}
		}


		#endregion

		#region Hardware

		public IHardware Hardware => m_hardware;

		#endregion

		#region Generic Properties

		public IObservableCollection<Earside> Earsides => m_earsides;

		public string Serial
		{
			get => m_transducer?.Calibration?.GetSerial(ActualEarside);
			set
			{
				// Writes straight into the current transducer's calibration for ActualEarside. A
				// transducer with a calibration must be selected.
				if (value == m_transducer.Calibration.GetSerial(ActualEarside)) return;

				m_transducer.Calibration.SetSerial(ActualEarside, value);
				OnPropertyChanged(nameof(Serial));
			}
		}

		public string CalibrationDate => m_transducer?.Calibration?.GetTime(ActualEarside).ToLongDateString();

		public string DaysLeft
		{
			get
			{
				if (m_transducer?.Calibration == null) return Resources.Expired;

				// The due date is the calibration time plus CalibrationPeriod months. If that date
				// is 20 days away, days is -20 and the text is "20". On the due date or after it,
				// days is 0 or more and the result is Expired.
				var days = (int)(DateTime.Now.Date - m_transducer.Calibration.GetTime(ActualEarside).AddMonths(m_calibrationSettings.CalibrationPeriod)).TotalDays;

				return days >= 0 ? Resources.Expired : (-days).ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		#endregion

		#region SPL Meter Setup

		/// <summary>
		/// The page is built from EnvironmentSettings in the constructor for the view to host.
		/// </summary>
		public GenericSetupTabViewModel EnvironmentSetupPage => m_environmentSetupPage;

		#endregion

		#region Info

		void ShowCalibrationInformation()
		{
			SuiteProps.Dialog.ShowDialog(new CalibrationInfoViewModel(m_calibrationSettings));
		}

		#endregion

		#region Commands

		/// <summary>
		/// Each read returns a new command bound to the same handler as the matching dialog button.
		/// </summary>
		public Command ExportCommand => new Command(ExportCalibration);

		public Command ImportCommand => new Command(ImportCalibration);

		#endregion

		#region Generate View

		protected override FrameworkElement GenerateView()
		{
			// The view receives this view model as its data source.
			return new TransducerSelectView(this);
		}

		#endregion
	}
}
