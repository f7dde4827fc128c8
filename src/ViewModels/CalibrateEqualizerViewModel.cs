/*
 * Runs an equalizer calibration dialog. It keeps a list of editable equalizer points, sends edits
 * as an equalization to the audiometer's first signal channel, and reads back the resulting
 * frequency response with peak and RMS figures. EqPointViewModel wraps each point and turns Q into
 * a clamped integer order for high-order filter types; EqSuspendUpdate batches its changes through
 * the static Current instance. Activate loads the transducer's speech equalization and starts the
 * signal, and Deactivate unhooks and resets the channel. Mouse callbacks and commands edit points,
 * and Import and Export move the equalization to and from JSON files, while m_isModified drives
 * the unsaved-changes prompt on cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Common.Config.TestSettings.Aud;
using Common.Icons;
using Common.Interfaces.Core;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Common.SuiteTools;
using Equalization = Cores.Core.Common.Equalization;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using Seldavex.MvvmTools.Math;
using Microsoft.Win32;
using Newtonsoft.Json;
using Cores.AudCalibration.Views;

namespace Cores.AudCalibration.ViewModels
{
    /// <summary>
    /// Batches audiometer updates through the SuspendUpdate base and hands it UpdateResponse; it
    /// reads CalibrateEqualizerViewModel.Current, so a view model must be constructed before any
    /// point property is changed.
    /// </summary>
    internal class EqSuspendUpdate : SuspendUpdate
    {
        public EqSuspendUpdate()
            : base(CalibrateEqualizerViewModel.Current.Audiometer, CalibrateEqualizerViewModel.Current.UpdateResponse)
        {
        }
    }

    /// <summary>
    /// Point wrapper whose selection and disabled flags are kept out of JSON; for high-order filter
    /// types its Q holds an integer filter order instead of a quality factor.
    /// </summary>
    public class EqPointViewModel : EqPoint, IComparable<EqPointViewModel>
    {
        /// <summary>
        /// Upper bound used by GetOrder; orders are always clamped into 1..48.
        /// </summary>
        const int MaxOrder = 48;

        bool m_isSelected;
        bool m_isDisabled;

        public EqPointViewModel ()
        {
        }

        public EqPointViewModel (EqPoint p)
            : base(p)
        {
        }

        [JsonIgnore]
        public bool IsSelected
        {
            get => m_isSelected;
            set => SetProperty (value, ref m_isSelected);
        }

        [JsonIgnore]
        public bool IsDisabled
        {
            get => m_isDisabled;
            set => SetProperty (value, ref m_isDisabled);
        }

        /// <summary>
        /// Sorts ascending by frequency: comparing a 500 Hz point with a 1000 Hz point gives -500.
        /// </summary>
        public int CompareTo (EqPointViewModel eqPoint) => Frequency - eqPoint.Frequency;

        /// <summary>
        /// Switching to a high-order type rewrites Q as the rounded, clamped order, so a Q of 0.71
        /// becomes order 1 and a Q of 2.5 becomes 2.
        /// </summary>
        public new FilterType Filter
        {
            get => base.Filter;
            set
            {
                if (value == Filter)
                    return;
                using (new EqSuspendUpdate ())
                {
                    base.Filter = value;
                    if (value.IsHighOrder ())
                        base.Q = Order;
                    // IsOrder is computed from Filter, so it is raised by hand whenever the filter
                    // changes.
                    OnPropertyChanged (nameof (IsOrder));
                }
            }
        }

        public bool IsOrder => base.Filter.IsHighOrder ();

        /// <summary>
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4; 0.2 is raised to 1
        /// and 60.4 is capped at 48.
        /// </summary>
        int GetOrder (double value) => (int)Math.Min (Math.Max (1, Math.Round (value)), MaxOrder);

        public new double Q
        {
            // When no Q is stored, the base Bandwidth is used, and 0.71 when that is unset as
            // well.
            get => base.Q ?? base.Bandwidth ?? 0.71;
            set
            {
                // In order mode the value is first rounded and clamped, and the equality shortcut
                // is skipped, so the setter still notifies; in Q mode an unchanged value returns
                // early.
                if (IsOrder)
                    value = GetOrder (value);
                else if (base.Q == value)
                    return;
                // Only Q mode can reach this clamp, because GetOrder never returns less than 1.
                if (value < 0.0)
                    value = 0.0;
                using (new EqSuspendUpdate ())
                {
                    base.Q = value;
                    // Order and Bandwidth are derived from Q, so the matching one is raised after
                    // Q changes.
                    if (IsOrder)
                        OnPropertyChanged (nameof (Order));
                    else
                        OnPropertyChanged (nameof (Bandwidth));
                }
            }
        }

        /// <summary>
        /// Bandwidth is always recomputed from the effective Q; nothing is stored for it.
        /// </summary>
        public new double Bandwidth => EqPoint.CalcBandwidth (Q);

        /// <summary>
        /// Order is a view of Q; its setter writes through Q, so in Q mode setting Order 3 stores Q
        /// 3.0.
        /// </summary>
        public int Order
        {
            get => GetOrder (Q);
            set
            {
                int temp = GetOrder (value);
                if (Order == temp)
                    return;
                using (new EqSuspendUpdate ())
                {
                    Q = temp;
                    OnPropertyChanged (nameof (Order));
                }
            }
        }
    }

    /// <summary>
    /// Drives the dialog: the first audiometer channel plays the test signal, and the second is
    /// silenced during Activate.
    /// </summary>
    public class CalibrateEqualizerViewModel : BaseDialogViewModel
    {
        public IEnumerable<EqPoint.FilterType> FilterTypes { get; } =
            Enum.GetValues (typeof(EqPoint.FilterType)).Cast<EqPoint.FilterType> ();

        /// <summary>
        /// Cross-fade length passed to SetEqualization each time the equalization is replaced.
        /// </summary>
        const int CrossFadeTime = 40;

        readonly IHardware m_hardware;
        readonly IAudiometer m_audiometer;
        readonly OrderedObservableCollection<EqPointViewModel> m_eqPoints = new OrderedObservableCollection<EqPointViewModel> ();

        SignalType m_signalType = SignalType.ModulatedNoise;
        OutputType m_outputType;
        Earside m_earside;
        int m_frequency = 1000;
        double m_level = 80.0;
        double m_inputGain;
        double m_outputGain;
        bool m_isEnabled = true;
        /// <summary>
        /// Starts true, so Activate presents the signal immediately.
        /// </summary>
        bool m_isPlaying = true;
        /// <summary>
        /// Set by edits to gains or point parameters and cleared after Activate, Import or Export;
        /// it controls the cancel prompt.
        /// </summary>
        bool m_isModified = false;
        IList<Point> m_response;
        string m_responseText;
        Equalization m_equalization;
        ITransducer m_transducer;

        /// <summary>
        /// Points to the most recently constructed instance; EqSuspendUpdate uses it to reach the
        /// audiometer and UpdateResponse.
        /// </summary>
        internal static CalibrateEqualizerViewModel Current { get; private set; }

        public IList<SignalType> SignalTypes { get; } = new List<SignalType>
        {
            SignalType.ModulatedNoise,
            SignalType.Noise,
            SignalType.Sine,
            SignalType.Speech,
        };

        public IList<Earside> Earsides { get; } = new List<Earside>
        {
            Earside.Right,
            Earside.Left,
        };

        public CalibrateEqualizerViewModel (IHardware hardware, ITransducer transducer)
        {
            Current = this;
            m_hardware = hardware;
            m_transducer = transducer;
            // Reads through the Hardware property, so m_hardware has to be assigned before this
            // line.
            m_audiometer = Hardware.Device.GetInterface<IAudiometer> ();
            AddEqPointCommand = new GenericCommand<Point> (p => AddEqPoint (p));
            ClearAllCommand = new Command (ClearAll);
            ExportCommand = new Command (Export);
            ImportCommand = new Command (Import);
            Icon = new CalibrationIcon ();
            Title = "Equalizer Calibration";
            Buttons.Clear ();
            AddButton (ButtonType.Import, ImportCommand).HorizontalAlignment = HorizontalAlignment.Left;
            AddButton (ButtonType.Export, ExportCommand).HorizontalAlignment = HorizontalAlignment.Left;
            AddButton (ButtonType.OkCancel, null, null).HorizontalAlignment = HorizontalAlignment.Right;
            // Closing is allowed for anything other than Cancel, or for Cancel when nothing is
            // modified; otherwise the user must confirm losing changes.
            CanClose = b => !b.IsCancel () || !m_isModified || SuiteProps.QuestionMessageBox ("Changes will be lost. Continue?",
                "Equalizer Calibration", MessageBoxButton.OKCancel);
        }

        internal IAudiometer Audiometer => m_audiometer;

        internal ISignalChannel SignalChannel => m_audiometer.Channels[0];

        internal ISignalChannel AuxChannel => m_audiometer.Channels[1];

        /// <summary>
        /// Inside one batched update, silences both channels, picks the first output, sets
        /// continuous pulses, loads the transducer's equalization, and rebuilds the points before
        /// pushing signal settings and starting playback.
        /// </summary>
        protected override void Activate ()
        {
            using (new SuspendUpdate (m_audiometer))
            {
                SignalChannel.IsSignalPresented = false;
                AuxChannel.IsSignalPresented = false;
                AuxChannel.SignalType = SignalType.None;
                AuxChannel.OutputChannel = null;
                OutputTypes = m_audiometer.Outputs;
                SelectedOutputType = OutputTypes.FirstOrDefault ();
                SignalChannel.PulseType = PulseType.Continuous;
                SignalChannel.EqualizerType = SpeechEqType.AddToEnd;
                // m_equalization has to exist before UpdateEqPoints, because the gain setters it
                // calls go on to UpdateEqualizer, which writes into this object.
                m_equalization = new Equalization (m_transducer.GetSpeechEqualization (DefaultEqType));
                UpdateEqPoints ();
                UpdateAudiometer ();

                SignalChannel.IsSignalPresented = m_isPlaying;
                UpdateEqualizer ();
            }
            // Subscribed after setup, so the initial channel changes above are not echoed back
            // into Level.
            SignalChannel.PropertyChanged += OnSignalChannelPropertyChanged;
            // Cleared last because setting gains during UpdateEqPoints marks the dialog as
            // modified.
            m_isModified = false;
        }

        /// <summary>
        /// A configured type of None falls back to Generic, so the reference equalization is never
        /// empty.
        /// </summary>
        SpeechEqType DefaultEqType
        {
            get
            {
                var eqType = SuiteProps.GetSetting<AudSettings> ().GeneralSpeechSettings.SpeechEqType;
                return eqType == SpeechEqType.None ? SpeechEqType.Generic : eqType;
            }
        }

        /// <summary>
        /// Rebuilds the point wrappers from m_equalization, calling MakeQ on each source point
        /// first; the gains are set after the points, so the equalization they push already
        /// contains the new list.
        /// </summary>
        void UpdateEqPoints ()
        {
            m_eqPoints.Clear ();
            if (m_equalization != null)
            {
                if (m_equalization.EqualizationPoints != null)
                {
                    foreach (var p in m_equalization?.EqualizationPoints)
                    {
                        p.MakeQ ();
                        m_eqPoints.Add (new EqPointViewModel (p));
                    }
                }
                InputGain = m_equalization.InputGain;
                OutputGain = m_equalization.OutputGain;
            }
            else
                InputGain = OutputGain = 0;
        }

        /// <summary>
        /// Unhooks the Level mirror first, then returns the audiometer to its default mode and
        /// clears the signal, proxy and equalizer settings in one batch.
        /// </summary>
        protected override void Deactivate ()
        {
            SignalChannel.PropertyChanged -= OnSignalChannelPropertyChanged;
            using (new SuspendUpdate (m_audiometer))
            {
                m_audiometer.Mode = AudiometerMode.Default;
                SignalChannel.SignalType = SignalType.None;
                SignalChannel.ProxySignalType = null;
                SignalChannel.EqualizerType = null;
            }
        }

        /// <summary>
        /// Nothing to undo on cancel; the confirmation is handled by CanClose.
        /// </summary>
        protected override void OnCancel ()
        {
        }

        /// <summary>
        /// Pushes the cached signal type, frequency and level to the channel in one batch.
        /// </summary>
        void UpdateAudiometer ()
        {
            using (new SuspendUpdate (m_audiometer))
            {
                SignalChannel.SignalType = m_signalType;
                SignalChannel.Frequency = m_frequency;
                SignalChannel.Level = m_level;
            }
        }

        /// <summary>
        /// Mirrors level changes made on the channel into the dialog; the name matches because both
        /// properties are called Level.
        /// </summary>
        void OnSignalChannelPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(Level))
            {
                m_level = SignalChannel.Level;
                OnPropertyChanged (nameof (Level));
            }
        }

        public bool CanAccept => true;


        /// <summary>
        /// SetProperty returns true only on a real change, so the channel is written only then; the
        /// same pattern is used by the setters below.
        /// </summary>
        public double Level
        {
            get => m_level;
            set
            {
                if (SetProperty (value, ref m_level))
                    SignalChannel.Level = value;
            }
        }

        public SignalType SelectedSignalType
        {
            get => m_signalType;
            set
            {
                if (SetProperty (value, ref m_signalType))
                    SignalChannel.SignalType = m_signalType;
            }
        }

        public OutputType SelectedOutputType
        {
            get => m_outputType;
            set
            {
                // The output channel combines the output type with the chosen ear, so a change to
                // either one rebuilds it.
                if (SetProperty (value, ref m_outputType))
                    SignalChannel.OutputChannel = new Core.Aud.OutputChannel (m_outputType.SetEarside (m_earside), m_transducer);
            }
        }

        public Earside SelectedEarside
        {
            get => m_earside;
            set
            {
                if (SetProperty (value, ref m_earside))
                    SignalChannel.OutputChannel = new Core.Aud.OutputChannel (m_outputType.SetEarside (m_earside), m_transducer);
            }
        }

        public int Frequency
        {
            get => m_frequency;
            set
            {
                if (SetProperty (value, ref m_frequency))
                    SignalChannel.Frequency = m_frequency;
            }
        }

        /// <summary>
        /// A gain change re-sends the equalization and marks the dialog as modified.
        /// </summary>
        public double InputGain
        {
            get => m_inputGain;
            set
            {
                if (SetProperty (value, ref m_inputGain))
                {
                    UpdateEqualizer ();
                    m_isModified = true;
                }
            }
        }
        public double OutputGain
        {
            get => m_outputGain;
            set
            {
                if (SetProperty (value, ref m_outputGain))
                {
                    UpdateEqualizer ();
                    m_isModified = true;
                }
            }
        }

        public IList<Point> EqualizerResponse
        {
            get => m_response;
            set => SetProperty (value, ref m_response);
        }
        public OrderedObservableCollection<EqPointViewModel> EqualizerPoints => m_eqPoints;

        /// <summary>
        /// Selection is not stored; it is the first point with IsSelected set, and the setter keeps
        /// at most one such point.
        /// </summary>
        public EqPointViewModel SelectedPoint
        {
            get => m_eqPoints.FirstOrDefault (p => p.IsSelected);
            set
            {
                var old = SelectedPoint;
                if (old == value)
                    return;
                if (old != null)
                {
                    old.IsSelected = false;
                    // Only the selected point is listened to, so only its edits refresh the
                    // equalizer and set the modified flag.
                    old.PropertyChanged -= OnEqPointPropertyChanged;
                }
                if (value != null)
                {
                    value.PropertyChanged += OnEqPointPropertyChanged;
                    value.IsSelected = true;
                    // Moves the test tone to the selected point's frequency.
                    Frequency = value.Frequency;
                }
                OnPropertyChanged ();
            }
        }

        /// <summary>
        /// Any property change refreshes the equalizer, including selection and enable toggles, but
        /// only changes to Q, Filter, Frequency or Level count as modifications.
        /// </summary>
        void OnEqPointPropertyChanged (object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            UpdateEqualizer ();
            switch (args.PropertyName)
            {
                case nameof(EqPointViewModel.Q):
                case nameof(EqPointViewModel.Filter):
                case nameof(EqPointViewModel.Frequency):
                case nameof(EqPointViewModel.Level):
                    m_isModified = true;
                    break;
            }
        }

        public IHardware Hardware => m_hardware;

        public bool IsPlaying
        {
            get => m_isPlaying;
            set
            {
                if (SetProperty (value, ref m_isPlaying))
                    SignalChannel.IsSignalPresented = m_isPlaying;
            }
        }

        public bool IsEnabled
        {
            get => m_isEnabled;
            set
            {
                if (SetProperty (value, ref m_isEnabled))
                    UpdateEqualizer ();
            }
        }

        /// <summary>
        /// While Ctrl+Alt+Shift is held, the edited points are bypassed and the channel plays the
        /// default equalizer type, or none when disabled, for comparison; otherwise only the
        /// enabled points and the current gains are sent, with null sent when the equalizer is off.
        /// </summary>
        void UpdateEqualizer ()
        {
            if (KeyboardHelper.IsCtrlAltShiftDown)
            {
                SignalChannel.EqualizerType = IsEnabled ? DefaultEqType : SpeechEqType.None;
                UpdateResponse ();
                return;
            }
            SignalChannel.EqualizerType = SpeechEqType.AddToEnd;
            m_equalization.EqualizationPoints = EqualizerPoints.Where (p => !p.IsDisabled).ToArray ();
            m_equalization.InputGain = InputGain;
            m_equalization.OutputGain = OutputGain;
            SignalChannel.SetEqualization (IsEnabled ? m_equalization : null, CrossFadeTime, true);
            UpdateResponse ();
        }

        /// <summary>
        /// The response is read for the right ear only; a failed read clears the curve and the
        /// text.
        /// </summary>
        internal void UpdateResponse ()
        {
            if (m_audiometer.GetEqualizerResponse (Earside.Right, out var values))
                EqualizerResponse = values;
            else
                EqualizerResponse = null;
            UpdateResponseText ();
        }

        void UpdateResponseText ()
        {
            if (EqualizerResponse == null)
                ResponseText = null;
            else
                ResponseText = $"Peak: {EqualizerResponse.Max (p => p.Y):N2} dB\nRMS: {CalcRms ():N2} dB";
        }

        /// <summary>
        /// Converts each dB value to power, averages the powers, and converts the mean back to dB,
        /// so peaks weigh more than in a plain dB average.
        /// </summary>
        double CalcRms ()
        {
            var sum = 0.0;
            for (int i = 0; i < EqualizerResponse.Count; i++)
            {
                sum += CommonCalc.Db2Pow (EqualizerResponse[i].Y);
            }
            return CommonCalc.Pow2Db (sum / EqualizerResponse.Count);
        }

        public string ResponseText
        {
            get => m_responseText;
            set => SetProperty (value, ref m_responseText);
        }

        /// <summary>
        /// Delegates bound by the view for its graph interactions.
        /// </summary>
        public Action<bool, Point, object> DragEventAction => OnDragEvent;

        public Func<double?, double?, (double?, double?)?> DragPreviewMoveAction => OnPreviewMoveEvent;

        public Action<int, object> MouseWheelAction => OnMouseWheelEvent;

        public Action<MouseButtonEventArgs, object> MouseClickAction => OnMouseClickEvent;

        void UpdateFrequency (int frequency)
        {
            if (SelectedPoint != null)
                Frequency = SelectedPoint.Frequency;
            UpdateEqualizer ();
        }

        /// <summary>
        /// The status and point arguments are ignored; dropping a point selects it, follows its
        /// frequency and re-sends the equalization.
        /// </summary>
        void OnDragEvent (bool status, Point point, object context)
        {
            if (!(context is EqPointViewModel p))
                return;
            SelectedPoint = p;
            if (SelectedPoint != null)
                Frequency = SelectedPoint.Frequency;
            UpdateEqualizer ();
        }

        (double?, double?)? OnPreviewMoveEvent (double? x, double? y)
        {
            // Clamps a dragged point to 62..20000 on x and -25..25 on y and returns null when both
            // are null, so x 30000 and y -40 become (20000, -25); the tone frequency follows the
            // truncated x.
            if (x != null || y != null)
            {
                var p = ((x == null) ? (double?)null : Math.Max (62.0, Math.Min (x.Value, 20000.0)), (y == null) ? (double?)null : Math.Max (-25.0, Math.Min (y.Value, 25.0)));
                if (SelectedPoint != null && p.Item1 != null)
                    Frequency = (int)p.Item1.Value;
                return p;
            }
            return null;
        }

        /// <summary>
        /// Every click on a point selects it first; a left press enables the point, or toggles it
        /// while Ctrl is held, and the left button also refreshes the equalizer on release.
        /// </summary>
        void OnMouseClickEvent (MouseButtonEventArgs args, object context)
        {
            if (!(context is EqPointViewModel p))
                return;
            SelectedPoint = p;
            switch (args.ChangedButton)
            {
                case MouseButton.Left:
                    if (args.ButtonState == MouseButtonState.Pressed)
                    {
                        if (SelectedPoint != null)
                        {
                            if (KeyboardHelper.IsCtrlDown)
                                SelectedPoint.IsDisabled = !SelectedPoint.IsDisabled;
                            else
                                SelectedPoint.IsDisabled = false;
                        }
                    }
                    UpdateEqualizer ();
                    break;

                case MouseButton.Right:
                    if (args.ButtonState == MouseButtonState.Pressed)
                    {
                        // Clearing the selection before removal unhooks the point's change
                        // handler.
                        SelectedPoint = null;
                        EqualizerPoints.Remove (p);
                        UpdateEqualizer ();
                    }
                    break;

                // A middle press toggles whether the selected point takes part in the
                // equalization.
                case MouseButton.Middle:
                    if (args.ButtonState == MouseButtonState.Pressed)
                    {
                        if (SelectedPoint != null)
                        {
                            SelectedPoint.IsDisabled = !SelectedPoint.IsDisabled;
                            UpdateEqualizer ();
                        }
                    }
                    break;
            }
        }

        void AddEqPoint (Point point)
        {
            // The click position becomes the frequency, truncated to an integer, and the level,
            // with a starting Q of 1.0.
            var p = new EqPointViewModel (new EqPoint ((int)point.X, point.Y, 1.0, true));
            EqualizerPoints.Add (p);
            SelectedPoint = p;
            UpdateEqualizer ();
        }

        void ClearAll ()
        {
            // With no points left, UpdateEqualizer sends an equalization that has only the gains.
            EqualizerPoints.Clear ();
            UpdateEqualizer ();
        }

        /// <summary>
        /// Wheel up (positive delta) lowers Q and wheel down raises it; a high-order point steps
        /// one order, Alt steps 0.01, and otherwise the step grows with Q, so Q 4 becomes 4.5 and Q
        /// 0.3 becomes 0.25.
        /// </summary>
        void OnMouseWheelEvent (int delta, object context)
        {
            if (!(context is EqPointViewModel p))
                return;
            // Grouped in one batch, so the several property changes refresh the response once at
            // the end of the block.
            using (new EqSuspendUpdate ())
            {
                SelectedPoint = p;
                var s = delta > 0 ? -1 : 1;
                if (p.Filter.IsHighOrder ())
                    p.Q += s;
                else if (KeyboardHelper.IsAltDown)
                    p.Q += 0.01 * s;
                else
                {
                    var step = 0.1;
                    if (p.Q > 30)
                        step = 5.0;
                    else if (p.Q > 10)
                        step = 2.0;
                    else if (p.Q > 3)
                        step = 0.5;
                    else if (p.Q > 2)
                        step = 0.5;
                    else if (p.Q < 0.1)
                        step = 0.01;
                    else if (p.Q < 0.5)
                        step = 0.05;
                    // The Q setter then clamps the result, so a Q of 0.005 stepped down stops at
                    // 0.
                    p.Q += step * s;
                }
                UpdateEqualizer ();
            }
        }

        /// <summary>
        /// A .dat extension saves through JsonEqPointConverter, and any other name is saved as
        /// plain JSON; saving clears the modified flag.
        /// </summary>
        void Export ()
        {
            var dlg = new SaveFileDialog () { DefaultExt = "*.json", Filter = "Json (*.json)|*.json|DAT (*.dat)|*.dat" };
            if (dlg.ShowDialog () != true)
                return;
            if (Path.GetExtension (dlg.FileName).Equals (".dat", StringComparison.InvariantCultureIgnoreCase))
                JsonTools.Save (m_equalization, dlg.FileName, JsonTools.Flags.History | JsonTools.Flags.Verbose, new JsonEqPointConverter ());
            else
                JsonTools.Save (m_equalization, dlg.FileName, JsonTools.Flags.History | JsonTools.Flags.Verbose);
            m_isModified = false;
        }

        /// <summary>
        /// Loads into the existing equalization object; on success the points are rebuilt, the
        /// modified flag is cleared after the gain setters have set it, and the result is played.
        /// </summary>
        void Import ()
        {
            var dlg = new OpenFileDialog () { DefaultExt = "*.json", Filter = "Json (*.json)|*.json|DAT (*.dat)|*.dat" };
            if ((dlg.ShowDialog () != true))
                return;
            JsonConverter converter = null;
            if (Path.GetExtension (dlg.FileName).Equals (".dat", StringComparison.InvariantCultureIgnoreCase))
                converter = new JsonEqPointConverter ();
            if (JsonTools.Load (m_equalization, dlg.FileName, JsonTools.Flags.Default, converter))
            {
                UpdateEqPoints ();
                m_isModified = false;
                UpdateEqualizer ();
            }
        }

        /// <summary>
        /// Creates the WPF view that binds to this view model.
        /// </summary>
        protected override FrameworkElement GenerateView () => new CalibrateEqualizerView ();

        /// <summary>
        /// Available output types for connection to signal channel.
        /// </summary>
        public IList<OutputType> OutputTypes { get; private set; }

        /// <summary>
        /// Commands are created in the constructor; AddEqPointCommand receives the graph position
        /// of the new point.
        /// </summary>
        public ICommand AddEqPointCommand { get; }

        public ICommand ClearAllCommand { get; }

        public ICommand ExportCommand { get; }

        public ICommand ImportCommand { get; }
    }
}
