/*
 * Builds display strings for one transducer's calibration: its name, the calibration date and
 * serial for each ear, and a count of days until expiry. Update reads all of these from the
 * transducer's calibration object. Each string sits behind a change-notifying property, so
 * bindings refresh whenever Update reassigns it. The expiry period comes either from a fixed month
 * count given to one constructor or from the settings object given to the other. When neither
 * yields a value, ExpiresIn is never set and Text leaves out the expiry line.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Config.Suite;
using Common.Localization.Properties;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Cores.AudCalibration.ViewModels
{
    public class CalibrationDataViewModel : PropertyChangeHelper
    {
        private readonly ITransducer m_transducer;
        private readonly ITransducerCalibration m_transducerCalibrationData;
        private readonly CalibrationSettings m_calibrationSettings;
        /// <summary>
        /// Set only by the month-count constructor. It stays null with the settings constructor, so
        /// ExpirationMonths falls back to the settings period.
        /// </summary>
        private readonly int? m_expirationMonths = null;

        private string m_leftCalibrationTime;
        private string m_rightCalibrationTime;
        private string m_leftSerial;
        private string m_rightSerial;
        private string m_expiresIn;
        private string m_name;

        public CalibrationDataViewModel(ITransducer transducer, int expirationMonths)
        {
            m_transducer = transducer;
            // Update reads from this captured reference and does not fetch transducer.Calibration
            // again.
            m_transducerCalibrationData = transducer.Calibration;

            m_expirationMonths = expirationMonths;
            // Running Update here fills every property before a view binds to it.
            Update();
        }

        public CalibrationDataViewModel(ITransducer transducer, CalibrationSettings calibrationSettings)
        {
            m_transducer = transducer;
            m_transducerCalibrationData = transducer.Calibration;
            m_calibrationSettings = calibrationSettings;
            Update();
        }

        public ITransducer Transducer => m_transducer;

        public string LeftCalibrationTime
        {
            get => m_leftCalibrationTime;
            set => SetProperty(value, ref m_leftCalibrationTime);
        }

        public string RightCalibrationTime
        {
            get => m_rightCalibrationTime;
            set => SetProperty(value, ref m_rightCalibrationTime);
        }

        public string LeftSerial
        {
            get => m_leftSerial;
            set => SetProperty(value, ref m_leftSerial);
        }

        public string RightSerial
        {
            get => m_rightSerial;
            set => SetProperty(value, ref m_rightSerial);
        }

        public string ExpiresIn
        {
            get => m_expiresIn;
            set => SetProperty(value, ref m_expiresIn);
        }

        public string Name
        {
            get => m_name;
            set => SetProperty(value, ref m_name);
        }

        /// <summary>
        /// A fixed month count takes priority over the settings period. A null settings object
        /// gives null, which turns off the expiry calculation in Update and the expiry line in
        /// Text.
        /// </summary>
        private int? ExpirationMonths => m_expirationMonths ?? m_calibrationSettings?.CalibrationPeriod;

        internal void Update()
        {
            Name = m_transducer.LocalName;

            LeftCalibrationTime = m_transducerCalibrationData
                                  .GetTime(Earside.Left)
                                  .ToShortDateString();
            RightCalibrationTime = m_transducerCalibrationData
                .GetTime(Earside.Right)
                .ToShortDateString();
            LeftSerial = m_transducerCalibrationData.GetSerial(Earside.Left);
            RightSerial = m_transducerCalibrationData.GetSerial(Earside.Right);
            if (ExpirationMonths != null)
            {
                // Expiry is measured from the calibration time that has no ear side, plus the
                // period in months.
                var date = m_transducerCalibrationData.GetTime().AddMonths(ExpirationMonths.Value);
                var days = (date - System.DateTime.Now);
                // TimeSpan.Days truncates, so 2 days 5 hours remaining shows "2". With 0 days 23
                // hours remaining, Days is 0 and Expired is already shown; past dates give zero or
                // negative values and also show Expired.
                ExpiresIn = days.Days > 0 ? days.Days.ToString() : Resources.Expired;
            }
        }

        public string Text
        {
            get
            {
                // Text joins the stored values line by line. For example, with LeftSerial "A1" and
                // RightSerial "B2", the serial line ends in ": A1/B2"; an empty right serial drops
                // the slash part.
                var str = Name + "\n";
                str += Resources.Serial + ": " + LeftSerial;
                if (!string.IsNullOrEmpty(RightSerial))
                    str += "/" + RightSerial;
                str += "\n" + Resources.CalibrationDate + ": ";
                // This is the calibration time without an ear side, not the per-ear dates shown in
                // the other properties.
                str += m_transducerCalibrationData.GetTime().ToShortDateString();
                if (ExpirationMonths != null)
                    str += "\n" + Resources.Expires + ": " + ExpiresIn;
                // The null-conditional check skips both notes lines when CalibrationNotes is null,
                // and skips each line separately when its field is null.
                if (m_transducerCalibrationData.CalibrationNotes?.Equipment != null)
                    str += "\n" + Resources.SPLMeter + ": " + m_transducerCalibrationData.CalibrationNotes.Equipment;
                if (m_transducerCalibrationData.CalibrationNotes?.Technician != null)
                    str += "\n" + Resources.Operator + ": " + m_transducerCalibrationData.CalibrationNotes.Technician;

                return str;
            }
        }
    }
}
