// Replacement for the suite's settings (Common.Config): the calibration, environment and audiometry settings,
// the settings manager that keeps them and saves them as JSON files in a folder, and the configuration.
using System;
using System.Collections.Generic;
using System.IO;
using Common.Interfaces.Configuration;
using Common.Interfaces.Enums;
using Common.Interfaces.Setup;
using Common.SuiteTools;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Common.Config.Suite
{
    /// <summary>Raises its changes, so that a view shows the values read from the SPL meter.</summary>
    public class CalibrationEquipmentSettings : PropertyChangeHelper
    {
        string m_name;
        string m_serial;
        DateTime? m_calibrationDate;

        public string Name { get => m_name; set => SetProperty(value, ref m_name); }
        public string Serial { get => m_serial; set => SetProperty(value, ref m_serial); }
        public DateTime? CalibrationDate { get => m_calibrationDate; set => SetProperty(value, ref m_calibrationDate); }
    }

    public class CalibrationSettings
    {
        /// <summary>Months a calibration stays valid.</summary>
        public int CalibrationPeriod { get; set; } = 12;
        public AudioMode PreferredAudMode { get; set; }
        public CalibrationMode PreferredMode { get; set; }
        public SignalType PreferredToneSignal { get; set; } = SignalType.Tone;
        public CalibrationEquipmentSettings EquipmentSettings { get; set; } = new CalibrationEquipmentSettings();
        public string OperatorName { get; set; }
        public string CalibratorAddress { get; set; }
        public string CalibratorPhoneNumber { get; set; }
        public string CalibratorHomepage { get; set; }
        /// <summary>The coupler id chosen for each transducer id.</summary>
        public Dictionary<string, string> TransducerCoupler { get; set; } = new Dictionary<string, string>();
    }

    public class EnvironmentSettings
    {
        /// <summary>°C</summary>
        public double Temperature { get; set; } = 20;
        /// <summary>kPa</summary>
        public double Pressure { get; set; } = 101.325;
        /// <summary>%</summary>
        public double Humidity { get; set; } = 50;
    }
}

namespace Common.Config.TestSettings.Aud
{
    public class GeneralSpeechSettings
    {
        public SpeechEqType SpeechEqType { get; set; }
    }

    public class AudSettings
    {
        public GeneralSpeechSettings GeneralSpeechSettings { get; set; } = new GeneralSpeechSettings();
    }
}

namespace Common.Config
{
    /// <summary>Keeps one object of each settings type, read from its file in the folder when first asked for.</summary>
    public class SettingsManager : ISettingsManager
    {
        readonly string m_folder;
        readonly Dictionary<Type, object> m_settings = new Dictionary<Type, object>();

        public SettingsManager(string folder)
        {
            m_folder = folder;
        }

        string FileName(Type type) => Path.Combine(m_folder, type.Name + ".json");

        public T GetSetting<T>() where T : class, new()
        {
            if (!m_settings.TryGetValue(typeof(T), out var setting))
            {
                setting = new T();
                JsonTools.Load(setting, FileName(typeof(T)));
                m_settings[typeof(T)] = setting;
            }
            return (T)setting;
        }

        public void SaveSetting<T>(T setting) where T : class
        {
            Directory.CreateDirectory(m_folder);
            JsonTools.Save(setting, FileName(typeof(T)), JsonTools.Flags.Verbose);
        }
    }

    public class Configuration : IConfiguration
    {
        public Configuration(ISettingsManager settingsManager)
        {
            SettingsManager = settingsManager;
        }

        public ISettingsManager SettingsManager { get; }
    }
}
