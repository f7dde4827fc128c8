/*
 * Builds a dialog that lists the device's outputs, lets the user pick one, and opens either a
 * calibration dialog for that output or a calibration setup dialog. The constructor takes settings
 * from the given manager or, when it is null, from the configuration resolved through the service
 * provider. It then fills the output list, selects the first device output when nothing is
 * selected, and looks for an SPL meter manager. Last, it replaces the dialog's buttons with its
 * own.
 */
using System;
using System.Linq;
using System.Windows;
using Cores.AudCalibration.Views;
using Common.Config.Suite;
using Common.Icons;
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Interfaces.Setup;
using Common.SettingsUi;
using Common.SuiteTools;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using Seldavex.MvvmTools.Services;

namespace Cores.AudCalibration.ViewModels
{
    public class FfCalibratorSelectViewModel:BaseDialogViewModel
    {
        /// <summary>
        /// Currently chosen output. OutputType.None means nothing is chosen, and that keeps the
        /// Calibrate button disabled.
        /// </summary>
        private OutputType m_outputType;
        private readonly ObservableCollection<OutputType> m_outputTypes = new ObservableCollection<OutputType>();
        private readonly ISettingsManager m_settingsManager;
        private readonly IHardware m_hardware;
        private readonly CalibrationSettings m_calibrationSettings;

        private readonly ISplMeterManager m_splMeterManager;
        private readonly GenericSetupTabViewModel m_environmentSetupPage;
        private string m_serial;
        public FfCalibratorSelectViewModel(IHardware hardware, ISettingsManager settingsManager)
        {
            m_hardware = hardware;
            // Resolved even when a settings manager is passed in, because the reflection fallback
            // below hands this configuration to the loaded manager's constructor.
            var configuration = SeldavexServiceProvider.Resolve<IConfiguration>();
            if (settingsManager == null)
            {
                settingsManager = configuration.SettingsManager;
            }
            m_settingsManager = settingsManager;
            m_calibrationSettings = settingsManager.GetSetting<CalibrationSettings>();
            // Needs m_hardware to be set first, since the list is copied from
            // m_hardware.Device.Outputs.
            UpdateOutputs();
            if (OutputType == OutputType.None) OutputType = m_hardware.Device.Outputs.FirstOrDefault();
            m_environmentSetupPage = new GenericSetupTabViewModel(settingsCollection: settingsManager.GetSetting<EnvironmentSettings>() );
            m_splMeterManager = SeldavexServiceProvider.ResolveOrDefault<ISplMeterManager>();
            // If no SPL meter manager is registered, the code tries to load one from a fixed
            // assembly and type name. Any failure (assembly missing, type missing, constructor
            // throwing) is swallowed and leaves the field null.
            if (m_splMeterManager == null)
            {
                //try to load the plugin by reflection
                try
                {
                    var type = System.Reflection.Assembly.Load("SplMeterManager")?.GetType("Hardware.SplMeters.SplMeterManager");
                    if (type != null)
                    {
                        m_splMeterManager = Activator.CreateInstance(type, new object[] { configuration }) as ISplMeterManager;
                    }
                    // Registering the instance means later resolves get this same object instead
                    // of loading it again.
                    if (m_splMeterManager!=null)
                        SeldavexServiceProvider.Register<ISplMeterManager>(m_splMeterManager);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            Icon = new CalibrationIcon();
            Title = "FF Microphone Calibration";
            // Cleared so the base dialog's default buttons do not remain alongside the three added
            // here.
            Buttons.Clear();
            // The Help slot is used for the setup command and gets a settings icon instead of a
            // help one.
            var setupButton = AddButton(ButtonType.Help, new Command(Setup));
            setupButton.HorizontalAlignment = HorizontalAlignment.Center;
            setupButton.Icon = new SettingsIcon();
            // The can-execute lambda keeps Calibrate disabled while OutputType is None.
            var okButton = AddButton(ButtonType.Continue, new Command(Calibrate, ()=>OutputType!=OutputType.None));
            okButton.Label = SuiteProps.ResourceString("Calibrate");
            okButton.Icon = new CalibrationIcon();
            AddButton(ButtonType.Cancel).HorizontalAlignment = HorizontalAlignment.Right;
        }

        private bool TransducerFilter(ITransducer transducer)
        {
            // we don't want to show transducers which are calibration references
            if ((transducer.Flags&TransducerTypeFlags.CalibrationReference)!=0) return false;
            // A transducer is kept only if at least one device output accepts its type and flags.
            return m_hardware.Device.Outputs.Any(o => o.CanAssignTransducer(transducer.Type, transducer.Flags));
        }



        private void Calibrate()
        {
            // The calibration dialog gets the same hardware, the selected output and the same
            // settings manager.
            SuiteProps.Dialog.ShowDialog(new FfCalibratorViewModel(m_hardware, OutputType, m_settingsManager));
        }

        private void Setup()
        {
            SuiteProps.Dialog.ShowDialog(new CalibrationSetupViewModel(m_settingsManager));
        }

      

        public OutputType OutputType
        {
            get { return m_outputType; }
            set
            {
                if (value == m_outputType) return;
                m_outputType = value;
            }
        }

        public IObservableCollection<OutputType> Outputs => m_outputTypes;

        /// <summary>
        /// Takes a one-time copy of the device outputs. It runs only from the constructor, so later
        /// changes to the device are not reflected.
        /// </summary>
        private void UpdateOutputs()
        {
            m_outputTypes.Clear();
            foreach (var output in m_hardware.Device.Outputs)
                m_outputTypes.Add(output);
        }

        public IHardware Hardware => m_hardware;

        /// <summary>
        /// SetProperty stores the value in m_serial and handles change notification for the view.
        /// </summary>
        public string Serial { get => m_serial; set => SetProperty(value, ref m_serial); }

        public GenericSetupTabViewModel EnvironmentSetupPage => m_environmentSetupPage;

        /// <summary>
        /// The view receives this instance so it can bind to Outputs, OutputType, Serial and
        /// EnvironmentSetupPage.
        /// </summary>
        protected override FrameworkElement GenerateView()=>new FfCalibratorSelectView(this);
    }
}
