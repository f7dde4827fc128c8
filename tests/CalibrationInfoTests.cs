/*
 * Builds a transducer with the same calibration time on both ears and checks what
 * CalibrationDataViewModel reports from it. One test covers the days left and the multi-line text.
 * The other covers the Expired text once the period has passed.
 */
using System;
using Common.Config.Suite;
using Common.Interfaces.Enums;
using Common.Localization.Properties;
using Common.Model;
using Cores.AudCalibration.ViewModels;
using Cores.Core.Aud;

namespace Cores.AudCalibration.Tests
{
    // What the calibration info dialog shows of a transducer's calibration.
    public class CalibrationInfoTests
    {
        /// <summary>
        /// The expected "L1/R1" comes from these serials. The expected "Meter (123)" comes from
        /// CalibrationEquipment.ToString, which adds the serial in brackets when it is not empty.
        /// </summary>
        static Transducer CalibratedTransducer(DateTime time)
        {
            var transducer = new Transducer { Id = "TDH39", LocalName = "TDH39 headphones" };
            foreach (var (earside, serial) in new[] { (Earside.Left, "L1"), (Earside.Right, "R1") })
            {
                transducer.Calibration.SetSerial(earside, serial);
                transducer.Calibration.SetTime(earside, time);
            }
            transducer.Calibration.CalibrationNotes = new CalibrationNotes
            {
                Equipment = new CalibrationEquipment { Name = "Meter", Serial = "123" },
                Technician = new CalibrationTechnician { Name = "Ann" },
            };
            return transducer;
        }

        [Fact]
        public void TextShowsSerialsDateDaysLeftAndNotes()
        {
            // The extra 12 hours keep the span half a day away from a whole number. In a 30-day
            // month it is 30 − 10.5 = 19.5 days, so Days gives 19 even if a little time passes
            // between the DateTime.Now calls.
            var time = DateTime.Now.AddDays(-10).AddHours(-12);

            // A period of 1 month, so the expiry is time.AddMonths(1), as the next line computes.
            var calibration = new CalibrationDataViewModel(CalibratedTransducer(time), new CalibrationSettings { CalibrationPeriod = 1 });

            var daysLeft = (time.AddMonths(1) - DateTime.Now).Days.ToString();
            Assert.Equal(daysLeft, calibration.ExpiresIn);
            Assert.Equal(
                $"TDH39 headphones\n{Resources.Serial}: L1/R1\n{Resources.CalibrationDate}: {time.ToShortDateString()}\n" +
                $"{Resources.Expires}: {daysLeft}\n{Resources.SPLMeter}: Meter (123)\n{Resources.Operator}: Ann",
                calibration.Text);
        }

        [Fact]
        public void CalibrationOlderThanThePeriodHasExpired()
        {
            // The period, 1, is passed here without settings. A calibration two months old is past
            // it, so ExpiresIn should hold the Expired text instead of a number of days.
            var calibration = new CalibrationDataViewModel(CalibratedTransducer(DateTime.Now.AddMonths(-2)), 1);

            Assert.Equal(Resources.Expired, calibration.ExpiresIn);
        }
    }
}
