/*
 * Each test writes JSON to its own temporary .dat file and reads it back into an Equalization
 * through JsonTools with JsonEqPointConverter. The tests cover a point surviving a save and a
 * load, the short array forms of a point, and a malformed point making the load fail without
 * touching the target. They also cover how Q maps to an order.
 */
using System;
using System.IO;
using System.Linq;
using Common.Interfaces.Core.Common;
using Common.SuiteTools;
using Cores.AudCalibration.ViewModels;
using Cores.Core.Common;

namespace Cores.AudCalibration.Tests
{
    // Export and Import of the equalizer dialog in the .dat form, and the order rule of its points.
    public class EqualizerFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own file
        /// name, and Dispose deletes that file afterwards.
        /// </summary>
        readonly string m_fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dat");

        public void Dispose() => File.Delete(m_fileName);

        /// <summary>
        /// Fails the test at once if Load returns false, so the callers only check the points.
        /// </summary>
        Equalization Import(string text)
        {
            File.WriteAllText(m_fileName, text);
            var equalization = new Equalization();
            Assert.True(JsonTools.Load(equalization, m_fileName, JsonTools.Flags.Default, new JsonEqPointConverter()));
            return equalization;
        }

        [Fact]
        public void ExportedDatFileImportsTheSamePoints()
        {
            // The dialog exports its own points, which are EqPointViewModels.
            var equalization = new Equalization
            {
                EqualizationPoints =
                [
                    new EqPointViewModel(new EqPoint(1000, -3.5, 2.0, true)),
                    new EqPointViewModel(new EqPoint(EqPoint.FilterType.HighPass, 125, 0, 4, true)),
                ],
            };
            // History would copy an existing file to .bak, but the GUID name is new, so no backup
            // is made here. The next assertion expects a high-pass point written as an array that
            // starts with the filter name and the frequency.
            JsonTools.Save(equalization, m_fileName, JsonTools.Flags.History | JsonTools.Flags.Verbose, new JsonEqPointConverter());
            Assert.Contains("[\"HighPass\",125,", File.ReadAllText(m_fileName));

            var imported = Import(File.ReadAllText(m_fileName));

            // Compares the points in order, as filter, frequency, level and Q tuples.
            Assert.Equal(
                equalization.EqualizationPoints.Select(p => (p.Filter, p.Frequency, p.Level, p.Q)),
                imported.EqualizationPoints.Select(p => (p.Filter, p.Frequency, p.Level, p.Q)));
        }

        [Fact]
        public void ImportReadsABandwidthAndADefaultQ()
        {
            // The first point has four items, where "bw" marks 1.5 as a bandwidth and Q stays
            // null. The second has only frequency and level, so Q is expected to default to 0.5
            // and the bandwidth to be null.
            var points = Import("{\"EqualizationPoints\": [[2000, -2.0, 1.5, \"bw\"], [500, 3.0]]}").EqualizationPoints;

            Assert.Equal((2000, -2.0, null, 1.5), (points[0].Frequency, points[0].Level, points[0].Q, points[0].Bandwidth));
            Assert.Equal((500, 3.0, 0.5, null), (points[1].Frequency, points[1].Level, points[1].Q, points[1].Bandwidth));
        }

        [Theory]
        [InlineData("[1000]")]
        [InlineData("{\"Frequency\": 1000, \"Level\": 3.0}")]
        public void ImportRefusesAPointThatIsNotAnArrayOfTwoItems(string point)
        {
            // Load returns false only for IOException, UnauthorizedAccessException or
            // JsonException. Any other exception from the converter would escape and fail the test
            // instead.
            File.WriteAllText(m_fileName, "{\"EqualizationPoints\": [" + point + "]}");
            var equalization = new Equalization { EqualizationPoints = [new EqPoint(1000, 1, 1, true)] };

            Assert.False(JsonTools.Load(equalization, m_fileName, JsonTools.Flags.Default, new JsonEqPointConverter()));
            // After the failed load, the list set on the line before must still hold its single
            // 1000 Hz point.
            Assert.Equal(1000, Assert.Single(equalization.EqualizationPoints).Frequency);
        }

        [Theory]
        [InlineData(3.6, 4)]
        [InlineData(0.2, 1)]
        [InlineData(100, 48)]
        public void OrderIsTheRoundedQWithin1To48(double q, int order)
        {
            // 3.6 rounds to 4, 0.2 rounds to 0 and is raised to 1, and 100 is capped at 48.
            Assert.Equal(order, new EqPointViewModel(new EqPoint(EqPoint.FilterType.LowPass, 1000, 0, q, true)).Order);
        }
    }
}
