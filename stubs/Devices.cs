// Stand-ins for the devices: the hardware with its audiometer and calibration storage, the audiometer's
// signal channels, and an SPL meter with its manager and panel that measures what the audiometer stand-in
// plays. They keep the state the code sets and raise its change events; no device is driven.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Input;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Cores.Core.Aud;
using Cores.Core.Common;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Common.Devices
{
    public class Device : IHardware, IDevice, IAudiometerCalibrationStorage
    {
        readonly Audiometer m_audiometer;

        public Device(Audiometer audiometer)
        {
            m_audiometer = audiometer;
        }

        IDevice IHardware.Device => this;

        public IList<OutputType> Outputs => m_audiometer.Outputs;

        public bool IsReadOnly { get; set; }

        public T GetInterface<T>() where T : class => this as T ?? m_audiometer as T;
    }

    public class SignalChannel : PropertyChangeHelper, ISignalChannel
    {
        bool m_isSignalPresented;
        OutputChannel m_outputChannel;
        PulseType m_pulseType;
        SignalType m_signalType;
        SignalType? m_proxySignalType;
        int m_frequency;
        double m_level;
        SpeechEqType? m_equalizerType;

        public bool IsSignalPresented { get => m_isSignalPresented; set => SetProperty(value, ref m_isSignalPresented); }
        public OutputChannel OutputChannel { get => m_outputChannel; set => SetProperty(value, ref m_outputChannel); }
        public PulseType PulseType { get => m_pulseType; set => SetProperty(value, ref m_pulseType); }
        public SignalType SignalType { get => m_signalType; set => SetProperty(value, ref m_signalType); }
        public SignalType? ProxySignalType { get => m_proxySignalType; set => SetProperty(value, ref m_proxySignalType); }
        public int Frequency { get => m_frequency; set => SetProperty(value, ref m_frequency); }
        public double Level { get => m_level; set => SetProperty(value, ref m_level); }
        public SpeechEqType? EqualizerType { get => m_equalizerType; set => SetProperty(value, ref m_equalizerType); }

        /// <summary>The equalization last set; null when none is.</summary>
        public Equalization Equalization { get; private set; }

        public void SetEqualization(Equalization equalization, int crossFadeTime, bool wait) => Equalization = equalization;
    }

    public class Audiometer : IAudiometer
    {
        public IList<ISignalChannel> Channels { get; } = [new SignalChannel(), new SignalChannel()];
        public IList<OutputType> Outputs { get; set; } = [];
        public IList<SignalType> SignalTypes { get; set; } = [];
        /// <summary>The frequencies the audiometer can play.</summary>
        public IList<int> Frequencies { get; set; } = [];
        public AudiometerMode Mode { get; set; }
        public AudioMode AudioMode { get; set; }

        public void NegotiateFrequencies(List<int> frequencies) => frequencies.RemoveAll(f => !Frequencies.Contains(f));

        /// <summary>
        /// The response in dB from 62 Hz to 20 kHz of the equalization last set on channel 0: its gains plus each point's filter,
        /// a peaking filter as an analog bell, a low or high pass as a Butterworth filter of the point's order.
        /// </summary>
        public bool GetEqualizerResponse(Earside earside, out IList<Point> values)
        {
            var equalization = ((SignalChannel)Channels[0]).Equalization;
            values = null;
            if (equalization == null)
                return false;
            values = Enumerable.Range(0, 100).Select(i => 62 * Math.Pow(20000.0 / 62, i / 99.0))
                .Select(f => new Point(f, equalization.InputGain + equalization.OutputGain + (equalization.EqualizationPoints ?? []).Sum(p => GetResponse(p, f))))
                .ToList();
            return true;
        }

        static double GetResponse(EqPoint point, double frequency)
        {
            var ratio = frequency / point.Frequency;
            var q = point.Q ?? 0.71;
            switch (point.Filter)
            {
                case EqPoint.FilterType.LowPass:
                    return -10 * Math.Log10(1 + Math.Pow(ratio, 2 * Math.Round(q)));
                case EqPoint.FilterType.HighPass:
                    return -10 * Math.Log10(1 + Math.Pow(1 / ratio, 2 * Math.Round(q)));
                default:
                    var a = Math.Pow(10, point.Level / 40);
                    var s = new Complex(0, ratio);
                    return 20 * Math.Log10(((s * s + s * a / q + 1) / (s * s + s / (a * q) + 1)).Magnitude);
            }
        }
    }

    /// <summary>Measures channel 0 of the audiometer: its level plus the calibration level its transducer holds for the signal.</summary>
    public class SplMeter : ISplMeter
    {
        readonly IAudiometer m_audiometer;

        public SplMeter(IAudiometer audiometer)
        {
            m_audiometer = audiometer;
        }

        public string Name { get; set; } = "SPL meter";
        public SplMeterInformation Information { get; set; }
        public bool IsAborted { get; private set; }

        public bool Connect()
        {
            IsAborted = false;
            return true;
        }

        public void Disconnect()
        {
        }

        public void Abort() => IsAborted = true;

        public double? GetSpl(int frequency, SplMeterFilterType filter)
        {
            var channel = m_audiometer.Channels[0];
            var output = channel.OutputChannel;
            if (!channel.IsSignalPresented || output?.Transducer == null)
                return 0;
            return channel.Level + output.Transducer.Calibration.GetLevel(output.OutputType.GetEarside(), channel.SignalType, channel.Frequency);
        }
    }

    /// <summary>Stands in for the suite's SPL meter panel: keeps its filter choices, and its read button raises ReadSplMeterInformation.</summary>
    public class SplMeterViewModel : ISplMeterViewModel
    {
        public SplMeterViewModel()
        {
            ReadInformationCommand = new Command(() => ReadSplMeterInformation?.Invoke());
        }

        public SplMeterFilterType? Filter { get; set; }
        public bool UseCustom { get; set; }
        public ICommand ReadInformationCommand { get; }
        public event Action ReadSplMeterInformation;
    }

    public class SplMeterManager : PropertyChangeHelper, ISplMeterManager
    {
        ISplMeter m_splMeter;

        public ISplMeter SplMeter
        {
            get => m_splMeter;
            set => SetProperty(value, ref m_splMeter);
        }

        public ISplMeterViewModel SplMeterViewModel { get; } = new SplMeterViewModel();

        public object Settings { get; } = new Dictionary<string, string>();
    }
}
