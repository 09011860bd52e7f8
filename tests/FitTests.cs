/*
 * Runs each calibration type on the motion that suits it and checks that corrected headings match
 * the true ones within one degree. It also checks that a 3D fit of points lying in one plane falls
 * back to identity coefficients with a score of 1000.
 */
using System.Collections.Generic;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class FitTests
    {
        public static IEnumerable<object[]> Cases()
        {
            // Hard and NoCal get samples without soft iron and the others get Samples.SoftIron.
            // The motion name picks tumble, a level turn or a tilted turn.
            yield return new object[] { CalType.kCompassCal_Hard, "tumble", false };
            yield return new object[] { CalType.kCompassCal_3D, "tumble", true };
            yield return new object[] { CalType.kCompassCal_2D, "level", true };
            yield return new object[] { CalType.kCompassCal_25D, "tilted", true };
            yield return new object[] { CalType.kCompassCal_NoCal, "clean", false };
        }

        [Theory]
        [MemberData(nameof(Cases))]
        public void EachFitCorrectsTheDataItSuits(CalType calType, string motion, bool softIron)
        {
            var attitudes = (motion == "level" ? Samples.Turn(0, 0) : motion == "tilted" ? Samples.Turn(5, -4) : Samples.Tumble()).ToList();
            List<CalSample> samples = Samples.Make(attitudes, softIron ? Samples.SoftIron : Samples.NoSoftIron);
            // For clean data, the hard iron offset is subtracted from every magnetometer sample,
            // so NoCal has nothing left to correct.
            if (motion == "clean")
                samples.ForEach(s => s.M = s.M - new CalPoint(Samples.HardIron[0], Samples.HardIron[1], Samples.HardIron[2]));
            CompassCalibration cal = new CompassCalibration();
            cal.AddRawData(samples, samples.Count);
            cal.ComputeAll(calType, 0.0, false);

            // The master pass name holds the type name in parentheses followed by a comma, as in
            // "(3D," in the auto test.
            Assert.Contains("(" + CompassCalibration.CalTypeName(calType) + ",", cal.MasterPass.Name);
            Assert.True(Samples.WorstHeadingError(cal, attitudes) < 1.0);
        }

        [Fact]
        public void A3DFitOfPointsInOnePlaneFallsBackToIdentityWithScore1000()
        {
            // A level turn puts every point in one plane. The 3D fit then runs a single pass that
            // scores 1000 and keeps zero offsets and unit scales.
            CompassCalibration cal = Samples.Calibrate(Samples.Turn(0, 0).ToList(), Samples.SoftIron, CalType.kCompassCal_3D);

            CalPass pass = cal.Passes.Single();
            Assert.Equal(1000, pass.Statistics.PassScore);
            Assert.Equal(1000, pass.Statistics.StdevMagnitudePercentBins6);
            Assert.Equal(new CalPoint(1, 1, 1), pass.Coefs.SoftIronScales);
            Assert.Equal(new CalPoint(0, 0, 0), pass.Coefs.HardIronOffsets);
        }
    }
}
