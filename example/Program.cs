// Example host: does the suite's part for the calibration dialogs. It registers the services they resolve,
// builds the stand-in hardware and two transducers, and opens each dialog from one window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Common.Config;
using Common.Config.Suite;
using Common.Devices;
using Common.Interfaces.Configuration;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.SuiteTools;
using Cores.AudCalibration.ViewModels;
using Cores.Core.Aud;
using Cores.Core.Common;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Services;

namespace Cores.AudCalibration.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The settings manager is given a folder under the user's roaming application data
            // directory. The same instance goes to the select and setup dialogs and is saved after
            // the window closes.
            var settingsManager = new SettingsManager(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cores.AudCalibration.Example"));
            // The Device and the SplMeter both receive this one audiometer, so they share the same
            // lists of outputs, signal types and frequencies.
            var audiometer = new Audiometer
            {
                Outputs = [OutputType.Headphones, OutputType.FreeField],
                SignalTypes = [SignalType.Tone, SignalType.Warble, SignalType.NarrowbandNoise, SignalType.Whitenoise, SignalType.SpeechNoise, SignalType.Speech],
                Frequencies = [.. AudConstants.Frequencies],
            };
            // This one hardware instance is handed to the transducer manager and to every dialog
            // view model that the buttons create.
            var hardware = new Device(audiometer);
            var transducerManager = new TransducerManager { Hardware = hardware };
            // The first transducer is fully described: it has an impedance list, coupler
            // corrections keyed by frequency, a per-frequency level table, a correction for the
            // speech signal and one generic speech equalization point.
            transducerManager.Transducers.Add(new Transducer
            {
                Id = "TDH39",
                LocalName = "TDH39 headphones",
                Type = TransducerType.Headphone,
                Impedances = [10],
                Couplers = [new Coupler { Id = "IEC 60318-3", Corrections = { [250] = 0.5, [1000] = 0, [4000] = -0.5 } }],
                Retspl = new Dictionary<int, double> { [125] = 45, [250] = 25.5, [500] = 11.5, [750] = 8, [1000] = 7, [1500] = 6.5, [2000] = 9, [3000] = 10, [4000] = 9.5, [6000] = 15.5, [8000] = 13 },
                SignalCorrections = { [SignalType.Speech] = 12.5 },
                SpeechEqualizations = { [SpeechEqType.Generic] = new Equalization { EqualizationPoints = [new EqPoint(2500, 3, 1.4, true)] } },
            });
            // The second transducer sets no couplers, impedances or equalizations, only a mono
            // flag and its own per-frequency table.
            transducerManager.Transducers.Add(new Transducer
            {
                Id = "FF",
                LocalName = "Free field speaker",
                Type = TransducerType.FreeField,
                Flags = TransducerTypeFlags.Mono,
                Retspl = new Dictionary<int, double> { [125] = 22, [250] = 11, [500] = 4, [750] = 2, [1000] = 2, [1500] = 0.5, [2000] = -1.5, [3000] = -6, [4000] = -6.5, [6000] = 2.5, [8000] = 11.5 },
            });

            var configuration = new Configuration(settingsManager);
            // Registration happens before the window runs, so any lookup made when a button
            // creates a view model finds these instances.
            SeldavexServiceProvider.Register<IAudCore>(new AudCore(transducerManager));
            SeldavexServiceProvider.Register<IConfiguration>(configuration);
            SeldavexServiceProvider.Register<ISplMeterManager>(new SplMeterManager
            {
                SplMeter = new SplMeter(audiometer) { Information = new SplMeterInformation { Serial = "0001", CalibrationTime = DateTime.Today } },
            });

            // SelectedIndex 0 starts the list on the first transducer added above. SelectedItem is
            // therefore set before the equalizer button is first clicked.
            var transducers = new ComboBox { ItemsSource = transducerManager.Transducers, DisplayMemberPath = nameof(ITransducer.LocalName), SelectedIndex = 0 };
            var panel = new StackPanel { Margin = new Thickness(8) };
            // The factory runs on every click, so each opening of a dialog gets a fresh view
            // model.
            void AddButton(string label, Func<BaseDialogViewModel> createDialog)
            {
                var button = new Button { Content = label, Margin = new Thickness(4) };
                button.Click += (s, e) => SuiteProps.Dialog.ShowDialog(createDialog());
                panel.Children.Add(button);
            }
            AddButton("Transducer calibration", () => new TransducerSelectViewModel(hardware, settingsManager));
            AddButton("FF microphone calibration", () => new FfCalibratorSelectViewModel(hardware, settingsManager));
            // The list is added between the second and third buttons, so it sits directly above
            // the equalizer button that reads it.
            panel.Children.Add(transducers);
            // The selected item is read and cast when the button is clicked, so the transducer
            // chosen at that moment is the one calibrated.
            AddButton("Equalizer calibration", () => new CalibrateEqualizerViewModel(hardware, (ITransducer)transducers.SelectedItem));
            // The settings are fetched at click time, so the dialog reflects whatever earlier
            // dialogs changed.
            AddButton("Calibration info", () => new CalibrationInfoViewModel(settingsManager.GetSetting<CalibrationSettings>()));
            AddButton("Calibration setup", () => new CalibrationSetupViewModel(settingsManager));

            // Run blocks until the window closes. Application and Window need the single-threaded
            // apartment that the attribute on Main provides.
            new Application().Run(new Window { Title = "Calibration", Content = panel, SizeToContent = SizeToContent.WidthAndHeight });
            // This only runs after Run returns. It writes back the calibration settings the
            // manager holds at that point.
            settingsManager.SaveSetting(settingsManager.GetSetting<CalibrationSettings>());
        }
    }
}
