// Replacement for the suite's equalization model: EQ points (Common.Interfaces.Core.Common.EqPoint)
// and a transducer's speech equalization (Cores.Core.Common.Equalization).
using System;
using System.Linq;
using Common.Interfaces.Core.Common;
using Seldavex.MvvmTools.Helpers.Implementations;

namespace Common.Interfaces.Core.Common
{
    /// <summary>One filter of an equalizer; its width is a Q (the order, for a high order filter) or a bandwidth in octaves.</summary>
    public class EqPoint : PropertyChangeHelper
    {
        public enum FilterType
        {
            Peaking,
            LowPass,
            HighPass,
        }

        FilterType m_filter;
        int m_frequency;
        double m_level;
        double? m_q;
        double? m_bandwidth;

        public EqPoint()
        {
        }

        public EqPoint(EqPoint point)
        {
            m_filter = point.m_filter;
            m_frequency = point.m_frequency;
            m_level = point.m_level;
            m_q = point.m_q;
            m_bandwidth = point.m_bandwidth;
        }

        public EqPoint(int frequency, double level, double q, bool isQ)
            : this(FilterType.Peaking, frequency, level, q, isQ)
        {
        }

        public EqPoint(FilterType filter, int frequency, double level, double q, bool isQ)
        {
            m_filter = filter;
            m_frequency = frequency;
            m_level = level;
            if (isQ)
                m_q = q;
            else
                m_bandwidth = q;
        }

        public FilterType Filter
        {
            get => m_filter;
            set => SetProperty(value, ref m_filter);
        }

        public int Frequency
        {
            get => m_frequency;
            set => SetProperty(value, ref m_frequency);
        }

        public double Level
        {
            get => m_level;
            set => SetProperty(value, ref m_level);
        }

        public double? Q
        {
            get => m_q;
            set => SetProperty(value, ref m_q);
        }

        public double? Bandwidth
        {
            get => m_bandwidth;
            set => SetProperty(value, ref m_bandwidth);
        }

        /// <summary>Turns a bandwidth into the Q of the same width.</summary>
        public void MakeQ()
        {
            if (Q != null || Bandwidth == null)
                return;
            Q = 1 / (2 * Math.Sinh(Math.Log(2) / 2 * Bandwidth.Value));
            Bandwidth = null;
        }

        /// <summary>The bandwidth in octaves of a Q.</summary>
        public static double CalcBandwidth(double q) => 2 / Math.Log(2) * Math.Asinh(1 / (2 * q));
    }

    public static class FilterTypeExtensions
    {
        public static bool IsHighOrder(this EqPoint.FilterType filter) => filter != EqPoint.FilterType.Peaking;
    }
}

namespace Cores.Core.Common
{
    public class Equalization
    {
        public Equalization()
        {
        }

        public Equalization(Equalization equalization)
        {
            if (equalization == null)
                return;
            EqualizationPoints = equalization.EqualizationPoints?.Select(p => new EqPoint(p)).ToArray();
            InputGain = equalization.InputGain;
            OutputGain = equalization.OutputGain;
        }

        public EqPoint[] EqualizationPoints { get; set; }

        public double InputGain { get; set; }

        public double OutputGain { get; set; }
    }
}
