/*
 * Round-trips a calibration through the .ccal file and through the plain text files for raw
 * samples, alignment and coefficients. It also writes raw and corrected heading, pitch and roll
 * out as CSV. Every load is compared with the calibration that produced the file, at the precision
 * the text format keeps. Several tests also reopen the file with FileShare.None to show that no
 * handle was left open.
 */
using System;
using System.IO;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance of the class per test, so each test gets its own fresh
        /// temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("g4compass").FullName;

        public void Dispose()
        {
            // Passing true deletes the folder recursively, including every file the test wrote.
            Directory.Delete(folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(folder, name);
        }

        private static CompassCalibration Calibrated()
        {
            // Uses every fourth tumble attitude with soft iron and runs a 3D fit; shared by the
            // tests that need a finished calibration.
            return Samples.Calibrate(Samples.Tumble().Where((t, i) => i % 4 == 0).ToList(), Samples.SoftIron, CalType.kCompassCal_3D);
        }

        [Fact]
        public void SaveToCcalFileWritesOnceAndRefusesAnExistingPath()
        {
            CompassCalibration cal = Calibrated();

            // Only a fresh path is written: the second save to the same path returns false.
            Assert.True(cal.SaveToCcalFile(PathOf("a.ccal")));
            string[] lines = File.ReadAllLines(PathOf("a.ccal"));
            // Each raw sample gets its own line starting with $X, so counting those lines gives
            // the sample count.
            Assert.Equal(cal.RawData.Count, lines.Count(l => l.StartsWith("$X")));
            Assert.Contains("Passed Calibration", lines);
            Assert.False(cal.SaveToCcalFile(PathOf("a.ccal")));
        }

        [Fact]
        public void LoadingACcalFileRestoresTheCalibrationAndItsResults()
        {
            CompassCalibration cal = Calibrated();
            // A 90 degree turn about z is applied so that its entry [1,0] = -1 can be checked
            // after the load.
            cal.ChangeAlignmentAndRecomputeResults(new double[,] { { 0, 1, 0 }, { -1, 0, 0 }, { 0, 0, 1 } });
            // The first check point has a reference heading; the second has none, and the load
            // must keep that as NaN.
            cal.CompCheck.Points.Add(new CheckPoint { ReferenceHeading = 45.5, RawSample = Samples.Sample(45.0, 0.0, 0.0, Samples.SoftIron) });
            cal.CompCheck.Points.Add(new CheckPoint { RawSample = Samples.Sample(90.0, 0.0, 0.0, Samples.SoftIron) });
            // Recomputing before the save fills in the heading errors and corrected headings that
            // the loaded values are compared against.
            cal.CompCheck.RecomputeAll();
            cal.SaveToCcalFile(PathOf("a.ccal"));

            CompassCalibration loaded = new CompassCalibration(PathOf("a.ccal"));
            Assert.Equal(cal.RawData.Count, loaded.RawData.Count);
            Assert.Equal(cal.MasterPass.Name, loaded.MasterPass.Name);
            // The loaded values match only to a limited precision: five places for the
            // coefficients, four for the Rs matrix, and one for magnitude and heading. So the file
            // does not keep full double precision.
            Assert.Equal(cal.MasterPass.Coefs.HardIronOffsets.Y, loaded.MasterPass.Coefs.HardIronOffsets.Y, 5);
            Assert.Equal(cal.MasterPass.Coefs.SoftIronScales.Z, loaded.MasterPass.Coefs.SoftIronScales.Z, 5);
            Assert.Equal(cal.MasterPass.Coefs.RotationMatrix[2, 1], loaded.MasterPass.Coefs.RotationMatrix[2, 1], 5);
            Assert.Equal(cal.MasterPass.Coefs.RsSoftIronMatrix3X3[1], loaded.MasterPass.Coefs.RsSoftIronMatrix3X3[1], 4);
            Assert.Equal(-1.0, loaded.CompSetup.AlignmentMatrix[1, 0]);
            // Times are compared in the sortable "s" format, which means to whole seconds;
            // duration is compared after rounding to hundredths of a second.
            Assert.Equal(cal.CalibrationTime.ToString("s"), loaded.CalibrationTime.ToString("s"));
            Assert.Equal(Math.Round(cal.CalibrationDuration.TotalSeconds, 2), loaded.CalibrationDuration.TotalSeconds, 6);
            Assert.Equal(cal.MasterPass.Statistics.MeanMagnitude, loaded.MasterPass.Statistics.MeanMagnitude, 1);
            Assert.Equal(cal.TiltScore.PitchBandMinInDegrees, loaded.TiltScore.PitchBandMinInDegrees, 5.0);
            Assert.Equal(cal.CorrectedHpr[28].HeadingDeg, loaded.CorrectedHpr[28].HeadingDeg, 1);
            Assert.Equal(36, loaded.MagneticErrorCheckLine.CheckPlotPolyLineList.Count);
            // double.Equals treats NaN as equal to NaN, so this sequence comparison passes only if
            // the missing reference comes back as NaN.
            Assert.Equal(new[] { 45.5, double.NaN }, loaded.CompCheck.Points.Select(p => p.ReferenceHeading));
            Assert.Equal(cal.CompCheck.Points[0].HeadingErrorInDegrees, loaded.CompCheck.Points[0].HeadingErrorInDegrees, 1);
            Assert.Equal(cal.CompCheck.Points[1].CorrectedHpr.HeadingDeg, loaded.CompCheck.Points[1].CorrectedHpr.HeadingDeg, 1);
        }

        [Fact]
        public void AMissingCcalFileLeavesDefaultsAndOneWithoutSamplesKeepsItsHeader()
        {
            // A path that does not exist gives an empty calibration with unit soft iron scales
            // rather than an exception.
            CompassCalibration missing = new CompassCalibration(PathOf("none.ccal"));
            Assert.Empty(missing.RawData);
            Assert.Equal(new CalPoint(1, 1, 1), missing.MasterPass.Coefs.SoftIronScales);

            // A header-only file. The alignment is row-major, so the third row 0,-1,0 puts -1 at
            // [2,1]. MPCALM holds an offset and scale pair for each of x, y and z.
            File.WriteAllLines(PathOf("header.ccal"), new[]
            {
                "SystemOrientation:1", "CAL_TIME:2020/05/06 07:08:09", "AlignmentMatrix:1,0,0,0,0,1,0,-1,0",
                "MPCALM:10,1.1,20,0.9,30,1.0", "CHECK:$REF12.5$X1Y2Z3U0V0W1"
            });
            CompassCalibration header = new CompassCalibration(PathOf("header.ccal"));
            Assert.Empty(header.RawData);
            Assert.Equal(SystemOrientation.kSystemOrientationUp, header.CompSetup.SystemOrientation);
            Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), header.CalibrationTime);
            Assert.Equal(-1.0, header.CompSetup.AlignmentMatrix[2, 1]);
            Assert.Equal(new CalPoint(10, 20, 30), header.MasterPass.Coefs.HardIronOffsets);
            Assert.Equal(new CalPoint(1.1, 0.9, 1.0), header.MasterPass.Coefs.SoftIronScales);
        }

        [Fact]
        public void RawSamplesGoToTextAndBackAndAShortLineStopsTheLoad()
        {
            CompassCalibration cal = Calibrated();
            // A is written rounded to one decimal, and M comes back within 0.05.
            cal.SaveRawMagAccDataToFile(PathOf("raw.txt"));
            CompassCalibration loaded = new CompassCalibration();

            Assert.True(loaded.LoadRawMagAccDataFromFile(PathOf("raw.txt")));
            Assert.Equal(cal.RawData.Count, loaded.RawData.Count);
            Assert.Equal(cal.RawData[5].M.Y, loaded.RawData[5].M.Y, 0.05);
            Assert.Equal(Math.Round(cal.RawData[5].A.Z, 1), loaded.RawData[5].A.Z, 9);

            // The blank line is skipped. The three-value line stops the load, which returns false
            // but keeps the two samples read before it and never reaches the last line. The
            // earlier load's samples are replaced, not kept.
            File.WriteAllLines(PathOf("short.txt"), new[] { "1 2 3 0 0 1", "", "4 5 6 0 0 1", "7 8 9", "1 1 1 0 0 1" });
            Assert.False(loaded.LoadRawMagAccDataFromFile(PathOf("short.txt")));
            Assert.Equal(new[] { 1.0, 4.0 }, loaded.RawData.Select(s => s.M.X));
        }

        [Fact]
        public void RawAndCorrectedHprGoToPlotFiles()
        {
            var attitudes = Samples.Turn(0, 0).ToList();
            CompassCalibration cal = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_2D);

            Assert.True(cal.SaveRawHprDataToFile(PathOf("raw.csv")));
            Assert.True(cal.SaveCorrectedHprDataToFile(PathOf("corrected.csv")));
            string[] raw = File.ReadAllLines(PathOf("raw.csv"));
            string[] corrected = File.ReadAllLines(PathOf("corrected.csv"));
            Assert.Equal(attitudes.Count, raw.Length);
            Assert.Equal(attitudes.Count, corrected.Length);
            // Each CSV line starts with the heading as the first comma-separated field, written
            // with two decimals (F2).
            Assert.Equal(cal.RawHpr[3].HeadingDeg.ToString("F2"), raw[3].Split(',')[0]);
            Assert.StartsWith("15.00,", corrected[3]);
        }

        [Fact]
        public void AlignmentMatrixGoesToTextAndBack()
        {
            CompassCalibration cal = new CompassCalibration();
            // The 0.5 entry makes the round trip carry a value other than 0 and ±1.
            cal.CompSetup.AlignmentMatrix = new double[,] { { 0, 1, 0 }, { -1, 0, 0 }, { 0, 0, 0.5 } };
            Assert.True(cal.SaveCompassAlignmentToFile(PathOf("align.txt")));

            CompassCalibration loaded = new CompassCalibration();
            Assert.True(loaded.LoadCompassAligmentFromTextFile(PathOf("align.txt")));
            Assert.Equal(cal.CompSetup.AlignmentMatrix, loaded.CompSetup.AlignmentMatrix);
            // Opening with FileShare.None succeeds only if both the save and the load closed the
            // file.
            File.Open(PathOf("align.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void CoefficientsGoToTextAndBack()
        {
            CompassCalibration cal = Calibrated();
            Assert.True(cal.SaveCompassCoefficientsToFile(PathOf("coefs.txt")));

            CompassCalibration loaded = new CompassCalibration();
            Assert.True(loaded.LoadCompassCoefficientsFromTextFile(PathOf("coefs.txt")));
            // Fails if the loader left its handle on the file open.
            File.Open(PathOf("coefs.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            CalCoefficients a = cal.MasterPass.Coefs;
            CalCoefficients b = loaded.MasterPass.Coefs;
            // Offsets come back within 0.005, and scales, rotation and Rs entries within 0.00005.
            Assert.Equal(a.HardIronOffsets.Z, b.HardIronOffsets.Z, 0.005);
            Assert.Equal(a.SoftIronScales.X, b.SoftIronScales.X, 0.00005);
            Assert.Equal(a.RotationMatrix[1, 2], b.RotationMatrix[1, 2], 0.00005);
            Assert.Equal(a.RsSoftIronMatrix3X3[5], b.RsSoftIronMatrix3X3[5], 0.00005);
        }
    }
}
