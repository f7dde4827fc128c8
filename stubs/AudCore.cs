// Replacement for the suite's audiometry core (Cores.Core.Aud): the audiometric frequencies, output channels,
// transducers with their calibration, and the transducer manager that imports, exports and deletes calibrations.
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Model;
using Common.SuiteTools;
using Cores.Core.Common;
using Microsoft.Win32;
using Newtonsoft.Json;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Cores.Core.Aud
{
    public static class AudConstants
    {
        public static IReadOnlyList<int> Frequencies { get; } = [125, 250, 500, 750, 1000, 1500, 2000, 3000, 4000, 6000, 8000];
    }

    /// <summary>A transducer connected to an output of the audiometer.</summary>
    public class OutputChannel
    {
        public OutputChannel(OutputType outputType, ITransducer transducer)
        {
            OutputType = outputType;
            Transducer = transducer;
        }

        public OutputType OutputType { get; }

        public ITransducer Transducer { get; }
    }

    public class Coupler : ICoupler
    {
        public string Id { get; set; }

        /// <summary>The equipment correction in dB per frequency.</summary>
        public Dictionary<int, double> Corrections { get; set; } = new Dictionary<int, double>();
    }

    public class TransducerCalibration : ITransducerCalibration
    {
        public Dictionary<Earside, string> Serials { get; set; } = new Dictionary<Earside, string>();

        public Dictionary<Earside, DateTime> Times { get; set; } = new Dictionary<Earside, DateTime>();

        /// <summary>The calibration levels, keyed by earside, signal type and frequency.</summary>
        public Dictionary<string, double> Levels { get; set; } = new Dictionary<string, double>();

        public int? Impedance { get; set; }

        [JsonIgnore]
        public ICalibrationNotes CalibrationNotes { get; set; }

        [JsonProperty(nameof(CalibrationNotes))]
        CalibrationNotes Notes
        {
            get => CalibrationNotes as CalibrationNotes;
            set => CalibrationNotes = value;
        }

        // A side that has no value of its own has the value of both sides.
        static T Get<T>(Dictionary<Earside, T> values, Earside earside) => values.TryGetValue(earside, out var value) ? value : values.GetValueOrDefault(Earside.Both);

        public string GetSerial(Earside earside) => Get(Serials, earside);

        public void SetSerial(Earside earside, string serial) => Serials[earside] = serial;

        public DateTime GetTime(Earside earside) => Get(Times, earside);

        public DateTime GetTime() => Times.Count > 0 ? Times.Values.Min() : default;

        public void SetTime(Earside earside, DateTime time) => Times[earside] = time;

        public double GetLevel(Earside earside, SignalType signal, int frequency) => Levels.GetValueOrDefault($"{earside}/{signal}/{frequency}");

        public void SetLevel(Earside earside, SignalType signal, int frequency, double level) => Levels[$"{earside}/{signal}/{frequency}"] = level;
    }

    public class Transducer : ITransducer
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string LocalName { get; set; }
        public TransducerType Type { get; set; }
        public TransducerTypeFlags Flags { get; set; }
        public IList<int> Impedances { get; set; }
        public IList<ICoupler> Couplers { get; set; }
        public ICoupler Coupler { get; set; }
        public ITransducerCalibration Calibration { get; } = new TransducerCalibration();
        public bool IsCalibrated => Calibration.GetTime() != default;
        public bool IsCalibrating { get; set; }

        /// <summary>Reference equivalent threshold SPL in dB per frequency.</summary>
        public Dictionary<int, double> Retspl { get; set; } = new Dictionary<int, double>();

        public Dictionary<SignalType, double> SignalCorrections { get; set; } = new Dictionary<SignalType, double>();

        public Dictionary<SpeechEqType, Equalization> SpeechEqualizations { get; set; } = new Dictionary<SpeechEqType, Equalization>();

        public double GetRETSPL(SignalType signal, int frequency) => Retspl.GetValueOrDefault(frequency);

        public double GetSignalCorrection(SignalType signal, int frequency) => SignalCorrections.GetValueOrDefault(signal);

        public double GetCalibrationCorrection(SignalType signal, int frequency, IEnvironmentalConditions conditions) =>
            (Coupler as Coupler)?.Corrections.GetValueOrDefault(frequency) ?? 0;

        public Equalization GetSpeechEqualization(SpeechEqType eqType) => SpeechEqualizations.GetValueOrDefault(eqType);
    }

    /// <summary>The transducers; a calibration file holds their calibrations as JSON keyed by transducer id.</summary>
    public class TransducerManager : ITransducerManager
    {
        public IObservableCollection<ITransducer> Transducers { get; } = new ObservableCollection<ITransducer>();

        public IHardware Hardware { get; set; }

        public string Standard { get; set; } = "ISO 389";

        public bool ImportCalibration(string fileName = null)
        {
            fileName ??= AskFileName(new OpenFileDialog());
            var calibrations = new Dictionary<string, TransducerCalibration>();
            if (fileName == null || !JsonTools.Load(calibrations, fileName))
                return false;
            foreach (var transducer in Transducers.Where(t => calibrations.ContainsKey(t.Id)))
                JsonTools.Copy(calibrations[transducer.Id], transducer.Calibration);
            return true;
        }

        public bool ExportCalibration(ITransducer transducer, string fileName)
        {
            fileName ??= AskFileName(new SaveFileDialog());
            if (fileName == null)
                return false;
            JsonTools.Save(Transducers.Where(t => transducer == null || t == transducer).ToDictionary(t => t.Id, t => t.Calibration), fileName, JsonTools.Flags.Verbose);
            return true;
        }

        static string AskFileName(FileDialog dialog)
        {
            dialog.Filter = "Calibration (*.cal)|*.cal";
            dialog.DefaultExt = ".cal";
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public void DeleteCalibration(ITransducer transducer)
        {
            JsonTools.Copy(new TransducerCalibration(), transducer.Calibration);
        }
    }

    public class AudCore : IAudCore
    {
        public AudCore(ITransducerManager transducerManager)
        {
            TransducerManager = transducerManager;
        }

        public ITransducerManager TransducerManager { get; }
    }
}
