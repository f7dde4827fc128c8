// Replacement for the suite's Common.Interfaces library: the enums, their rules, and the interfaces
// of the audiometry core, the hardware, the settings, the configuration and the access manager.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Interfaces.Setup;
using Cores.Core.Aud;
using Cores.Core.Common;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Common.Interfaces.Enums
{
    public enum Earside
    {
        Left,
        Right,
        Both,
    }

    public enum SignalType
    {
        None,
        Tone,
        Tone250,
        Warble,
        Sine,
        NarrowbandNoise,
        Whitenoise,
        Noise,
        ModulatedNoise,
        SpeechNoise,
        Speech,
    }

    public static class SignalTypeExtensions
    {
        public static bool IsTone(this SignalType signal) => signal is SignalType.Tone or SignalType.Tone250 or SignalType.Warble or SignalType.Sine;

        public static bool IsNarrowband(this SignalType signal) => signal == SignalType.NarrowbandNoise;

        public static bool IsFrequencyDependent(this SignalType signal) => signal.IsTone() || signal.IsNarrowband();

        public static bool IsBroadband(this SignalType signal) => signal is SignalType.Whitenoise or SignalType.Noise or SignalType.ModulatedNoise or SignalType.SpeechNoise;

        public static bool IsSpeech(this SignalType signal) => signal == SignalType.Speech;
    }

    /// <summary>An output of the device: its kind, with the ears it plays to.</summary>
    [Flags]
    public enum OutputType
    {
        None = 0,
        Left = 1,
        Right = 2,
        Headphones = 4,
        Inserts = 8,
        BoneConductor = 16,
        FreeField = 32,
    }

    /// <summary>The kind of a transducer; each kind goes to the output of that kind.</summary>
    public enum TransducerType
    {
        Headphone = OutputType.Headphones,
        Insert = OutputType.Inserts,
        BoneConductor = OutputType.BoneConductor,
        FreeField = OutputType.FreeField,
    }

    [Flags]
    public enum TransducerTypeFlags
    {
        None = 0,
        Mono = 1,
        Personal = 2,
        CalibrationReference = 4,
    }

    public static class OutputTypeExtensions
    {
        const OutputType Earsides = OutputType.Left | OutputType.Right;

        public static OutputType SetEarside(this OutputType output, Earside earside) => (output & ~Earsides) | earside switch
        {
            Earside.Left => OutputType.Left,
            Earside.Right => OutputType.Right,
            _ => Earsides,
        };

        public static Earside GetEarside(this OutputType output) => (output & Earsides) switch
        {
            OutputType.Left => Earside.Left,
            OutputType.Right => Earside.Right,
            _ => Earside.Both,
        };

        public static bool CanAssignTransducer(this OutputType output, TransducerType type, TransducerTypeFlags flags) => (output & (OutputType)type) != 0;

        public static bool IsFF(this TransducerType type) => type == TransducerType.FreeField;

        public static bool IsMono(this TransducerTypeFlags flags) => (flags & TransducerTypeFlags.Mono) != 0;

        /// <summary>A personal transducer uses its parent's calibration.</summary>
        public static bool CanCalibrate(this TransducerTypeFlags flags) => (flags & TransducerTypeFlags.Personal) == 0;
    }

    public enum SpeechEqType
    {
        None,
        Generic,
        AddToEnd,
    }

    public enum AudiometerMode
    {
        Default,
        Off,
        Standard,
        Probe,
    }

    public enum AudioMode
    {
        Standard,
        Frontal,
    }

    public enum CalibrationMode
    {
        Normal,
        Strict,
        Auto,
    }

    public enum PulseType
    {
        None,
        Continuous,
    }
}

namespace Common.Interfaces.Core.Common
{
    public interface ICalibrationEquipment
    {
    }

    public interface ICalibrationTechnician
    {
    }

    public interface ICalibrationNotes
    {
        ICalibrationEquipment Equipment { get; }
        ICalibrationTechnician Technician { get; }
    }

    public interface IEnvironmentalConditions
    {
    }
}

namespace Common.Interfaces.Core.Aud
{
    public interface IAudCore
    {
        ITransducerManager TransducerManager { get; }
    }

    public interface IAudiometerCalibrationStorage
    {
        bool IsReadOnly { get; }
    }

    public interface ICoupler
    {
        string Id { get; }
    }

    public interface ITransducerCalibration
    {
        string GetSerial(Earside earside);
        void SetSerial(Earside earside, string serial);
        DateTime GetTime(Earside earside);
        /// <summary>The time of the oldest part of the calibration.</summary>
        DateTime GetTime();
        void SetTime(Earside earside, DateTime time);
        /// <summary>The calibration level in dB of a signal at the frequency the audiometer plays it.</summary>
        double GetLevel(Earside earside, SignalType signal, int frequency);
        void SetLevel(Earside earside, SignalType signal, int frequency, double level);
        int? Impedance { get; set; }
        ICalibrationNotes CalibrationNotes { get; set; }
    }

    public interface ITransducer
    {
        string Id { get; }
        string ParentId { get; }
        string LocalName { get; }
        TransducerType Type { get; }
        TransducerTypeFlags Flags { get; }
        IList<int> Impedances { get; }
        IList<ICoupler> Couplers { get; }
        ICoupler Coupler { get; set; }
        ITransducerCalibration Calibration { get; }
        bool IsCalibrated { get; }
        bool IsCalibrating { get; set; }
        double GetRETSPL(SignalType signal, int frequency);
        double GetSignalCorrection(SignalType signal, int frequency);
        double GetCalibrationCorrection(SignalType signal, int frequency, IEnvironmentalConditions conditions);
        Equalization GetSpeechEqualization(SpeechEqType eqType);
    }

    public interface ITransducerManager
    {
        IObservableCollection<ITransducer> Transducers { get; }
        IHardware Hardware { get; set; }
        string Standard { get; }
        /// <summary>Loads calibrations from a file; with no file name, asks for one. False when nothing was read.</summary>
        bool ImportCalibration(string fileName = null);
        /// <summary>Writes the transducer's calibration to a file; with no file name, asks for one.</summary>
        bool ExportCalibration(ITransducer transducer, string fileName);
        void DeleteCalibration(ITransducer transducer);
    }
}

namespace Common.Interfaces.Hardware
{
    public interface IHardware
    {
        IDevice Device { get; }
    }

    public interface IDevice
    {
        IList<OutputType> Outputs { get; }
        T GetInterface<T>() where T : class;
    }

    public interface ISignalChannel : INotifyPropertyChanged
    {
        bool IsSignalPresented { get; set; }
        OutputChannel OutputChannel { get; set; }
        PulseType PulseType { get; set; }
        SignalType SignalType { get; set; }
        SignalType? ProxySignalType { get; set; }
        int Frequency { get; set; }
        double Level { get; set; }
        SpeechEqType? EqualizerType { get; set; }
        void SetEqualization(Equalization equalization, int crossFadeTime, bool wait);
    }

    public interface IAudiometer
    {
        IList<ISignalChannel> Channels { get; }
        IList<OutputType> Outputs { get; }
        /// <summary>The signal types the audiometer offers.</summary>
        IList<SignalType> SignalTypes { get; }
        AudiometerMode Mode { get; set; }
        AudioMode AudioMode { get; set; }
        /// <summary>Removes the frequencies the audiometer cannot play.</summary>
        void NegotiateFrequencies(List<int> frequencies);
        bool GetEqualizerResponse(Earside earside, out IList<Point> values);
    }

    public enum SplMeterFilterType
    {
        Unknown,
        IEC651,
        IEC184,
        Octave,
    }

    public class SplMeterInformation
    {
        public string Serial { get; set; }
        public DateTime? CalibrationTime { get; set; }
    }

    public interface ISplMeter
    {
        string Name { get; }
        SplMeterInformation Information { get; }
        bool IsAborted { get; }
        bool Connect();
        void Disconnect();
        void Abort();
        double? GetSpl(int frequency, SplMeterFilterType filter);
    }

    public interface ISplMeterViewModel
    {
        SplMeterFilterType? Filter { get; set; }
        bool UseCustom { get; set; }
        event Action ReadSplMeterInformation;
    }

    public interface ISplMeterManager : INotifyPropertyChanged
    {
        ISplMeter SplMeter { get; }
        ISplMeterViewModel SplMeterViewModel { get; }
        object Settings { get; }
    }
}

namespace Common.Interfaces.Setup
{
    public interface ISettingsManager
    {
        T GetSetting<T>() where T : class, new();
        void SaveSetting<T>(T setting) where T : class;
    }
}

namespace Common.Interfaces.Configuration
{
    public interface IConfiguration
    {
        ISettingsManager SettingsManager { get; }
    }
}

namespace Common.Interfaces.Access
{
    public enum AccessLevel
    {
        User,
        Service,
    }

    public static class AccessLevelExtensions
    {
        public static bool CanLoadCalibration(this AccessLevel level) => level >= AccessLevel.Service;
    }

    public interface IAccessManager
    {
        AccessLevel CurrentAccessLevel { get; }
    }
}
