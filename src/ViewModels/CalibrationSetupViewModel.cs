/*
 * Backs the calibration settings dialog. It shows a calibration page, an environment page and,
 * when an SPL meter manager is registered, an equipment page bound to the equipment part of the
 * calibration settings. The pages edit the settings objects in place. OnInitDialog stores clones
 * of them and OnCancel copies the clones back, which restores the values from when the dialog
 * opened. Activate and Deactivate attach and detach the meter view model's read request, and
 * Deactivate also saves the environment settings. A change of SPL meter, or an explicit read
 * request, rewrites the equipment name, serial and calibration date.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using Common.Interfaces.Hardware;
using Common.Interfaces.Setup;
using Common.SuiteTools;
using Common.Icons;
using Common.Config.Suite;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using Seldavex.MvvmTools.Services;
using Cores.AudCalibration.Views;
using Common.SettingsUi;


namespace Cores.AudCalibration.ViewModels
{
    public class CalibrationSetupViewModel : BaseDialogViewModel
    {
        /// <summary>
        /// Holds the snapshots by position: 0 is calibration, 1 is environment, and 2 is the meter
        /// settings, present only when a meter manager exists. OnCancel depends on this order.
        /// </summary>
        private List<object> m_shadowData;

        private readonly ISettingsManager m_settingsManager;
        private readonly CalibrationSettings m_calibrationSettings;
        private readonly EnvironmentSettings m_environmentSettings;
        private readonly ISplMeterManager m_splMeterManager;
        private readonly GenericSetupTabViewModel m_calibrationSetupPage;
        private readonly GenericSetupTabViewModel m_environmentSetupPage;
        private readonly GenericSetupTabViewModel m_calEquipmentSetupPage;

        public CalibrationSetupViewModel(ISettingsManager settingsManager)
        {
			m_settingsManager = settingsManager;
            // The assignment inside the argument stores the settings instance and passes that same
            // object to the page. Page edits therefore change exactly the object that is
            // snapshotted and restored.
            m_calibrationSetupPage = new GenericSetupTabViewModel(null, null, null,
                m_calibrationSettings = settingsManager.GetSetting<CalibrationSettings>());
            m_environmentSetupPage = new GenericSetupTabViewModel(null, null, null,
                m_environmentSettings = settingsManager.GetSetting<EnvironmentSettings>());

            m_splMeterManager = SeldavexServiceProvider.ResolveOrDefault<ISplMeterManager>();
            // Without a meter manager there is no equipment page and no subscription;
            // CalEquipmentSetupPage stays null and IsSplManagerAvailable is false.
            if (m_splMeterManager != null)
            {
                m_splMeterManager.PropertyChanged += OnSplMeterManagerPropertyChanged;
                m_calEquipmentSetupPage = new GenericSetupTabViewModel(null, null, null, m_calibrationSettings.EquipmentSettings);
            }

            Icon = new CalibrationIcon();
            Title = SuiteProps.ResourceString("Calibration");
            Buttons.Clear();
            AddButton(ButtonType.OK);
            AddButton(ButtonType.Cancel);
        }

        protected override void Activate()
        {
            if (SplMeterViewModel != null)
            {
                SplMeterViewModel.Filter = null;
                SplMeterViewModel.UseCustom = true;
                // Removing before adding leaves a single handler, so repeated activations do not
                // make one read request run ReadSplMeter several times.
                SplMeterViewModel.ReadSplMeterInformation -= ReadSplMeter;
                SplMeterViewModel.ReadSplMeterInformation += ReadSplMeter;
            }
        }

        protected override void Deactivate()
        {
            if (SplMeterViewModel != null)
            {
                SplMeterViewModel.ReadSplMeterInformation -= ReadSplMeter;
            }
            // Only the environment settings are saved here, on every deactivation; calibration
            // settings are not saved in this method.
            m_settingsManager.SaveSetting(m_environmentSettings);
        }

        private void OnSplMeterManagerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(ISplMeterManager.SplMeter))
                OnSplMeterChanged();
        }

        private void OnSplMeterChanged()
        {
            // A new meter keeps only its name. Serial and date are cleared because they belonged
            // to the previous meter; ReadSplMeter fills them in again.
            m_calibrationSettings.EquipmentSettings.Name = m_splMeterManager.SplMeter?.Name ?? string.Empty;
            m_calibrationSettings.EquipmentSettings.Serial = String.Empty;
            m_calibrationSettings.EquipmentSettings.CalibrationDate = null;
        }

        private void ReadSplMeter()
        {
            if (m_splMeterManager.SplMeter != null)
            {
                using (new WaitCursor())
                {
                    m_calibrationSettings.EquipmentSettings.Name = m_splMeterManager.SplMeter.Name;
                    // When the meter has no Information, the serial becomes empty and the date
                    // null.
                    m_calibrationSettings.EquipmentSettings.Serial = m_splMeterManager.SplMeter.Information?.Serial ?? string.Empty;
                    m_calibrationSettings.EquipmentSettings.CalibrationDate = m_splMeterManager.SplMeter.Information?.CalibrationTime;
                }
            }
            else
            {
                // With no meter selected, all three equipment fields are cleared.
                m_calibrationSettings.EquipmentSettings.Name = string.Empty;
                m_calibrationSettings.EquipmentSettings.Serial = String.Empty;
                m_calibrationSettings.EquipmentSettings.CalibrationDate = null;
            }
        }

        public bool IsSplManagerAvailable => m_splMeterManager != null;

        public ISplMeterManager SplMeterManager => m_splMeterManager;

        public CalibrationSettings CalibrationSettings => m_calibrationSettings;

        public GenericSetupTabViewModel CalibrationSetupPage => m_calibrationSetupPage;

        public GenericSetupTabViewModel EnvironmentSetupPage => m_environmentSetupPage;

        public GenericSetupTabViewModel CalEquipmentSetupPage => m_calEquipmentSetupPage;

        public ISplMeterViewModel SplMeterViewModel => m_splMeterManager?.SplMeterViewModel;

        protected override bool OnInitDialog()
        {
            // The clones are taken when the dialog initialises, before any edit, so they hold the
            // starting values.
            m_shadowData = new List<object>
            {
                m_calibrationSettings.Clone(),
                m_environmentSettings.Clone()
            };
            if(m_splMeterManager != null)
                m_shadowData.Add(m_splMeterManager.Settings.Clone());
            return true;
        }

        protected override void OnCancel()
        {
            JsonTools.Copy(m_shadowData[0], m_calibrationSettings);
            JsonTools.Copy(m_shadowData[1], m_environmentSettings);
            if (m_splMeterManager != null)
            {
                // Detaching first stops later meter changes from rewriting the equipment settings
                // that were just restored.
                m_splMeterManager.PropertyChanged -= OnSplMeterManagerPropertyChanged;
                JsonTools.Copy(m_shadowData[2], m_splMeterManager.Settings);
            }
        }

        protected override FrameworkElement GenerateView()
        {
            return new CalibrationSettingsView(this);
        }
    }
}
