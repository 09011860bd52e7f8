/*
 * Checks the CompassCalibration helpers with inputs built by Samples. It covers clearing state
 * with and without the raw data, how CompassSetup holds and resets its alignment matrix, the pass
 * accessors, the calibration type names, horizontal projection, and the penalty that
 * ComputeStatistics gives a large mean magnitude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class PassHelperTests
    {
        [Fact]
        public void ClearAllKeepsOrClearsTheRawData()
        {
            // The turn gives 72 level samples at 5° steps. The alignment matrix element and the
            // check point give ClearAll state to clear.
            CompassCalibration cal = Samples.Calibrate(Samples.Turn(0, 0).ToList(), Samples.SoftIron, CalType.kCompassCal_2D);
            cal.CompSetup.AlignmentMatrix[0, 1] = 0.5;
            cal.CompCheck.Points.Add(new CheckPoint { ReferenceHeading = 10, RawSample = cal.RawData[2] });
            cal.CompCheck.RecomputeAll();

            // With false, the 72 raw samples stay and the derived results go; the check point
            // stays, but its heading error goes back to NaN.
            cal.ClearAll(false);
            Assert.Equal(72, cal.RawData.Count);
            Assert.Empty(cal.Passes);
            Assert.Empty(cal.CorrectedHpr);
            Assert.Empty(cal.Messages);
            Assert.Empty(cal.MasterPass.CorrectedDataNoBins);
            Assert.True(double.IsNaN(cal.CompCheck.Points.Single().HeadingErrorInDegrees));

            // With true, the raw data, raw points and check points also go, and the alignment
            // matrix loses the 0.5 set above.
            cal.ClearAll(true);
            Assert.Empty(cal.RawData);
            Assert.Empty(cal.RawPoints);
            Assert.Empty(cal.CompCheck.Points);
            Assert.Equal(0.0, cal.CompSetup.AlignmentMatrix[0, 1]);
        }

        [Fact]
        public void CompassSetupKeepsTheCallersMatrixAndResetMakesANewIdentity()
        {
            double[,] matrix = { { 0, 1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } };
            CompassSetup setup = new CompassSetup(CompassOrientation.kCompassOrientation_Up, SystemOrientation.kSystemOrientationUp, matrix);
            // The test expects the caller's edit to show through, so the setup holds the passed
            // array itself.
            matrix[2, 2] = -1;
            Assert.Equal(-1.0, setup.AlignmentMatrix[2, 2]);

            // The test expects Reset to set the Down orientation and an identity matrix, while the
            // caller's array keeps its -1, so Reset puts a new array in place.
            setup.Reset();
            Assert.Equal(SystemOrientation.kSystemOrientationDown, setup.SystemOrientation);
            Assert.Equal(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, setup.AlignmentMatrix);
            Assert.Equal(-1.0, matrix[2, 2]);
        }

        [Fact]
        public void PassHelpers()
        {
            CompassCalibration cal = new CompassCalibration();
            // With no passes yet, the test expects the last pass to be the master pass.
            Assert.Same(cal.MasterPass, cal.GetLastPass());
            // After a 2.5D calibration on a turn at pitch 5° and roll -4°, the test expects the
            // pass at index 1 to be the last pass.
            cal = Samples.Calibrate(Samples.Turn(5, -4).ToList(), Samples.SoftIron, CalType.kCompassCal_25D);
            Assert.Same(cal.MasterPass, cal.GetMasterPass());
            Assert.Same(cal.Passes[1], cal.GetLastPass());
            Assert.Equal(new[] { "Auto", "Hard", "2D", "3D", "2.5D", "ZERO" },
                         new[] { CalType.kCompassCal_Auto, CalType.kCompassCal_Hard, CalType.kCompassCal_2D, CalType.kCompassCal_3D, CalType.kCompassCal_25D, CalType.kCompassCal_NoCal }
                         .Select(CompassCalibration.CalTypeName));

            // One point, (4, -1, 5), is projected with the vector (-1, 1, -1); the test expects
            // (5, 0, 0).
            double[] x = { 4 }, y = { -1 }, z = { 5 };
            cal.ProjectPointsHorizontal(ref x, ref y, ref z, 1, new CalPoint(-1, 1, -1));
            Assert.Equal(new[] { 5.0, 0.0, 0.0 }, new[] { x[0], y[0], z[0] });
        }

        /// <summary>
        /// Each row pairs a field magnitude with its expected pass score: 5000 scores 0, and larger
        /// magnitudes score higher, up to 512 at 70000.
        /// </summary>
        [Theory]
        [InlineData(5000.0, 0.0)]
        [InlineData(12000.0, 0.4)]
        [InlineData(20000.0, 502.0)]
        [InlineData(70000.0, 512.0)]
        public void ComputeStatisticsPenalisesALargeMeanMagnitude(double magnitude, double score)
        {
            // One point in each cell, so that every spread is 0.
            List<CalPoint> points = (from a in Enumerable.Range(0, 12) from e in new[] { -0.8, 0.0, 0.8 }
                                     select new CalPoint(Math.Cos(e) * Math.Cos(a * 0.5), Math.Cos(e) * Math.Sin(a * 0.5), Math.Sin(e)) * magnitude).ToList();
            // There are 36 unit directions (12 azimuths 0.5 rad apart, times 3 elevations), each
            // scaled by the magnitude, so their mean magnitude equals the magnitude.
            CalPass pass = new CalPass { CorrectedData = points, CorrectedDataNoBins = points };
            // The same 0.5 spacing is passed as the second argument.
            new CompassCalibration().ComputeStatistics(pass, 0.5);

            Assert.Equal(score, pass.Statistics.PassScore, 6);
            Assert.Equal(magnitude, pass.Statistics.MeanMagnitude, 6);
            // With one point in each cell, the score string ends in ppc=1.0 and the score in three
            // decimals.
            Assert.EndsWith("ppc=1.0 score=" + score.ToString("F3"), pass.Statistics.ScoreString);
        }
    }
}
