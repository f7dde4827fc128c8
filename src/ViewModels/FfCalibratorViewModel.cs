/*
 * Drives a dialog that calibrates a transducer's output level for each test signal on one ear
 * side. Activate snapshots the transducer calibration, sets up the audiometer's first channel, and
 * builds the signal list: one preferred tone per negotiated frequency, then the broadband and
 * speech types. The selected signal becomes the active signal and is presented on that channel.
 * The target level is the output level plus the transducer corrections. A measured level is
 * entered by hand or read from an SPL meter in Auto mode, and Accept adds target minus measured to
 * the active signal's level, which is written back to the calibration. Automatic reads run on
 * worker threads and re-enter on the dispatcher thread, and Cancel copies the snapshot back.
 */
using Cores.AudCalibration.ViewModels.Common;
using Cores.AudCalibration.Views;
using Cores.Core.Aud;
using Cores.Core.Common;
using Common.Config.Suite;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.Interfaces.Setup;
using Common.Model;
using Common.Icons;
using Common.SuiteTools;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Seldavex.MvvmTools.Extensions;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace Cores.AudCalibration.ViewModels
{
    /// <summary>
    /// Calibration mode, audio mode and coupler choice are written straight into the
    /// CalibrationSettings object obtained from the settings manager, not held in private copies.
    /// </summary>
    public class FfCalibratorViewModel : BaseDialogViewModel
    {
        private readonly IHardware m_hardware;
        private readonly IAudiometer m_audiometer;
        private readonly ISettingsManager m_settingsManager;
        private readonly OutputType m_outputType;
        private double m_outputLevel;
        private double m_targetLevel;
        private readonly IObservableCollection<CalibrationSignalViewModel> m_toneSignals;
        private readonly IObservableCollection<CalibrationSignalViewModel> m_broadbandSignals;
        /// <summary>
        /// m_selectedSignal is what the view picks. m_activeSignal follows it through
        /// UpdateActiveSignal, and only the active signal carries the Level subscription that
        /// writes into the calibration.
        /// </summary>
        private CalibrationSignalViewModel m_selectedSignal;
        private CalibrationSignalViewModel m_activeSignal;

        private bool m_isCalibrating;
        /// <summary>
        /// Set whenever an active signal's level is written to the calibration. CanClose reads it
        /// to ask for confirmation before a cancel.
        /// </summary>
        private bool m_isModified;

        private readonly CalibrationSettings m_calibrationSettings;
        private readonly ISplMeterManager m_splMeterManager;
        private ISplMeter m_splMeter;
        private bool m_autoAvailable;
        /// <summary>
        /// Holds the most recent worker started by StartGetLevelAsync. Each start replaces it, and
        /// StopAutoProcess joins only this one.
        /// </summary>
        private Thread m_autoCalThread;
        private bool m_isAutoCalibrating;
        private ICoupler m_coupler;
        private IEnvironmentalConditions m_envConditions;
        private ICalibrationNotes m_calNotes;
        private string m_measuredLevelText;
        private ITransducer m_transducer;
        private readonly Earside m_earside;
        private readonly int? m_impedance;
        /// <summary>
        /// Deep copy taken in Activate, which CancelCalibration copies back into the live
        /// calibration.
        /// </summary>
        private ITransducerCalibration m_originalCalibration;
        /// <summary>
        /// Starts with Normal and Strict. Activate adds Auto only while an SPL meter is reported,
        /// and the CalibrationMode getter falls back to Normal when the preferred mode is not in
        /// this list.
        /// </summary>
        private readonly List<CalibrationMode> m_calibrationModes = [CalibrationMode.Normal, CalibrationMode.Strict];
        /// <summary>
        /// Empty until Activate fills it from AudConstants.Frequencies and passes it through
        /// NegotiateFrequencies.
        /// </summary>
        private List<int> m_frequencies = [];
        /// <summary>
        /// The first entry is always PreferredToneSignal, which UpdateSignals skips when it appends
        /// the non-tone entries.
        /// </summary>
        private readonly IList<SignalType> m_supportedSignals = [];
        /// <summary>
        /// Master list that both filtered views read from. UpdateSignals clears and rebuilds it, so
        /// instances do not survive a rebuild.
        /// </summary>
        private readonly IObservableCollection<CalibrationSignalViewModel> m_signals = new ObservableCollection<CalibrationSignalViewModel>();

        /// <summary>
        /// Takes the hardware from the transducer manager and applies the ear side to the output
        /// type before delegating.
        /// </summary>
        public FfCalibratorViewModel(ITransducerManager transducerManager, Earside earside, OutputType outputType, ITransducer transducer, int? impedance, ISettingsManager settingsManager)
            : this(transducerManager.Hardware, outputType.SetEarside(earside), settingsManager, transducer, earside, impedance)
        {
        }

        /// <summary>
        /// Fields are assigned before UpdateCoupler because the Coupler setter uses m_transducer,
        /// the calibration settings and SignalChannel. Setting OutputLevel here only pushes the
        /// level to the channel, because UpdateTargetLevel returns early while ActiveSignal is
        /// null.
        /// </summary>
        public FfCalibratorViewModel(IHardware hardware, OutputType outputType, ISettingsManager settingsManager, ITransducer transducer = null, Earside earside = Earside.Both, int? impedance = null)
        {
            m_hardware = hardware;
            m_audiometer = Hardware.Device.GetInterface<IAudiometer>();
            m_settingsManager = settingsManager;
            m_calibrationSettings = settingsManager.GetSetting<CalibrationSettings>();
            m_outputType = outputType;

            m_toneSignals = new FilteredObservableCollection<CalibrationSignalViewModel>(m_signals, s => s.SignalType.IsTone());
            m_broadbandSignals = new FilteredObservableCollection<CalibrationSignalViewModel>(m_signals, s => !s.SignalType.IsFrequencyDependent());

            // With no transducer passed in, the first suite transducer this output type accepts is
            // used.
            m_transducer = transducer ?? SuiteProps.Resolve<IAudCore>().TransducerManager.Transducers.FirstOrDefault(t => outputType.CanAssignTransducer(t.Type, t.Flags));
            m_earside = earside;
            m_impedance = impedance;
            UpdateCoupler();

            // Initial values.
            OutputLevel = 70;

            // m_signals is still empty here, so the selection stays null until Activate's
            // UpdateSignals fills the list.
            SelectSignal();
            m_splMeterManager = SuiteProps.Resolve<ISplMeterManager>();

            // Commands
            StartCalibrationCommand = new Command(StartCalibration);
            // The bool returned by StartSingleAutoCalibration is discarded.
            StartSingleAutoCalibrationCommand = new Command(() => StartSingleAutoCalibration());
            StopCalibrationCommand = new Command(StopCalibration);
            ClearCalibrationCommand = new Command(ClearCalibrations);
            ClearSignalCalibrationCommand = new Command(ClearSignalCalibrations);
            ClearSingleCalibrationCommand = new Command(ClearActiveCalibration);
            // Manual Accept advances to the next signal, while the automatic path calls
            // Accept(false) and advances on its own.
            AcceptCommand = new Command(() => Accept(true));
            SaveCommand = new Command(Save);

            // Set up UI elements
            Icon = new CalibrationIcon();
            Title = "Microphone Calibration";

            Buttons.Clear();
            // OK runs Save, which writes the levels and closes the dialog itself.
            AddButton(ButtonType.OK, SaveCommand).HorizontalAlignment = HorizontalAlignment.Right;
            AddButton(ButtonType.Cancel).HorizontalAlignment = HorizontalAlignment.Right;
            // Closing is allowed for any non-cancel button, or when nothing was modified;
            // otherwise the user must confirm that changes will be lost.
            CanClose = b => !b.IsCancel() || !m_isModified || SuiteProps.QuestionMessageBox("Changes will be lost. Continue?", "Calibration", MessageBoxButton.OKCancel);
        }

        /// <summary>
        /// Channel 0 carries the calibration stimulus, and channel 1 is silenced and detached in
        /// Activate so only one signal is presented.
        /// </summary>
        private ISignalChannel SignalChannel => m_audiometer.Channels[0];
        private ISignalChannel AuxChannel => m_audiometer.Channels[1];

        /// <summary>
        /// The snapshot is taken first so Cancel restores the state from before any edit in this
        /// session. UpdateSignals runs after negotiation because it builds one tone per entry of
        /// m_frequencies as it then stands. The channel subscription comes after the setup block,
        /// so the level writes made during setup are not reflected back.
        /// </summary>
        protected override void Activate()
        {
            SaveOriginalCalibration();
            using (new SuspendUpdate(m_audiometer))
            {
                SignalChannel.IsSignalPresented = false;

                AuxChannel.IsSignalPresented = false;
                AuxChannel.OutputChannel = null;

                m_frequencies = AudConstants.Frequencies.ToList();
                m_audiometer.NegotiateFrequencies(m_frequencies);
                UpdateSignals();

                m_audiometer.Mode = GetAudiometerMode(CalibrationMode);
                m_audiometer.AudioMode = m_calibrationSettings.PreferredAudMode;
                SignalChannel.OutputChannel = new OutputChannel(m_outputType, m_transducer);
                SignalChannel.PulseType = PulseType.None;
                UpdateSignalLevel();

            }

            SignalChannel.PropertyChanged += OnSignalChannelPropertyChanged;

            // The getter returns Normal when the stored preferred mode is not yet in
            // m_calibrationModes. A change is raised once transducer and signals exist so the view
            // rereads the effective mode.
            if (CalibrationMode != m_calibrationSettings.PreferredMode)
            {
                // hold off doing this until the transducer and signals are initialized.
                OnPropertyChanged(nameof(CalibrationMode));
            }
            // Check for presence of SPL METER for 'Automatic' calibration.
            if (CheckSplMeter())
            {
                // Auto is added only once. The change notification lets the getter return Auto if
                // it was the stored preference.
                if (!m_calibrationModes.Any(x => x == CalibrationMode.Auto))
                {
                    m_calibrationModes.Add(CalibrationMode.Auto);
                    OnPropertyChanged(nameof(CalibrationMode));
                }
            }
            else if (m_calibrationModes.Remove(CalibrationMode.Auto))
            {
                // Removing Auto makes the getter fall back to Normal when Auto was preferred, so
                // the view is told to refresh.
                OnPropertyChanged(nameof(CalibrationMode));
            }
        }

        /// <summary>
        /// Undoes Activate: it unsubscribes from the channel, clears the signal and proxy signal,
        /// and disconnects the SPL meter if one was found.
        /// </summary>
        protected override void Deactivate()
        {
            SignalChannel.PropertyChanged -= OnSignalChannelPropertyChanged;

            // NOTE: Reset to OFF audiometer mode - in case user doesn't clean up calibration state,
            //       i.e. go back to standard measurement mode (no reload of session), we need to 
            //       make sure that user is in standard measurement mode.
            m_audiometer.Mode = AudiometerMode.Off;
            SignalChannel.SignalType = SignalType.None;
            SignalChannel.ProxySignalType = null;

            // drop connection if connected
            m_splMeter?.Disconnect();
        }

        /// <summary>
        /// Stops any running calibration, then restores the snapshot taken in Activate.
        /// </summary>
        protected override void OnCancel()
        {
            CancelCalibration();
        }


        /// <summary>
        /// The transducer's live calibration object. Every level edit in this dialog is written
        /// into it.
        /// </summary>
        private ITransducerCalibration Calibration => m_transducer.Calibration;

        /// <summary>
        /// For example, with frequencies 250, 500 and 1000 and an audiometer offering one broadband
        /// and one speech type, m_signals gets three tone entries followed by two non-tone entries.
        /// Each entry's starting level is read from the stored calibration for this ear side.
        /// </summary>
        private void UpdateSignals()
        {
            m_supportedSignals.Clear();
            m_supportedSignals.Add(PreferredToneSignal);
            foreach (var signalType in m_audiometer.SignalTypes.Where(t => t.IsBroadband() || t.IsSpeech()))
                m_supportedSignals.Add(signalType);

            m_signals.Clear();
            foreach (var frequency in m_frequencies)
                m_signals.Add(new CalibrationSignalViewModel { SignalType = PreferredToneSignal, Frequency = frequency });
            // the supported signals after the tone signal
            foreach (var signalType in m_supportedSignals.Skip(1))
                m_signals.Add(new CalibrationSignalViewModel { SignalType = signalType });
            // The lookup frequency comes from GetActualFrequency, so white noise uses 1000 and
            // signals without a frequency use 0.
            foreach (var signal in m_signals)
                signal.Level = Calibration.GetLevel(m_earside, signal.SignalType, GetActualFrequency(signal));

            SelectSignal();
        }

        /// <summary>
        /// The rebuilt list holds new instances, so the previous selection is matched by signal
        /// type and frequency. The first entry is used only when there was no prior selection, and
        /// the setter ignores null.
        /// </summary>
        private void SelectSignal()
        {
            if (m_selectedSignal != null)
                SelectedSignal = m_signals.FirstOrDefault(n => n.SignalType == m_selectedSignal.SignalType && n.Frequency == m_selectedSignal.Frequency);
            SelectedSignal ??= m_signals.FirstOrDefault();
        }

        /// <summary>
        /// Rereads the meter from the manager on each call, so Auto availability reflects the
        /// current hardware at each Activate.
        /// </summary>
        private bool CheckSplMeter()
        {
            m_splMeter = m_splMeterManager?.SplMeter;
            AutoAvailable = (m_splMeter != null);
            return AutoAvailable;
        }

        public bool IsAutoCalibrating
        {
            get => m_isAutoCalibrating;
            set => SetProperty(value, ref m_isAutoCalibrating);
        }

        /// <summary>
        /// Callers check AutoAvailable first, so m_splMeter is set here. On success, the meter's
        /// serial and calibration time go into the equipment settings that CalibrationNotes copies
        /// when it is first built. On failure, a warning naming the meter is shown and false is
        /// returned.
        /// </summary>
        private bool ConnectToSplMeter()
        {
            using (new WaitCursor())
            {
                if (m_splMeter.Connect())
                {
                    if (m_splMeter.Information != null)
                    {
                        m_calibrationSettings.EquipmentSettings.Serial = m_splMeter.Information.Serial;
                        m_calibrationSettings.EquipmentSettings.CalibrationDate = m_splMeter.Information.CalibrationTime;
                    }
                    return true;
                }
            }

            SuiteProps.WarningMessageBox("Cannot connect to SPL Meter\n\n" + m_splMeter.Name);
            return false;
        }

        /// <summary>
        /// Always returns null. Both callers treat null as neither retry nor abort, so every
        /// reading goes straight to ProcessAutoLevel.
        /// </summary>
        private bool? AutoAdjustLevelOffset(double? level)
        {
            return null;
        }

        /// <summary>
        /// A reading must exceed 40 dB for FF transducer types and 28 dB for others. For example,
        /// 35 dB is rejected for an FF type but accepted otherwise. On rejection the stimulus is
        /// stopped and the warning shows a null reading as 0.0.
        /// </summary>
        private bool ValidateAutoLevel(double? level)
        {
            if (level != null && level > (m_transducer.Type.IsFF() ? 40 : 28))
                return true;

            SignalChannel.IsSignalPresented = false;
            SuiteProps.WarningMessageBox($"Cannot read SPL, read {level.GetValueOrDefault():N1} dB");
            return false;
        }

        /// <summary>
        /// Accept(false) applies the target-minus-measured correction without advancing. The caller
        /// picks the next signal itself.
        /// </summary>
        private bool ProcessAutoLevel(CalibrationSignalViewModel signal, double? level)
        {
            if (ValidateAutoLevel(level))
            {
                MeasuredLevel = level.Value;
                Accept(false);
                return true;
            }

            return false;
        }

        private bool IsSplMeterAborted => m_splMeter?.IsAborted == true;
        /// <summary>
        /// Uses the same frequency mapping as GetActualFrequency, so white noise is measured at
        /// 1000.
        /// </summary>
        private double? GetSpl(CalibrationSignalViewModel signal) => GetSpl(ToSplMeterFrequency(signal), ToSplMeterFilterType(signal.SignalType));

        /// <summary>
        /// A missing meter and any exception from the meter both give null, which ValidateAutoLevel
        /// then rejects.
        /// </summary>
        private double? GetSpl(int frequency, SplMeterFilterType filter)
        {
            try
            {
                return m_splMeter?.GetSpl(frequency, filter);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Acts only during an automatic run. Aborting the meter lets a pending GetSpl return; the
        /// worker then gets 3000 ms to finish before it is aborted.
        /// </summary>
        private void StopAutoProcess()
        {
            if (IsAutoCalibrating)
            {
                IsAutoCalibrating = false;
                SignalChannel.IsSignalPresented = false;
                m_splMeter?.Abort();
                if ((m_autoCalThread != null) && !m_autoCalThread.Join(3000))
                    m_autoCalThread.Abort();
            }
        }

        /// <summary>
        /// Called from the ActiveSignal setter right after ActiveSignal is set to SelectedSignal,
        /// so both refer to the same entry here.
        /// </summary>
        private void UpdateAudiometerSignal()
        {
            using (new SuspendUpdate(m_audiometer))
            {
                SignalChannel.SignalType = SelectedSignal.SignalType;
                SignalChannel.Frequency = GetActualFrequency(SelectedSignal);
                SignalChannel.Level = ActualOutputLevel;
            }
        }

        private void UpdateSignalLevel()
        {
            SignalChannel.Level = ActualOutputLevel;
        }

        /// <summary>
        /// Setting Level already writes the active entry through OnActiveSignalPropertyChanged, and
        /// UpdateCalibrationLevels then rewrites every entry.
        /// </summary>
        private void ClearActiveCalibration()
        {
            ActiveSignal.Level = 0;
            UpdateCalibrationLevels();
        }

        /// <summary>
        /// Clears every entry that shares the active signal's type, for example all tone
        /// frequencies when a tone is active.
        /// </summary>
        private void ClearSignalCalibrations()
        {
            foreach (var signal in m_signals.Where(s => s.SignalType == ActiveSignal.SignalType))
                signal.Level = 0;
            UpdateCalibrationLevels();
        }

        /// <summary>
        /// Only the active entry is subscribed to Level changes, so after clearing every entry
        /// UpdateCalibrationLevels writes all of them into the calibration.
        /// </summary>
        private void ClearCalibrations()
        {
            foreach (var signal in m_signals)
                signal.Level = 0;
            UpdateCalibrationLevels();
        }

        /// <summary>
        /// Does nothing unless calibrating. Otherwise it ends any automatic run, mutes the channel
        /// and writes every entry's level into the calibration.
        /// </summary>
        private void StopCalibration()
        {
            if (!m_isCalibrating)
                return;

            StopAutoProcess();
            IsAutoCalibrating = false;
            IsCalibrating = false;
            SignalChannel.IsSignalPresented = false;
            UpdateCalibrationLevels();
        }

        /// <summary>
        /// Stops calibrating first, because StopCalibration writes the current levels and the
        /// restore must come after that.
        /// </summary>
        private void CancelCalibration()
        {
            StopCalibration();
            JsonTools.Copy(m_originalCalibration, Calibration);
        }

        private void SaveOriginalCalibration()
        {
            m_originalCalibration = JsonTools.Clone(Calibration);
        }

        /// <summary>
        /// Shared by the manual and automatic starts: it marks calibrating and turns the stimulus
        /// on.
        /// </summary>
        private void StartCalibrationCommon()
        {
            IsCalibrating = true;
            // enable stimulus
            SignalChannel.IsSignalPresented = true;
        }

        /// <summary>
        /// Ignored while already calibrating. In Auto mode it hands off to the SPL-meter sequence
        /// and discards its result.
        /// </summary>
        private void StartCalibration()
        {
            if (m_isCalibrating)
                return;

            if (CalibrationMode == CalibrationMode.Auto)
            {
                StartAutoCalibration();
                return;
            }

            StartCalibrationCommon();
        }

        /// <summary>
        /// Runs first on the worker thread, re-posts itself to the dispatcher and returns. The
        /// second call, on the UI thread, passes the access check and continues. With no dispatcher
        /// available the result is dropped.
        /// </summary>
        private void OnNewAutoLevel(CalibrationSignalViewModel signal, double? level)
        {
            lock (this)
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                    return;

                if (!dispatcher.CheckAccess())
                {
                    // execute code on main thread
                    dispatcher.BeginInvoke((Action)(() => OnNewAutoLevel(signal, level)));
                    return;
                }
            }

            if (IsSplMeterAborted)
            {
                StopCalibration();
                return;
            }

            var retryLevel = AutoAdjustLevelOffset(level);
            if (retryLevel == false)
                StopCalibration();
            else if (retryLevel == true)
                StartGetLevelAsync();  // retry - try to acquire more precise level
            else if (ProcessAutoLevel(signal, level))
            {
                // advance to next signal - if any
                var index = m_signals.IndexOf(signal) + 1;
                if (index >= m_signals.Count)
                {
                    StopCalibration();
                    return;
                }
                // StartGetLevelAsync reads ActiveSignal, which the SelectedSignal setter has just
                // updated through UpdateActiveSignal.
                SelectAutoSignal(m_signals[index]);
                StartGetLevelAsync();
            }
            else
                StopCalibration();
        }

        /// <summary>
        /// A narrowband signal is reached through the entry whose RelatedSignal points to it. If
        /// none matches, the setter ignores the null and the selection stays as it was.
        /// </summary>
        private void SelectAutoSignal(CalibrationSignalViewModel signal)
        {
            if (signal.SignalType.IsNarrowband())
                SelectedSignal = m_signals.FirstOrDefault(s => s.RelatedSignal == signal);
            else
                SelectedSignal = signal;
        }

        /// <summary>
        /// The active signal is captured before the thread starts, so the reading is credited to
        /// the signal that was measured even if the selection changes meanwhile.
        /// </summary>
        private void StartGetLevelAsync()
        {
            var signal = ActiveSignal;

            m_autoCalThread = new Thread(() =>
            {
                var level = GetSpl(signal);
                OnNewAutoLevel(signal, level);
            })
            { Name = "GetSplAsync Thread" };
            m_autoCalThread.Start();
        }

        /// <summary>
        /// Returns true without doing anything when no meter is available or a run is already
        /// going. Holding Ctrl keeps the current selection instead of starting from the first
        /// signal.
        /// </summary>
        private bool StartAutoCalibration()
        {
            if (!AutoAvailable || IsAutoCalibrating)
                return true;

            if (!ConnectToSplMeter())
                return false;

            // select first signal if not in calibrate one signal mode (i.e. ctrl is pressed)
            if (!KeyboardHelper.IsCtrlDown)
                SelectedSignal = m_signals.First();

            StartCalibrationCommon();
            IsAutoCalibrating = true;
            StartGetLevelAsync();
            return true;
        }

        /// <summary>
        /// PushFrame blocks the caller inside a nested message loop. The action runs from that loop
        /// on the current thread at Background priority, and clearing Continue ends the loop so the
        /// caller resumes after the action has finished.
        /// </summary>
        private void RunModalAction(Action action)
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new Action(() =>
                {
                    action();
                    frame.Continue = false;
                }));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Order matters: tone and speech are checked before narrowband and broadband, and anything
        /// unmatched maps to Unknown.
        /// </summary>
        private SplMeterFilterType ToSplMeterFilterType(SignalType signal)
        {
            if (signal.IsTone() || signal.IsSpeech())
                return SplMeterFilterType.IEC651;
            if (signal.IsNarrowband())
                return SplMeterFilterType.IEC184;
            if (signal.IsBroadband())
                return SplMeterFilterType.Octave;
            return SplMeterFilterType.Unknown;
        }

        private int ToSplMeterFrequency(CalibrationSignalViewModel signal) => signal.SignalType == SignalType.Whitenoise ? 1000 : signal.Frequency ?? 0;

        /// <summary>
        /// Outside Auto mode, or with no meter, this only starts manual presentation and returns
        /// false. The earlier IsCalibrating value is kept so a single reading started from idle
        /// ends by stopping calibration, while one taken during a session leaves it running.
        /// </summary>
        private bool StartSingleAutoCalibration()
        {
            if (!AutoAvailable || CalibrationMode != CalibrationMode.Auto)
            {
                StartCalibrationCommon();
                return false;
            }

            if (IsAutoCalibrating)
                StopAutoProcess();

            if (!ConnectToSplMeter())
                return false;

            var isCalibrating = IsCalibrating;
            StartCalibrationCommon();

            IsAutoCalibrating = true;
            SignalChannel.IsSignalPresented = true;

            double? level = null;
            var aborted = false;
            bool? retryLevel;
            do
            {
                level = null;
                RunModalAction(() => level = GetSpl(ActiveSignal));
                aborted = IsSplMeterAborted;
                if (aborted)
                    return false;
            } while ((retryLevel = AutoAdjustLevelOffset(level)) != null && retryLevel == true);

            if (retryLevel == false)
            {
                // ABORT
                StopCalibration();
                return false;
            }

            // aborted is always false here, because the loop returns as soon as the meter reports
            // an abort.
            var accepted = !aborted && ProcessAutoLevel(ActiveSignal, level);
            if (!isCalibrating)
                StopCalibration();

            return accepted;
        }

        /// <summary>
        /// Order: stop, write every level, stamp the time for this ear side, set the impedance only
        /// when one was given, attach the notes (null when neither equipment nor operator is
        /// configured), then close with OK.
        /// </summary>
        private void Save()
        {
            StopCalibration();
            UpdateCalibrationLevels();
            Calibration.SetTime(m_earside, DateTime.Now);
            if (m_impedance != null)
                Calibration.Impedance = m_impedance;
            Calibration.CalibrationNotes = CalibrationNotes;
            Close(ButtonType.OK);
        }

        /// <summary>
        /// The setter returns early for an equal value, so pushing the level back to the channel
        /// cannot loop. The explicit notification is needed because the setter raises none itself.
        /// </summary>
        private void OnSignalChannelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(SignalChannel.Level))
            {
                OutputLevel = SignalChannel.Level;
                OnPropertyChanged(nameof(OutputLevel));
            }
        }

        #region Properties
        /// <summary>
        /// Strict mode never accepts a reading, and a reading needs an active session and a
        /// parseable measured level.
        /// </summary>
        public bool CanAccept => CalibrationMode != CalibrationMode.Strict && IsCalibrating && MeasuredLevel != null;

        /// <summary>
        /// With target 95.0 and measured 93.5, the active level rises by 1.5, and the Level handler
        /// writes it into the calibration. Clearing the measured level stops the same reading from
        /// being applied twice.
        /// </summary>
        private void Accept(bool advance = false)
        {
            if (!CanAccept)
                return;

            ActiveSignal.Level += TargetLevel - MeasuredLevel.Value;
            MeasuredLevel = null;
            if (advance)
                Advance();
        }

        /// <summary>
        /// Moves through m_signals in list order, tones first. At the last entry, or when the
        /// active signal is not in the list, nothing changes and false is returned.
        /// </summary>
        private bool Advance()
        {
            var index = m_signals.IndexOf(ActiveSignal);
            if (index >= 0 && index < (m_signals.Count - 1))
            {
                SelectedSignal = m_signals[index + 1];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Changing it updates the channel and target, but raises no change notification; the
        /// callers that need one raise it.
        /// </summary>
        public double OutputLevel
        {
            get => m_outputLevel;
            set
            {
                if (value == m_outputLevel)
                    return;

                m_outputLevel = value;
                UpdateSignalLevel();
                UpdateTargetLevel();
            }
        }

        private double ActualOutputLevel => OutputLevel;
#pragma warning disable CA1822
        private void UpdateAllLevels()
#pragma warning restore CA1822
        {
            UpdateSignalLevel();
            UpdateTargetLevel();
            OnPropertyChanged(nameof(OutputLevel));
        }

        /// <summary>
        /// Sums the corrections added to the output level. For example, output 70 with corrections
        /// 10, 0 and 1.5 gives a target of 81.5. RETSPL counts only in Frontal mode; the other two
        /// terms use the proxy signal when one is set. If a lookup throws, a warning is shown and
        /// the partial sum is returned.
        /// </summary>
        private double GetTargetLevelCorrections()
        {
            var total = 0d;

            try
            {
                var frequency = SignalChannel.Frequency;

                // RETSPL if needed
                if (AudioMode == AudioMode.Frontal)
                    total += m_transducer.GetRETSPL(SignalChannel.SignalType, frequency);

                var signal = SignalChannel.ProxySignalType ?? SignalChannel.SignalType;
                total += m_transducer.GetSignalCorrection(signal, frequency);
                total += m_transducer.GetCalibrationCorrection(signal, frequency, EnvironmentalConditions);
            }
            catch (Exception e)
            {
                SuiteProps.WarningMessageBox(e.Message);
            }

            return total;
        }

        /// <summary>
        /// Lists the same terms as text. The signal correction line appears only when it is
        /// nonzero, and the equipment correction line is left out only in Strict mode with a zero
        /// value.
        /// </summary>
        public string TargetLevelHintText
        {
            get
            {
                var signal = SignalChannel.ProxySignalType ?? SignalChannel.SignalType;
                var frequency = SignalChannel.Frequency;

                var result = $"{OutputLevel} dB Output Level";

                // RETSPL if needed
                if (AudioMode == AudioMode.Frontal)
                    result += $"\n{m_transducer.GetRETSPL(signal, frequency)} dB RETSPL";

                var val = m_transducer.GetSignalCorrection(signal, frequency);
                if (val != 0)
                    result += $"\n{val} dB Signal Correction";

                val = m_transducer.GetCalibrationCorrection(signal, frequency, EnvironmentalConditions);
                if (CalibrationMode != CalibrationMode.Strict || val != 0)
                    result += $"\n{val} dB Equipment Correction";

                return result;
            }
        }

        /// <summary>
        /// Skipped until an active signal exists. The view is told to reread the hint text because
        /// its terms depend on the channel signal.
        /// </summary>
        private void UpdateTargetLevel()
        {
            if (ActiveSignal == null)
                return;

            TargetLevel = OutputLevel + GetTargetLevelCorrections();
            OnPropertyChanged(nameof(TargetLevelHintText));
        }

        /// <summary>
        /// MeasuredLevel is announced only when the new text parses, so partial input such as "9."
        /// does not clear the bound value.
        /// </summary>
        public string MeasuredLevelText
        {
            get => m_measuredLevelText;
            set
            {
                if (SetProperty(value, ref m_measuredLevelText) && double.TryParse(m_measuredLevelText, out _))
                    OnPropertyChanged(nameof(MeasuredLevel));
            }
        }

        /// <summary>
        /// Derived from the text on every read with the current culture. The setter rounds to one
        /// decimal (93.46 becomes "93.5"), and null becomes an empty string, which reads back as
        /// null.
        /// </summary>
        public double? MeasuredLevel
        {
            get => double.TryParse(m_measuredLevelText, out var val) ? val : null;
            set
            {
                if (value == MeasuredLevel)
                    return;
                MeasuredLevelText = value != null ? Math.Round(value.Value, 1).ToString() : "";
                OnPropertyChanged(nameof(MeasuredLevel));
            }
        }

        public IObservableCollection<CalibrationSignalViewModel> Signals => m_signals;

        public IObservableCollection<CalibrationSignalViewModel> ToneSignals => m_toneSignals;

        public IObservableCollection<CalibrationSignalViewModel> BroadbandSignals => m_broadbandSignals;
        
        /// <summary>
        /// A tone is returned as is. A narrowband signal maps to the first entry with the same
        /// frequency, which is a tone whenever one exists at that frequency because tones are
        /// listed first. Any other type gives null.
        /// </summary>
        public CalibrationSignalViewModel SelectedToneSignal
        {
            get => m_selectedSignal.SignalType.IsTone() ? m_selectedSignal : m_selectedSignal.SignalType.IsNarrowband() ? m_signals.First(s => s.Frequency == m_selectedSignal.Frequency) : null;
            set => SelectedSignal = value;
        }

        /// <summary>
        /// Returns the selection only when it is not frequency-dependent, matching the
        /// BroadbandSignals filter.
        /// </summary>
        public CalibrationSignalViewModel SelectedBroadbandSignal
        {
            get => m_selectedSignal.SignalType.IsFrequencyDependent() ? null : m_selectedSignal;
            set => SelectedSignal = value;
        }

        /// <summary>
        /// At most one entry is flagged as calibrating, and only while a session runs.
        /// </summary>
        private void UpdateActiveSignal()
        {
            ActiveSignal = SelectedSignal;
            foreach (var signal in m_signals)
                signal.IsCalibrating = IsCalibrating && signal == ActiveSignal;
        }

        private void UpdateOutputLevel()
        {
            UpdateAllLevels();
        }

        /// <summary>
        /// Moves the Level subscription from the old entry to the new one, then pushes the new
        /// signal to the audiometer and recomputes the levels. Setting null only unsubscribes.
        /// </summary>
        public CalibrationSignalViewModel ActiveSignal
        {
            get => m_activeSignal;
            set
            {
                if (m_activeSignal == value)
                    return;

                if (m_activeSignal != null)
                {
                    m_activeSignal.PropertyChanged -= OnActiveSignalPropertyChanged;
                }

                m_activeSignal = value;

                if (m_activeSignal != null)
                {
                    UpdateAudiometerSignal();
                    UpdateOutputLevel();
                    m_activeSignal.PropertyChanged += OnActiveSignalPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Null is ignored, and so is an unchanged value. Otherwise the active signal and both
        /// filtered selections are refreshed.
        /// </summary>
        public CalibrationSignalViewModel SelectedSignal
        {
            get => m_selectedSignal;
            set
            {
                var prevSignal = m_selectedSignal;
                if (value != null && SetProperty(value, ref m_selectedSignal))
                {
                    UpdateSubSignals(prevSignal);
                    UpdateActiveSignal();
                    OnPropertyChanged(nameof(SelectedToneSignal));
                    OnPropertyChanged(nameof(SelectedBroadbandSignal));
                }
            }
        }

        private void UpdateSubSignals(CalibrationSignalViewModel prevSignal)
        {
        }

        /// <summary>
        /// Read by UpdateSignals both for the tone entries and for the first slot of
        /// m_supportedSignals.
        /// </summary>
        private SignalType PreferredToneSignal => m_transducer.Type.IsFF()
                                                // force tone to 250
                                                ? SignalType.Tone250
                                                : m_calibrationSettings.PreferredToneSignal;

        /// <summary>
        /// Reads 0 with no active signal, but the setter needs one. Setting Level triggers the
        /// write through OnActiveSignalPropertyChanged.
        /// </summary>
        public double ActiveSignalCalibrationLevel
        {
            get => ActiveSignal?.Level ?? 0;
            set
            {
                if (value == ActiveSignal.Level)
                    return;
                ActiveSignal.Level = value;
                OnPropertyChanged(nameof(ActiveSignalCalibrationLevel));
            }
        }
    
        /// <summary>
        /// Same mapping as ToSplMeterFrequency: white noise is stored at 1000, and a missing
        /// frequency becomes 0.
        /// </summary>
        private int GetActualFrequency(CalibrationSignalViewModel selectedItem) => selectedItem.SignalType == SignalType.Whitenoise ? 1000 : (selectedItem.Frequency ?? 0);
        /// <summary>
        /// Marks the dialog modified, so a later cancel asks for confirmation.
        /// </summary>
        private void OnCalibrationOffsetChanged()
        {
            Calibration.SetLevel(m_earside, ActiveSignal.SignalType, GetActualFrequency(ActiveSignal), ActiveSignal.Level);
            m_isModified = true;
            OnPropertyChanged(nameof(ActiveSignalCalibrationLevel));
        }

        private void OnActiveSignalPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(ActiveSignal.Level))
                OnCalibrationOffsetChanged();
        }

        /// <summary>
        /// Writes every entry, not just the active one, and refreshes the displayed active level.
        /// </summary>
        private void UpdateCalibrationLevels()
        {
            foreach (var signal in m_signals)
                Calibration.SetLevel(m_earside, signal.SignalType, GetActualFrequency(signal), signal.Level);
            OnPropertyChanged(nameof(ActiveSignalCalibrationLevel));
        }

        public IHardware Hardware => m_hardware;

        /// <summary>
        /// Only UpdateTargetLevel sets this.
        /// </summary>
        public double TargetLevel
        {
            get => m_targetLevel; 
            private set => SetProperty(value, ref m_targetLevel);
        }

        /// <summary>
        /// Stored in the settings and applied to the audiometer. The target is recomputed because
        /// Frontal mode adds RETSPL.
        /// </summary>
        public AudioMode AudioMode
        {
            get => m_calibrationSettings.PreferredAudMode;
            set
            {
                if (value == m_calibrationSettings.PreferredAudMode)
                    return;

                m_calibrationSettings.PreferredAudMode = value;
                m_audiometer.AudioMode = value;
                UpdateSignalLevel();
                UpdateTargetLevel();

                OnPropertyChanged(nameof(AudioMode));
            }
        }

        public List<CalibrationMode> CalibrationModes => m_calibrationModes;

        /// <summary>
        /// The coupler last chosen for this transducer is looked up by id, compared without regard
        /// to case. The first coupler is the fallback, and the result is null when the transducer
        /// has no coupler list.
        /// </summary>
        private void UpdateCoupler()
        {
            if (m_transducer?.Couplers == null)
            {
                Coupler = null;
                return;
            }
            if (m_calibrationSettings.TransducerCoupler.TryGetValue(m_transducer.Id, out var couplerId))
                Coupler = m_transducer.Couplers.FirstOrDefault(c => c.Id.EqualsNoCase(couplerId));
            // NOTE: Should we remember per session transducer instead?
            if (Coupler == null)
                Coupler = m_transducer.Couplers?.FirstOrDefault();
        }

        /// <summary>
        /// Used for binding control visibility
        /// </summary>
        public bool AreCouplersAvailable => Couplers?.Count > 1;
        public IList<ICoupler> Couplers => m_transducer.Couplers;
        /// <summary>
        /// Assigning a coupler records it per transducer id in the settings and rebuilds the
        /// channel's OutputChannel for the updated transducer.
        /// </summary>
        public ICoupler Coupler
        {
            get => m_coupler;
            set
            {
                if (!SetProperty(value, ref m_coupler))
                    return;
                m_transducer.Coupler = value;
                m_calibrationSettings.TransducerCoupler[m_transducer.Id] = value.Id;
                OnPropertyChanged(nameof(Coupler));
                OnPropertyChanged(nameof(TargetLevelHintText));
                SignalChannel.OutputChannel = new OutputChannel(m_outputType, m_transducer);
            }
        }

        /// <summary>
        /// Normal and Auto use the Standard audiometer mode, Strict uses Probe, and any other value
        /// turns the audiometer off.
        /// </summary>
        private AudiometerMode GetAudiometerMode(CalibrationMode calMode)
        {
            return calMode switch
            {
                CalibrationMode.Normal or CalibrationMode.Auto => AudiometerMode.Standard,
                CalibrationMode.Strict => AudiometerMode.Probe,
                _ => AudiometerMode.Off
            };
        }

        /// <summary>
        /// The setter compares against the stored preference, not the getter's fallback, and stops
        /// any running calibration before the audiometer mode changes.
        /// </summary>
        public CalibrationMode CalibrationMode
        {
            get => m_calibrationModes.Any(x => x == m_calibrationSettings.PreferredMode) ? m_calibrationSettings.PreferredMode : CalibrationMode.Normal;
            set
            {
                if (value == m_calibrationSettings.PreferredMode)
                    return;

                StopCalibration();

                m_calibrationSettings.PreferredMode = value;
                m_audiometer.Mode = GetAudiometerMode(value);
                OnPropertyChanged(nameof(CalibrationMode));
                UpdateOutputLevel();
            }
        }

        public string Serial => Calibration.GetSerial(m_earside);

        public string CalibrationDate => Calibration.GetTime(m_earside).ToShortDateString();

        /// <summary>
        /// Propagates the flag to the active entry and the transducer. Clearing it also ends any
        /// automatic run.
        /// </summary>
        public bool IsCalibrating
        {
            get => m_isCalibrating;
            set
            {
                if (SetProperty(value, ref m_isCalibrating))
                {
                    if (!m_isCalibrating)
                        IsAutoCalibrating = false; // if isAutoCalibration is still set, calibrating mode cannot be set to manual.
                    if (ActiveSignal != null)
                        ActiveSignal.IsCalibrating = m_isCalibrating;
                    m_transducer.IsCalibrating = m_isCalibrating;
                }
            }
        }

        public bool AutoAvailable
        {
            get => m_autoAvailable;
            set => SetProperty(value, ref m_autoAvailable);
        }

        /// <summary>
        /// Built once from the suite environment settings on first use, so this instance does not
        /// see later changes to those settings.
        /// </summary>
        private IEnvironmentalConditions EnvironmentalConditions
        {
            get
            {
                if (m_envConditions == null)
                {
                    var suiteEnvironmentalSettings = m_settingsManager.GetSetting<EnvironmentSettings>();
                    m_envConditions = new EnvironmentalConditions
                    {
                        Temperature = suiteEnvironmentalSettings.Temperature,
                        Pressure = suiteEnvironmentalSettings.Pressure,
                        Humidity = suiteEnvironmentalSettings.Humidity,
                    };
                }
                return m_envConditions;
            }
        }

        /// <summary>
        /// Built once and cached. It stays null when there are no equipment settings and no
        /// operator name, and a technician entry exists only when an operator name is set.
        /// </summary>
        private ICalibrationNotes CalibrationNotes
        {
            get
            {
                if (m_calNotes is null)
                {
                    ICalibrationEquipment equip = null;
                    ICalibrationTechnician technician = null;

                    if (m_calibrationSettings.EquipmentSettings != null)
                        equip = new CalibrationEquipment
                        {
                            Name = m_calibrationSettings.EquipmentSettings.Name,
                            Serial = m_calibrationSettings.EquipmentSettings.Serial,
                            CalibrationDate = m_calibrationSettings.EquipmentSettings.CalibrationDate,
                        };

                    if (!string.IsNullOrEmpty(m_calibrationSettings.OperatorName))
                        technician = new CalibrationTechnician
                        {
                            Name = m_calibrationSettings.OperatorName,
                            Address = m_calibrationSettings.CalibratorAddress,
                            Phone = m_calibrationSettings.CalibratorPhoneNumber,
                            HomePage = m_calibrationSettings.CalibratorHomepage,
                        };

                    if (equip is not null || technician is not null)
                        m_calNotes = new CalibrationNotes
                        {
                            Equipment = equip,
                            Technician = technician,
                        };
                }

                return m_calNotes;
            }
        }

        public ICommand StartCalibrationCommand { get; }
        public ICommand StartSingleAutoCalibrationCommand { get; }
        public ICommand StopCalibrationCommand { get; }
        public ICommand LoadDefaultCalibrationCommand { get; }
        public ICommand ClearCalibrationCommand { get; }
        public ICommand ClearSignalCalibrationCommand { get; }
        public ICommand ClearSingleCalibrationCommand { get; }
        public ICommand AcceptCommand { get; }
        public ICommand SaveCommand { get; }

        #endregion

        #region View Support
        /// <summary>
        /// The dialog's view is a CalibrationView bound to this view model.
        /// </summary>
        protected override FrameworkElement GenerateView()
        {
            return new CalibrationView();
        }
        #endregion
    }
}
