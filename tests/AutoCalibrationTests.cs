/*
 * Checks an Auto calibration of tumbled, soft-iron samples from start to finish. It also checks
 * that, for each calibration type and cell size, the number of fit passes a calibration runs
 * matches the count it announces beforehand. Each test builds attitudes, calibrates them through
 * Samples.Calibrate, and then reads the passes, master pass, messages and timing.
 */
using System;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class AutoCalibrationTests
    {
        [Fact]
        public void AutoCalibrationRecoversTheTrueHeadings()
        {
            var attitudes = Samples.Tumble().ToList();
            CompassCalibration cal = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_Auto);

            // ExpectedNumberOfPasses has to agree with the passes actually run; Auto with no cell
            // size argument gives six here.
            Assert.Equal(cal.ExpectedNumberOfPasses, cal.Passes.Count);
            Assert.Equal(6, cal.Passes.Count);
            Assert.True(Samples.WorstHeadingError(cal, attitudes) < 1.0);
            Assert.Contains("(3D,", cal.MasterPass.Name);
            Assert.StartsWith("std(0,3,6,10)=", cal.MasterPass.Statistics.ScoreString);
            Assert.True(cal.MasterPass.Statistics.CalErrorInDegrees < 0.5);
            Assert.Contains(cal.Messages, m => m.StartsWith("Auto-Mode("));
            Assert.True(cal.CalibrationDuration > TimeSpan.Zero);
        }

        /// <summary>
        /// Expected counts: Hard with cell 0 runs one pass and 2.5D runs two. A 5 degree cell gives
        /// 3D two passes and Auto eleven. A cell of -1 gives 3D seven passes (the seven cell sizes
        /// listed in BinningTests) and Auto thirty-six.
        /// </summary>
        [Theory]
        [InlineData(CalType.kCompassCal_Hard, 0.0, 1)]
        [InlineData(CalType.kCompassCal_25D, 0.0, 2)]
        [InlineData(CalType.kCompassCal_3D, 5.0, 2)]
        [InlineData(CalType.kCompassCal_Auto, 5.0, 11)]
        [InlineData(CalType.kCompassCal_3D, -1.0, 7)]
        [InlineData(CalType.kCompassCal_Auto, -1.0, 36)]
        public void PassCountMatchesTheExpectedCount(CalType calType, double cellDeg, int passes)
        {
            // Keeps attitudes 0, 3, 6 and so on; the pass counts above are checked on this thinned
            // set.
            var attitudes = Samples.Tumble().Where((t, i) => i % 3 == 0).ToList();
            CompassCalibration cal = Samples.Calibrate(attitudes, Samples.SoftIron, calType, cellDeg);

            Assert.Equal(passes, cal.ExpectedNumberOfPasses);
            Assert.Equal(passes, cal.Passes.Count);
        }
    }
}
