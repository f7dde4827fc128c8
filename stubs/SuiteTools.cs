// Replacement for the suite's tools (Common.SuiteTools): JSON files, message boxes, resources, settings and
// the dialog service reached through SuiteProps, and the suspension of audiometer updates.
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Common.Interfaces.Configuration;
using Common.Interfaces.Hardware;
using Common.Localization.Properties;
using Newtonsoft.Json;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Services;

namespace Common.SuiteTools
{
    public static class JsonTools
    {
        [Flags]
        public enum Flags
        {
            Default = 0,
            /// <summary>Indented.</summary>
            Verbose = 1,
            /// <summary>Keeps the file that is overwritten as a .bak file.</summary>
            History = 2,
        }

        static JsonSerializerSettings Settings(JsonConverter converter) => new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = converter != null ? [converter] : [],
        };

        public static void Save(object value, string fileName, Flags flags = Flags.Default, JsonConverter converter = null)
        {
            if ((flags & Flags.History) != 0 && File.Exists(fileName))
                File.Copy(fileName, fileName + ".bak", true);
            var formatting = (flags & Flags.Verbose) != 0 ? Formatting.Indented : Formatting.None;
            File.WriteAllText(fileName, JsonConvert.SerializeObject(value, formatting, Settings(converter)));
        }

        /// <summary>Reads a file into an existing object; false when the file cannot be read.</summary>
        public static bool Load(object target, string fileName, Flags flags = Flags.Default, JsonConverter converter = null)
        {
            try
            {
                JsonConvert.PopulateObject(File.ReadAllText(fileName), target, Settings(converter));
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return false;
            }
        }

        public static T Clone<T>(this T source) => (T)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(source), source.GetType(), Settings(null));

        public static void Copy(object source, object target) => JsonConvert.PopulateObject(JsonConvert.SerializeObject(source), target, Settings(null));
    }

    /// <summary>
    /// Holds a batch of audiometer changes until it is disposed, then runs the resume action.
    /// The audiometer stand-in applies each change at once, so only the resume action remains to do.
    /// </summary>
    public class SuspendUpdate : IDisposable
    {
        readonly Action m_onResume;

        public SuspendUpdate(IAudiometer audiometer, Action onResume = null)
        {
            m_onResume = onResume;
        }

        public void Dispose() => m_onResume?.Invoke();
    }

    public static class SuiteProps
    {
        public static DialogService Dialog { get; } = new DialogService();

        public static T Resolve<T>() => SeldavexServiceProvider.ResolveOrDefault<T>();

        public static T GetSetting<T>() where T : class, new() => SeldavexServiceProvider.Resolve<IConfiguration>().SettingsManager.GetSetting<T>();

        public static string ResourceString(string key) => typeof(Resources).GetProperty(key)?.GetValue(null) as string ?? key;

        public static bool QuestionMessageBox(string text, string caption = null, MessageBoxButton buttons = MessageBoxButton.YesNo) =>
            MessageBox.Show(text, caption ?? string.Empty, buttons, MessageBoxImage.Question) is MessageBoxResult.Yes or MessageBoxResult.OK;

        public static void WarningMessageBox(string text) => MessageBox.Show(text, string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>Shows the wait cursor until the application is idle again.</summary>
        public static void StartWaitCursor()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => Mouse.OverrideCursor = null);
        }
    }
}

namespace Common.Localization.Properties
{
    public static class Resources
    {
        public static string Calibration => "Calibration";
        public static string Calibrate => "Calibrate";
        public static string CalibrationInfo => "Calibration Info";
        public static string CalibrationDate => "Calibration date";
        public static string Serial => "Serial";
        public static string Expires => "Expires in (days)";
        public static string Expired => "Expired";
        public static string SPLMeter => "SPL meter";
        public static string Operator => "Operator";
        public static string Clear_Calibration => "Clear the calibration of";
        public static string Continue_Question => "Continue?";
    }
}

namespace Common.Model
{
    using Common.Interfaces.Core.Common;

    public class CalibrationEquipment : ICalibrationEquipment
    {
        public string Name { get; set; }
        public string Serial { get; set; }
        public DateTime? CalibrationDate { get; set; }

        public override string ToString() => string.IsNullOrEmpty(Serial) ? Name : $"{Name} ({Serial})";
    }

    public class CalibrationTechnician : ICalibrationTechnician
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string HomePage { get; set; }

        public override string ToString() => Name;
    }

    public class CalibrationNotes : ICalibrationNotes
    {
        [JsonIgnore]
        public ICalibrationEquipment Equipment { get; set; }

        [JsonIgnore]
        public ICalibrationTechnician Technician { get; set; }

        [JsonProperty(nameof(Equipment))]
        CalibrationEquipment EquipmentData
        {
            get => Equipment as CalibrationEquipment;
            set => Equipment = value;
        }

        [JsonProperty(nameof(Technician))]
        CalibrationTechnician TechnicianData
        {
            get => Technician as CalibrationTechnician;
            set => Technician = value;
        }
    }

    public class EnvironmentalConditions : IEnvironmentalConditions
    {
        public double Temperature { get; set; }
        public double Pressure { get; set; }
        public double Humidity { get; set; }
    }
}

namespace Common.SettingsUi
{
    /// <summary>A settings page that shows the properties of a settings object.</summary>
    public class GenericSetupTabViewModel
    {
        public GenericSetupTabViewModel(string title = null, object icon = null, object parent = null, object settingsCollection = null)
        {
            SettingsCollection = settingsCollection;
        }

        public object SettingsCollection { get; }
    }
}

namespace Common.Icons
{
    // Blank placeholders for the suite's icons.
    public class CalibrationIcon
    {
    }

    public class SettingsIcon
    {
    }
}
