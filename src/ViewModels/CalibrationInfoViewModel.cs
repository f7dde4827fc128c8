/*
 * Backs a dialog that lists transducers which are both able to be calibrated and already
 * calibrated. It shows one CalibrationDataViewModel row per transducer and lets the user delete
 * the selected calibration or import a calibration file. The private constructor resolves the
 * transducer manager, builds the filtered transducer list, and sets the title, icon, buttons and
 * delete command. Each public constructor chains to it, then wraps the filtered list in a
 * converting collection that builds rows with either a month count or the calibration settings.
 * Showing the dialog, importing and deleting all end in UpdateCalibrations.
 */
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Common.Interfaces.Access;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Icons;
using Common.Config.Suite;
using Common.Localization.Properties;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Seldavex.MvvmTools.Commands;
using Seldavex.MvvmTools.Helpers.Implementations;
using Seldavex.MvvmTools.Helpers.Interfaces;
using Seldavex.MvvmTools.Services;
using Cores.AudCalibration.Views;
using Common.SuiteTools;

namespace Cores.AudCalibration.ViewModels
{
    public class CalibrationInfoViewModel : BaseDialogViewModel
    {
        private readonly ITransducerManager m_transducerManager;
        private readonly IObservableCollection<CalibrationDataViewModel> m_calibrations;
        private readonly FilteredObservableCollection<ITransducer> m_calibratedTransducers;
        private CalibrationDataViewModel m_selectedCalibration;
        private readonly CalibrationSettings m_calibrationSettings;
        private readonly int? m_expirationMonths = null;
        private readonly IAccessManager m_accessManager;

        public CalibrationInfoViewModel(int expirationMonths) : this()
        {
            m_expirationMonths = expirationMonths;
            // The converting collection wraps m_calibratedTransducers, which must already exist;
            // that is why this constructor chains to this() first.
            m_calibrations = new ConverterObservableCollection<ITransducer, CalibrationDataViewModel>(
                m_calibratedTransducers,
                transducer => new CalibrationDataViewModel(transducer, expirationMonths));
            // The first row starts selected, or nothing is selected when the list is empty.
            m_selectedCalibration = m_calibrations.FirstOrDefault();
        }

        public CalibrationInfoViewModel(CalibrationSettings calibrationSettings) : this()
        {
            m_calibrationSettings = calibrationSettings;
            m_calibrations = new ConverterObservableCollection<ITransducer, CalibrationDataViewModel>(
                m_calibratedTransducers,
                transducer => new CalibrationDataViewModel(transducer, m_calibrationSettings));
            m_selectedCalibration = m_calibrations.FirstOrDefault();
        }

        private CalibrationInfoViewModel()
        {
            m_transducerManager = SeldavexServiceProvider.Resolve<IAudCore>().TransducerManager;
            m_calibratedTransducers = new FilteredObservableCollection<ITransducer>(m_transducerManager.Transducers,
                t => t.Flags.CanCalibrate() && t.IsCalibrated);
            // When no access manager is registered this stays null, and CanChangeCalibration then
            // applies no access-level check.
            m_accessManager = SeldavexServiceProvider.ResolveOrDefault<IAccessManager>();
            DeleteCalibrationCommand = new Command(DeleteCalibration, () => CanChangeCalibration);
            m_title = Resources.CalibrationInfo;
            m_icon = new CalibrationIcon();
            m_buttons.Clear();
            // The buttons are chosen once, at construction. The Additional button appears only if
            // the calibration storage is writable at that moment, and Close turns a press of it
            // into a file import.
            if (CanChangeCalibration)
                m_buttons.Add(new DialogButton(ButtonType.Additional));
            m_buttons.Add(new DialogButton(ButtonType.Close));
        }

        private void LoadCalibrationFile()
        {
            if (m_transducerManager.ImportCalibration())
                UpdateCalibrations();
        }

        public override bool IsShown
        {
            set
            {
                base.IsShown = value;
                // Refreshing on every show brings in calibration changes made while the dialog was
                // hidden.
                if (value)
                    UpdateCalibrations();
            }
        }

        public bool CanChangeCalibration
        {
            get
            {
                // A null access manager counts as allowed because of the ?? true.
                if (!(m_accessManager?.CurrentAccessLevel.CanLoadCalibration() ?? true))
                    return false;
                // If the manager has no hardware the storage is null, and the result is false. The
                // result is also false when the device lacks the storage interface or the storage
                // is read-only.
                var storage = m_transducerManager?.Hardware?.Device.GetInterface<IAudiometerCalibrationStorage>();
                return storage != null && !storage.IsReadOnly;
            }
        }

        private void UpdateCalibrations()
        {
            // The filter is re-applied first, so rows are added or removed before each remaining
            // row re-reads its calibration data.
            m_calibratedTransducers.Update();
            foreach (var calibration in m_calibrations)
            {
                calibration.Update();
            }
        }

        public IObservableCollection<CalibrationDataViewModel> Calibrations => m_calibrations;

        public ICommand DeleteCalibrationCommand { get; }

        public CalibrationDataViewModel SelectedCalibration
        {
            get => m_selectedCalibration;
            set => SetProperty(value, ref m_selectedCalibration);
        }

        private void DeleteCalibration()
        {
            // With nothing selected, the delete command does nothing.
            if (m_selectedCalibration == null)
                return;
            // The deletion goes ahead only after the user confirms a question naming the
            // transducer.
            if (SuiteProps.QuestionMessageBox(Resources.Clear_Calibration + " "
                                         + m_selectedCalibration.Transducer.LocalName + "\n\n" + Resources.Continue_Question))
            {
                m_transducerManager.DeleteCalibration(m_selectedCalibration.Transducer);
                UpdateCalibrations();
            }
        }

        public override void Close(ButtonType buttonType = ButtonType.Close)
        {
            // The Additional button imports a file and returns before base.Close, so the dialog
            // stays open and shows the refreshed list.
            if (buttonType == ButtonType.Additional)
            {
                LoadCalibrationFile();
                return;
            }

            base.Close(buttonType);
        }

        protected override FrameworkElement GenerateView()
        {
            return new CalibrationInfoView(this);
        }
    }
}
