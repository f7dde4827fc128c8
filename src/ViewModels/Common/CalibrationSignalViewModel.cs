/*
 * Describes one calibration signal by its type, optional frequency and level. Only Level and
 * IsCalibrating raise change notifications, so bound views follow those two properties and no
 * others.
 */
using Common.Interfaces.Enums;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Cores.AudCalibration.ViewModels.Common
{
    /// <summary>
    /// A signal of the calibration dialog, with its calibration level in dB.
    /// </summary>
    public class CalibrationSignalViewModel : PropertyChangeHelper
    {
        private double m_level;
        private bool m_isCalibrating;

        public SignalType SignalType { get; set; }

        /// <summary>
        /// A null value means no frequency is set for the signal.
        /// </summary>
        public int? Frequency { get; set; }

        public double Level
        {
            get => m_level;
            set => SetProperty(value, ref m_level);
        }

        /// <summary>
        /// Setting this link raises no change notification.
        /// </summary>
        public CalibrationSignalViewModel RelatedSignal { get; set; }

        public bool IsCalibrating
        {
            get => m_isCalibrating;
            set => SetProperty(value, ref m_isCalibrating);
        }
    }
}
