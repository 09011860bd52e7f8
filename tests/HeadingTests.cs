/*
 * Checks corrected heading, pitch and roll for single samples. It covers the Rs matrix path and
 * its inverse, an up-looking system, and changing the alignment after a calibration. It also
 * covers check points compared against reference headings, including a comparison across 0/360 and
 * a point with no reference.
 */
using System;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class HeadingTests
    {
        /// <summary>
        /// A rotation of about y by the 10 degrees the name gives, written as a row-major 3×3
        /// alignment.
        /// </summary>
        private static readonly double[,] TenDegreesAboutY =
        {
            { Math.Cos(0.1745329), 0, -Math.Sin(0.1745329) }, { 0, 1, 0 }, { Math.Sin(0.1745329), 0, Math.Cos(0.1745329) }
        };

        [Fact]
        public void CorrectedHeadingOfANewSampleGoesThroughTheRsMatrix()
        {
            CompassCalibration cal = Samples.Calibrate(Samples.Tumble().ToList(), Samples.SoftIron, CalType.kCompassCal_3D);
            CalSample sample = Samples.Sample(123.0, 15.0, -25.0, Samples.SoftIron);

            // Pitch and roll come only from the accelerometer, so they match to six places;
            // heading depends on the fit and only agrees within 0.5 degrees.
            Hpr hpr = new Hpr();
            cal.ComputeCorrectedHpr(sample, ref hpr);
            Assert.Equal(123.0, hpr.HeadingDeg, 0.5);
            Assert.Equal(15.0, hpr.PitchDeg, 6);
            Assert.Equal(-25.0, hpr.RollDeg, 6);
            double strength;
            // The overload with strength also reports the corrected field magnitude, which comes
            // out near the pass's mean magnitude.
            cal.ComputeCorrectedHpr(sample, ref hpr, out strength);
            Assert.Equal(cal.MasterPass.Statistics.MeanMagnitude, strength, 0.5);

            CalCoefficients c = cal.MasterPass.Coefs;
            CalPoint direct = new CalPoint().CorrectRawPoint(sample.M, c);
            // The Rs matrix path must match the direct correction, and
            // GetRawPointFromCorrectedPoint must undo that correction, both to six places.
            CalPoint throughRs = cal.CorrectRawPoint_ThruRsMatrix(sample.M, c.HardIronOffsets, c.RsSoftIronMatrix3X3);
            Assert.Equal(0.0, (direct - throughRs).Magnitude(), 6);
            Assert.Equal(0.0, (new CalPoint().GetRawPointFromCorrectedPoint(direct, c) - sample.M).Magnitude(), 6);
        }

        [Fact]
        public void ApplyCalibrationRSAddsTheBiasColumnAfterTheProduct()
        {
            double[] corrected = new double[3];
            // The 3×4 matrix is a 3×3 part plus a bias column. Row 0 gives 2·1 + 1 = 3, row 1
            // gives 3·2 = 6, and row 2 gives 1 + 3 - 1 = 3.
            new CompassCalibration().ApplyCalibrationRS(new double[] { 1, 2, 3 }, new double[,] { { 2, 0, 0, 1 }, { 0, 3, 0, 0 }, { 1, 0, 1, -1 } }, ref corrected);

            Assert.Equal(new double[] { 3, 6, 3 }, corrected);
        }

        [Fact]
        public void AnUpLookingSystemTurnsTheSensor180DegreesAboutX()
        {
            // A Hard fit on samples without soft iron, so the result depends only on the
            // orientation switch.
            CompassCalibration cal = Samples.Calibrate(Samples.Tumble().ToList(), Samples.NoSoftIron, CalType.kCompassCal_Hard);
            cal.CompSetup.SystemOrientation = SystemOrientation.kSystemOrientationUp;

            Hpr hpr = new Hpr();
            // A sample made with roll 180 is turned 180 degrees about x by the Up setting, which
            // negates y and z. It therefore reads as roll 0, with pitch and heading unchanged.
            cal.ComputeCorrectedHpr(Samples.Sample(70.0, 10.0, 180.0, Samples.NoSoftIron), ref hpr);
            Assert.Equal(70.0, hpr.HeadingDeg, 0.1);
            Assert.Equal(10.0, hpr.PitchDeg, 6);
            Assert.Equal(0.0, hpr.RollDeg, 6);
        }

        [Fact]
        public void NewAlignmentAfterACalibrationGivesWhatAFreshCalibrationGives()
        {
            var attitudes = Samples.Tumble().ToList();
            CompassCalibration changed = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_3D);
            // Re-aligning a finished calibration must give exactly the pitches, bands and error
            // line that a fresh calibration with that alignment gives; pitches are compared
            // exactly, not within a tolerance.
            changed.ChangeAlignmentAndRecomputeResults(TenDegreesAboutY);
            CompassCalibration fresh = new CompassCalibration();
            // Cloned so the static array is not shared with the calibration.
            fresh.CompSetup.AlignmentMatrix = (double[,])TenDegreesAboutY.Clone();
            fresh.AddRawData(Samples.Make(attitudes, Samples.SoftIron), attitudes.Count);
            fresh.ComputeAll(CalType.kCompassCal_3D, 0.0, false);

            Assert.Equal(attitudes.Count, changed.CorrectedHpr.Count);
            Assert.Equal(fresh.CorrectedHpr.Select(h => h.PitchDeg), changed.CorrectedHpr.Select(h => h.PitchDeg));
            Assert.Equal(fresh.TiltScore.PitchBandMinInDegrees, changed.TiltScore.PitchBandMinInDegrees);
            Assert.Equal(fresh.TiltScore.PitchBandMaxInDegrees, changed.TiltScore.PitchBandMaxInDegrees);
            Assert.Equal(36, changed.MagneticErrorCheckLine.CheckPlotPolyLineList.Count);
            Assert.Equal(fresh.MagneticErrorCheckLine.CheckPlotPolyLineList.Select(p => p.ErrorInDegrees),
                         changed.MagneticErrorCheckLine.CheckPlotPolyLineList.Select(p => p.ErrorInDegrees));
        }

        [Fact]
        public void CheckPointsAreComparedWithTheirReferenceHeadings()
        {
            CompassCalibration cal = Samples.Calibrate(Samples.Tumble().ToList(), Samples.SoftIron, CalType.kCompassCal_Auto);
            cal.CompCheck.Points.Add(new CheckPoint { ReferenceHeading = 100.0, RawSample = Samples.Sample(102.0, 10.0, 5.0, Samples.SoftIron) });
            // A heading of 1 against a reference of 359 shows that the error wraps: it comes out
            // as 2, not -358.
            cal.CompCheck.Points.Add(new CheckPoint { ReferenceHeading = 359.0, RawSample = Samples.Sample(1.0, -10.0, 0.0, Samples.SoftIron) });
            // With no reference, the heading error is NaN, but the corrected heading and field
            // strength are still computed.
            cal.CompCheck.Points.Add(new CheckPoint { RawSample = Samples.Sample(50.0, 0.0, 0.0, Samples.SoftIron) });
            cal.CompCheck.RecomputeAll();

            Assert.Equal(new[] { 2.0, 2.0 }, cal.CompCheck.Points.Take(2).Select(p => Math.Round(p.HeadingErrorInDegrees, 1)));
            Assert.True(double.IsNaN(cal.CompCheck.Points[2].HeadingErrorInDegrees));
            Assert.Equal(50.0, cal.CompCheck.Points[2].CorrectedHpr.HeadingDeg, 0.1);
            Assert.Equal(cal.MasterPass.Statistics.MeanMagnitude, cal.CompCheck.Points[2].CorrectedFieldStrength, 0.5);
        }
    }
}
