/*
 * Checks the coverage analyser, which turns corrected heading, pitch and roll into pitch and roll
 * bands. It also checks the 36-point magnetic error line, built from 10 degree heading sectors.
 * Empty sectors on that line are filled by straight-line interpolation, including across the wrap
 * from sector 35 back to sector 0. CalErrorInDegrees is taken only from sectors that hold data.
 */
using System;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class CoverageAndErrorLineTests
    {
        [Fact]
        public void TiltBandsCoverEveryHeading()
        {
            CompassCalibration cal = Samples.Calibrate(Samples.Tumble().ToList(), Samples.SoftIron, CalType.kCompassCal_3D);

            // The tumbled samples give symmetric bands of ±40 degrees for both pitch and roll.
            Assert.Equal(-40.0, cal.TiltScore.PitchBandMinInDegrees, 6);
            Assert.Equal(40.0, cal.TiltScore.PitchBandMaxInDegrees, 6);
            Assert.Equal(-40.0, cal.TiltScore.RollBandMinInDegrees, 6);
            Assert.Equal(40.0, cal.TiltScore.RollBandMaxInDegrees, 6);
        }

        [Fact]
        public void TiltBandsAreCutAtWideGapsClampedTo90AndZeroWithAWideHeadingGap()
        {
            CompassCalibration cal = new CompassCalibration();
            // Pitch -80 is cut off by the 80 degree gap to 0; the roll spread of 170 degrees is
            // centred on the pitch mean of 42.5 and clamped.
            cal.CorrectedHpr = (from h in Enumerable.Range(0, 36) from p in new[] { -80, 0, 45, 85 } from r in new[] { -85, -40, 0, 40, 85 }
                                select new Hpr(h * 10, p, r, 0)).ToList();
            // The grid holds every combination of 36 headings, four pitches and five rolls. The
            // pitch band is the 42.5 mean ± 85, which gives -42.5 to 127.5, and its top is then
            // clamped to 90.
            cal.RunCoverageAnalyzer();
            Assert.Equal(-42.5, cal.TiltScore.PitchBandMinInDegrees);
            Assert.Equal(90.0, cal.TiltScore.PitchBandMaxInDegrees);
            Assert.Equal(-85.0, cal.TiltScore.RollBandMinInDegrees);
            Assert.Equal(85.0, cal.TiltScore.RollBandMaxInDegrees);

            // Keeping only headings 0 to 250 leaves a 110 degree empty stretch up to 360. With
            // that gap, the pitch minimum and roll maximum both collapse to 0.
            cal.CorrectedHpr.RemoveAll(h => h.HeadingDeg >= 260);
            cal.RunCoverageAnalyzer();
            Assert.Equal(0.0, cal.TiltScore.PitchBandMinInDegrees);
            Assert.Equal(0.0, cal.TiltScore.RollBandMaxInDegrees);
        }

        [Fact]
        public void ErrorLineInterpolatesEmptySectorsAcross360Degrees()
        {
            // 54 samples at 5 degree steps cover headings 0 to 265. Sectors 0 to 26 therefore have
            // data, and sectors 27 to 35 (270 to 350) must be interpolated from sector 26 across
            // 360 to sector 0.
            var attitudes = Enumerable.Range(0, 54).Select(h => (h * 5.0, 0.0, 0.0)).ToList();
            CompassCalibration cal = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_2D);

            var line = cal.MagneticErrorCheckLine.CheckPlotPolyLineList;
            Assert.Equal(Enumerable.Range(0, 36).Select(s => s * 10), line.Select(p => p.HeadingInDegrees));
            // From sector 26 to sector 0 across the wrap is ten steps, so sector 31 lies five
            // steps along the line and sector 35 nine steps.
            double step = (line[0].ErrorInDegrees - line[26].ErrorInDegrees) / 10;
            Assert.Equal(line[26].ErrorInDegrees + 5 * step, line[31].ErrorInDegrees, 9);
            Assert.Equal(line[26].ErrorInDegrees + 9 * step, line[35].ErrorInDegrees, 9);
            // Only the measured sectors 0 to 26 count toward the calibration error; interpolated
            // sectors never raise it.
            Assert.Equal(line.Take(27).Max(p => Math.Abs(p.ErrorInDegrees)), cal.MasterPass.Statistics.CalErrorInDegrees);
            Assert.True(cal.MasterPass.Statistics.CalErrorInDegrees > 0.1);

            // An empty error line gives a NaN calibration error, not zero, so readers of
            // CalErrorInDegrees have to test for NaN.
            CompassCalibration steep = Samples.Calibrate(Samples.Turn(40, 0).ToList(), Samples.SoftIron, CalType.kCompassCal_NoCal);
            Assert.Empty(steep.MagneticErrorCheckLine.CheckPlotPolyLineList);
            Assert.True(double.IsNaN(steep.MasterPass.Statistics.CalErrorInDegrees));
        }

        [Fact]
        public void InterpolateCheckPointsWrapsIndicesPast35()
        {
            CheckPlotPolyLine line = new CheckPlotPolyLine();
            line.CheckPlotPolyLineList.AddRange(Enumerable.Range(0, 36).Select(s => new CheckPlotPoint { ErrorInDegrees = double.NaN }));
            line.CheckPlotPolyLineList[34].ErrorInDegrees = 2.0;
            line.CheckPlotPolyLineList[2].ErrorInDegrees = 6.0;
            // Indices 36, 37 and 38 wrap to sectors 0, 1 and 2. The rise from 2.0 at sector 34 to
            // 6.0 at sector 38 takes four steps of 1, which gives sector 35 the value 3, sector 0
            // the value 4, sector 1 the value 5, and leaves sector 2 at 6.
            new CompassCalibration().InterpolateCheckPoints(ref line, 34, 38);

            Assert.Equal(new[] { 4.0, 5.0, 6.0 }, line.CheckPlotPolyLineList.Take(3).Select(p => p.ErrorInDegrees));
            Assert.Equal(3.0, line.CheckPlotPolyLineList[35].ErrorInDegrees);
        }
    }
}
