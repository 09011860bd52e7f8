/*
 * Calibrates a three-axis magnetometer against accelerometer tilt and keeps every result of one
 * calibration run in one object. Raw samples come in through AddRawData, the raw-data loader or a
 * tagged .ccal text file. ComputeAll then fits hard-iron, 2D, 2.5D or 3D corrections through the
 * recursive ComputePass, scores each candidate by how constant the corrected field magnitude is,
 * and copies the lowest-scoring one into MasterPass. With a master solution in place, the
 * corrected heading/pitch/roll list feeds the coverage analyzers, the check points and the
 * magnetic error line. These all read shared state: RawData, MasterPass.Coefs and
 * CompSetup.AlignmentMatrix. The paired save and load methods write and read text layouts whose
 * field order must stay in step.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using G4CompassMath.EllipsoidMath;
using DotNumerics.LinearAlgebra;

namespace G4CompassMath.Calculations
{
    /// <summary>
    /// Holds the raw data, every computed pass and the chosen master pass of one calibration, so
    /// most methods read or replace shared members instead of returning values.
    /// </summary>
    public class CompassCalibration
    {
        /// <summary>
        /// Only consulted in the automatic cell-size branch of ComputePass, and there only for 2D
        /// and 2.5D passes.
        /// </summary>
        private const double MAX_25D_BIN_SIZE = 4.1;   // uniform sampling breaks more with cell size > 4.1 deg. For 2.5D
        /// <summary>
        /// Six entries, taken from the static autoBinSizesInDegrees table declared at the end of
        /// the class; static initializers run before this instance initializer, so the length is
        /// available here.
        /// </summary>
        private readonly int AUTO_BINS_COUNT = autoBinSizesInDegrees.Length;
        /// <summary>
        /// Four entries, taken from the static autoCalTypes table at the end of the class.
        /// </summary>
        private readonly int AUTO_CAL_TYPES_COUNT = autoCalTypes.Length;

        /// <summary>
        /// Copies each incoming list into a new list, so adding to or clearing these lists does not
        /// change the caller's lists. CompCheck is not assigned here and stays null until a file
        /// load or ComputeAll creates it.
        /// </summary>
        public CompassCalibration(int expectedNumberOfPasses, CompassSetup compassSetup, CalSetup masterCalSetup, List<CalSample> rawData, List<CalPoint> rawPoints, List<CalPass> passes,
                   List<Hpr> rawHpr, List<Hpr> correctedHpr, CalPass masterPass, List<String> messages, DateTime calibrationTime, TimeSpan calibrationDuration,
                   CalInfo fcal, CalInfo tempCal, CompassCalTiltScore ccTiltScore, CoverageAnalyzer coverageAnalyzerPitch, CoverageAnalyzer coverageAnalyzerRoll,
                   CheckPlotPolyLine magneticErrorCheckLine, CompassSetup compSetup)
        {
            ExpectedNumberOfPasses = expectedNumberOfPasses;
            this.CompSetup = compSetup;
            MasterCalSetup = masterCalSetup;
            RawData = new List<CalSample>(rawData);
            RawPoints = new List<CalPoint>(rawPoints);
            Passes = new List<CalPass>(passes);
            RawHpr = new List<Hpr>(rawHpr);
            CorrectedHpr = new List<Hpr>(correctedHpr);
            MasterPass = masterPass;
            Messages = new List<string>(messages);
            CalibrationTime = calibrationTime;
            CalibrationDuration = calibrationDuration;
            Fcal = fcal;
            TempCal = tempCal;
            TiltScore = ccTiltScore;
            CoverageAnalyzerPitch = coverageAnalyzerPitch;
            CoverageAnalyzerRoll = coverageAnalyzerRoll;
            MagneticErrorCheckLine = magneticErrorCheckLine;
        }

        /// <summary>
        /// Sets every member to an empty default before parsing, because the loader writes into
        /// CompSetup and MasterPass and its ClearAll call does nothing when Passes is null. The
        /// loader's bool result is discarded, so a missing file just leaves these defaults in
        /// place.
        /// </summary>
        public CompassCalibration(string fileName)
        {
            ExpectedNumberOfPasses = 0;
            CompSetup = new CompassSetup();
            MasterCalSetup = new CalSetup();
            RawData = new List<CalSample>();
            RawPoints = new List<CalPoint>();
            Passes = new List<CalPass>();
            RawHpr = new List<Hpr>();
            CorrectedHpr = new List<Hpr>();
            MasterPass = new CalPass();
            Messages = new List<string>();
            CalibrationTime = DateTime.Now;
            CalibrationDuration = TimeSpan.Zero;
            Fcal = new CalInfo();
            TempCal = new CalInfo();
            TiltScore = new CompassCalTiltScore();
            CoverageAnalyzerPitch = new CoverageAnalyzer();
            CoverageAnalyzerRoll = new CoverageAnalyzer();
            MagneticErrorCheckLine = new CheckPlotPolyLine();

            LoadRiverSurveyorCompassCalFromFile(fileName);
        }

        /// <summary>
        /// Empty calibration for callers that supply raw data later, through AddRawData or
        /// LoadRawMagAccDataFromFile, and then call ComputeAll.
        /// </summary>
        public CompassCalibration()
        {
            ExpectedNumberOfPasses = 0;
            CompSetup = new CompassSetup();
            MasterCalSetup = new CalSetup();
            RawData = new List<CalSample>();
            RawPoints = new List<CalPoint>();
            Passes = new List<CalPass>();
            RawHpr = new List<Hpr>();
            CorrectedHpr = new List<Hpr>();
            MasterPass = new CalPass();
            Messages = new List<string>();
            CalibrationTime = DateTime.Now;
            CalibrationDuration = TimeSpan.Zero;
            Fcal = new CalInfo();
            TempCal = new CalInfo();
            TiltScore = new CompassCalTiltScore();
            CoverageAnalyzerPitch = new CoverageAnalyzer();
            CoverageAnalyzerRoll = new CoverageAnalyzer();
            MagneticErrorCheckLine = new CheckPlotPolyLine();
        }

        /// <summary>
        /// Set by ComputeAll before any pass is computed, as a count derived from the calibration
        /// type and the cell size setting.
        /// </summary>
        public Int32 ExpectedNumberOfPasses { get; set; }
        public CompassSetup CompSetup { get; set; }
        /// <summary>
        /// Null until a file load, ComputeAll or a CHECK line creates it; ClearAll, SaveToCcalFile
        /// and ChangeAlignmentAndRecomputeResults test for null before using it.
        /// </summary>
        public CompassCheck CompCheck { get; set; }

        public CalSetup MasterCalSetup { get; set; }
        public List<CalSample> RawData { get; set; }
        public List<CalPoint> RawPoints { get; set; }
        /// <summary>
        /// ComputePass appends every leaf pass here, including the hard-iron passes that 2.5D runs
        /// internally; its Count also numbers the next pass name.
        /// </summary>
        public List<CalPass> Passes { get; set; }
        public List<Hpr> RawHpr { get; set; }
        /// <summary>
        /// Heading, pitch and roll from the master coefficients, one entry per RawData sample in
        /// the same order; ComputeMagneticErrorLine depends on that index match.
        /// </summary>
        public List<Hpr> CorrectedHpr { get; set; }
        /// <summary>
        /// The chosen solution. SaveToCcalFile, the Rs-matrix HPR overloads and the magnetic error
        /// line all read its Coefs.
        /// </summary>
        public CalPass MasterPass { get; set; }
        public List<String> Messages { get; set; }
        public CoverageAnalyzer CoverageAnalyzerPitch { get; set; }
        public CoverageAnalyzer CoverageAnalyzerRoll { get; set; }
        public CompassCalTiltScore TiltScore { get; set; }
        public CheckPlotPolyLine MagneticErrorCheckLine { get; set; }
        public DateTime CalibrationTime { get; set; }
        public TimeSpan CalibrationDuration { get; set; }
        public CalInfo Fcal { get; set; }
        public CalInfo TempCal { get; set; }

        /// <summary>
        /// Reads the tagged text file line by line, collecting raw samples and check points and
        /// copying the stored orientation, alignment and master coefficients. It then replays the
        /// post-fit pipeline with those stored coefficients instead of fitting new ones. Lines with
        /// unknown prefixes are ignored, including the pass/fail and statistics lines that
        /// SaveToCcalFile appends. Numbers are parsed with invariant culture and there is no try
        /// block, so a malformed value throws out to the caller.
        /// </summary>
        private bool LoadRiverSurveyorCompassCalFromFile(string fileName)
        {
            ClearAll(true);

            if (!File.Exists(fileName))
                return false;

            string[] lines = File.ReadAllLines(fileName);

            // Reset to now, so a file without a CAL_TIME line still carries a time.
            CalibrationTime = DateTime.Now;
            CalibrationDuration = TimeSpan.Zero;

            // Trimming CR, LF and tab lets CRLF files and tab-padded lines match the prefix tests
            // below.
            char[] separator = { '\r', '\n', '\t' };
            List<CalSample> compassSamples = new List<CalSample>();
            string solutionName = "empty";
            // Used when the file has no PPC line; it reaches ComputeStatistics as the average
            // points per cell.
            double pointsPerCell = 1.0;
            List<CheckPoint> compassCheckPoints = new List<CheckPoint>();

            foreach (string str in lines)
            {
                string line = str.Trim(separator);
                // Sample lines begin with '$'. After it is removed, ParseSampleLine sees text such
                // as X1.0Y2.0Z3.0U0.1V0.2W0.3. Lines that do not split into exactly seven tokens
                // are dropped without notice.
                if (line.StartsWith("$"))
                {
                    if (ParseSampleLine(line.TrimStart('$'), out CalSample sampleOut))
                        compassSamples.Add(sampleOut);
                }
                else if (line.StartsWith("OLD_SCORE:"))
                {
                }
                else if (line.StartsWith("SO:"))
                {
                    // SO: and CO: both set CompassOrientation, so when a file holds both, the
                    // later line wins; SaveToCcalFile only writes CO:. The value must fit in a
                    // byte, otherwise byte.Parse throws.
                    byte tmp = byte.Parse(line.Remove(0, 3), NumberFormatInfo.InvariantInfo);
                    CompSetup.CompassOrientation = (CompassOrientation)tmp;
                }
                else if (line.StartsWith("CO:"))
                {
                    byte tmp = byte.Parse(line.Remove(0, 3), NumberFormatInfo.InvariantInfo);
                    CompSetup.CompassOrientation = (CompassOrientation)tmp;
                }
                else if (line.StartsWith("SystemOrientation:"))
                {
                    // The prefix length of 18 matches "SystemOrientation:" exactly.
                    byte tmp = byte.Parse(line.Remove(0, 18), NumberFormatInfo.InvariantInfo);
                    CompSetup.SystemOrientation = (SystemOrientation)tmp;
                }
                else if (line.StartsWith("MPCALM:"))
                {
                    // Field order is X offset, X scale, Y offset, Y scale, Z offset, Z scale, then
                    // the rotation matrix row by row. SaveToCcalFile writes the same order, so the
                    // two must change together.
                    string[] parts = line.Remove(0, 7).Split(new char[] { ',' });
                    if (parts.Length >= 6)
                    {
                        // Reset comes first so that a line with only six fields leaves the
                        // rotation matrix at its reset value.
                        MasterPass.Coefs.Reset();
                        MasterPass.Coefs.HardIronOffsets.X = double.Parse(parts[0], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.HardIronOffsets.Y = double.Parse(parts[2], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.HardIronOffsets.Z = double.Parse(parts[4], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.SoftIronScales.X = double.Parse(parts[1], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.SoftIronScales.Y = double.Parse(parts[3], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.SoftIronScales.Z = double.Parse(parts[5], NumberFormatInfo.InvariantInfo);
                        if (parts.Length >= 15)
                        {
                            MasterPass.Coefs.RotationMatrix[0, 0] = double.Parse(parts[6], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[0, 1] = double.Parse(parts[7], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[0, 2] = double.Parse(parts[8], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[1, 0] = double.Parse(parts[9], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[1, 1] = double.Parse(parts[10], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[1, 2] = double.Parse(parts[11], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[2, 0] = double.Parse(parts[12], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[2, 1] = double.Parse(parts[13], NumberFormatInfo.InvariantInfo);
                            MasterPass.Coefs.RotationMatrix[2, 2] = double.Parse(parts[14], NumberFormatInfo.InvariantInfo);
                        }
                    }
                }
                else if (line.StartsWith("AlignmentMatrix:"))
                {
                    // Nine values, row-major; a shorter line is ignored and the alignment keeps
                    // its reset value.
                    string[] parts = line.Remove(0, 16).Split(new char[] { ',' });
                    if (parts.Length >= 9)
                    {
                        CompSetup.AlignmentMatrix[0, 0] = double.Parse(parts[0], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[0, 1] = double.Parse(parts[1], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[0, 2] = double.Parse(parts[2], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[1, 0] = double.Parse(parts[3], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[1, 1] = double.Parse(parts[4], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[1, 2] = double.Parse(parts[5], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[2, 0] = double.Parse(parts[6], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[2, 1] = double.Parse(parts[7], NumberFormatInfo.InvariantInfo);
                        CompSetup.AlignmentMatrix[2, 2] = double.Parse(parts[8], NumberFormatInfo.InvariantInfo);
                    }
                }
                else if (line.StartsWith("CHECK:"))
                { // " CHECK:$X1948.373291Y1.291504Z-5223.949707U-0.995117V0.113281W0.035156"
                    // With a reference, s1 looks like $REF123.4$X1.0Y..., and after "$REF" is
                    // removed the heading is the text before the next '$'. s2 still starts with
                    // that heading, but ParseSampleLine reads only tokens 1 to 6. Token 0
                    // ("123.4$" here, or "$" without a reference) is therefore ignored.
                    string s1 = line.Remove(0, 6);
                    string s2 = s1;
                    CheckPoint checkPoint = new CheckPoint();
                    // NaN marks a check point without a reference heading; SaveToCcalFile writes
                    // the $REF part only when this is not NaN.
                    checkPoint.ReferenceHeading = double.NaN;
                    if (s1.StartsWith("$REF"))
                    {
                        s2 = s1.Remove(0, 4);
                        string[] parts = s2.Split(new char[] { '$' });
                        checkPoint.ReferenceHeading = double.Parse(parts[0], NumberFormatInfo.InvariantInfo);
                    }
                    if (ParseSampleLine(s2, out CalSample sample))
                    {
                        checkPoint.RawSample = sample;
                        // The object created here is replaced after the loop by a fresh
                        // CompassCheck that receives all collected points.
                        if (CompCheck == null)
                            CompCheck = new CompassCheck();
                        compassCheckPoints.Add(checkPoint);
                    }
                }
                else if (line.StartsWith("SOLUTION:"))
                {
                    solutionName = line.Remove(0, 9);
                }
                else if (line.StartsWith("CAL_TIME:"))
                {  // "CAL_TIME:2018/01/19 08:57:39"
                    DateTime tmp;
                    // A time that fails to parse becomes DateTime.MinValue instead of stopping the
                    // load; parsed times are taken as local.
                    if (!DateTime.TryParse(line.Remove(0, 9), DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out tmp))
                        tmp = DateTime.MinValue;
                    CalibrationTime = tmp;
                }
                else if (line.StartsWith("CAL_DURATION:"))
                {
                    // Stored in seconds, matching the two-decimal value SaveToCcalFile writes.
                    CalibrationDuration = TimeSpan.FromSeconds(double.Parse(line.Remove(0, 13), NumberFormatInfo.InvariantInfo));
                }
                else if (line.StartsWith("PPC:"))
                {
                    pointsPerCell = double.Parse(line.Remove(0, 4), NumberFormatInfo.InvariantInfo);
                }
                else
                { // do nothing for unknown
                }
            } // END foreach

            // Without samples the file counts as not loaded, though the orientation, alignment and
            // coefficients read above stay set.
            if (compassSamples.Count == 0)
                return false;

            // From here the stored coefficients are applied, not refitted. Raw points and raw HPR
            // are rebuilt, the master pass is corrected and scored, and the corrected HPR feeds
            // the coverage analyzer.
            AddRawData(compassSamples, compassSamples.Count);
            MasterPass.Name = solutionName;
            MasterPass.Setup = this.MasterCalSetup;
            MasterPass.InputData = new List<CalPoint>(RawPoints);
            ComputeCorrectedData(MasterPass);
            ComputeStatistics(MasterPass, pointsPerCell);
            ComputeCorrectedHpr(MasterPass.Coefs);
            RunCoverageAnalyzer();
            // Rs is derived only now, from the scales and rotation read from MPCALM.
            // ComputeMagneticErrorLine and the Rs-based HPR overloads read RsSoftIronMatrix3X3, so
            // this step must come before them. The value is copied out and written back because a
            // property cannot be passed by ref.
            CalCoefficients tmpcoef = this.MasterPass.Coefs;
            ComputeRsCoefficients(ref tmpcoef);
            this.MasterPass.Coefs = tmpcoef;
            // The check gets a back-reference to this calibration before RecomputeAll, so it
            // evaluates its points with the current setup and coefficients.
            CompCheck = new CompassCheck();
            CompCheck.CompassCalibrationForCheck = this;
            CompCheck.Points = compassCheckPoints;
            CompCheck.RecomputeAll();
            ComputeMagneticErrorLine();

            return true;
        }

        /// <summary>
        /// Splitting on the six axis letters gives seven tokens for a well-formed line: whatever
        /// comes before X, then six numbers. Magnetometer values come from X, Y, Z and
        /// accelerometer values from U, V, W, each parsed as double and cast to float. A wrong
        /// token count returns false with an empty sample, but a token that is not a number throws
        /// from double.Parse.
        /// </summary>
        static bool ParseSampleLine(string line, out CalSample sampleOut)
        {
            char[] pattern = { 'X', 'Y', 'Z', 'U', 'V', 'W' };
            string[] tokens = line.Trim().Split(pattern);
            if (tokens.Length != 7)
            {
                sampleOut = new CalSample();
                return false;
            }
            sampleOut = new CalSample
            {
                M =
                {
                    X = (float)double.Parse(tokens[1], NumberFormatInfo.InvariantInfo),
                    Y = (float)double.Parse(tokens[2], NumberFormatInfo.InvariantInfo),
                    Z = (float)double.Parse(tokens[3], NumberFormatInfo.InvariantInfo)
                },
                A =
                {
                    X = (float)double.Parse(tokens[4], NumberFormatInfo.InvariantInfo),
                    Y = (float)double.Parse(tokens[5], NumberFormatInfo.InvariantInfo),
                    Z = (float)double.Parse(tokens[6], NumberFormatInfo.InvariantInfo)
                }
            };
            return true;
        }

        /// <summary>
        /// Writes the tagged format read by the file constructor and refuses to overwrite: an
        /// existing path returns false. Raw samples are written with one decimal, so a reload
        /// reproduces them only to 0.1. Any exception while writing is caught and reported as
        /// false.
        /// </summary>
        public bool SaveToCcalFile(string filePath)
        { // RiverSurveyor/Matlab Compatible File for a combined Mag & Acc Calibration
            try
            {
                if (File.Exists(filePath))
                    return false;

                using StreamWriter file = File.CreateText(filePath);
                for (int i = 0; i < RawData.Count; i++)
                {
                    CalSample s1 = RawData[i];
                    string line = "$X" + s1.M.X.ToString("F1", NumberFormatInfo.InvariantInfo) +
                                "Y" + s1.M.Y.ToString("F1", NumberFormatInfo.InvariantInfo) +
                                "Z" + s1.M.Z.ToString("F1", NumberFormatInfo.InvariantInfo) +
                                "U" + s1.A.X.ToString("F1", NumberFormatInfo.InvariantInfo) +
                                "V" + s1.A.Y.ToString("F1", NumberFormatInfo.InvariantInfo) +
                                "W" + s1.A.Z.ToString("F1", NumberFormatInfo.InvariantInfo);
                    file.WriteLine(line);
                }
                // The date is written as yyyy/MM/dd HH:mm:ss, which the loader reads back with
                // DateTime.TryParse and invariant culture.
                file.WriteLine("CAL_TIME:" + CalibrationTime.ToString("yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo));
                file.WriteLine("CAL_DURATION:" + CalibrationDuration.TotalSeconds.ToString("F2", NumberFormatInfo.InvariantInfo));
                file.WriteLine("SOLUTION:" + MasterPass.Name);
                // The loader passes this value back to ComputeStatistics as avgPointsPerCell.
                file.WriteLine("PPC:" + MasterPass.Statistics.AvgPointsPerCell.ToString("F4", NumberFormatInfo.InvariantInfo));
                file.WriteLine("CO:" + ((int)CompSetup.CompassOrientation).ToString(NumberFormatInfo.InvariantInfo));
                file.WriteLine("SystemOrientation:" + ((int)CompSetup.SystemOrientation).ToString(NumberFormatInfo.InvariantInfo));
                file.WriteLine("AlignmentMatrix:" +
                        CompSetup.AlignmentMatrix[0, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[0, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[0, 2].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[1, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[1, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[1, 2].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[2, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[2, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        CompSetup.AlignmentMatrix[2, 2].ToString("F6", NumberFormatInfo.InvariantInfo));
                // Order must match the MPCALM parser: each axis offset followed by its scale, then
                // the nine rotation values row-major.
                file.WriteLine("MPCALM:" +
                        MasterPass.Coefs.HardIronOffsets.X.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.SoftIronScales.X.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.HardIronOffsets.Y.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.SoftIronScales.Y.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.HardIronOffsets.Z.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.SoftIronScales.Z.ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[0, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[0, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[0, 2].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[1, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[1, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[1, 2].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[2, 0].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[2, 1].ToString("F6", NumberFormatInfo.InvariantInfo) + "," +
                        MasterPass.Coefs.RotationMatrix[2, 2].ToString("F6", NumberFormatInfo.InvariantInfo));

                // The 0.5 degree limit applies to CalErrorInDegrees, which after
                // ComputeMagneticErrorLine holds the largest sector error. This line and the
                // summary lines after it have no tag the loader knows, so they are informational
                // only.
                if (MasterPass.Statistics.CalErrorInDegrees > 0.5)
                    file.WriteLine("Failed Calibration. Please Repeat Calibration!");
                else
                    file.WriteLine("Passed Calibration");
                file.WriteLine("Error from calibration: " + MasterPass.Statistics.CalErrorInDegrees.ToString("F2", NumberFormatInfo.InvariantInfo) + " deg");
                file.WriteLine("Mean Magnitude: " + MasterPass.Statistics.MeanMagnitude.ToString("F2", NumberFormatInfo.InvariantInfo));

                file.WriteLine("Pitch: " + TiltScore.PitchBandMinInDegrees.ToString(NumberFormatInfo.InvariantInfo) + "/" +
                            TiltScore.PitchBandMaxInDegrees.ToString(NumberFormatInfo.InvariantInfo) + "  Roll: " +
                            TiltScore.RollBandMinInDegrees.ToString(NumberFormatInfo.InvariantInfo) + "/" +
                            TiltScore.RollBandMaxInDegrees.ToString(NumberFormatInfo.InvariantInfo));

                // Check points go last, with $REF only when a reference heading exists, in the
                // layout the CHECK: parser expects.
                if (CompCheck != null)
                {
                    Int32 N = CompCheck.Points.Count;
                    for (int ii = 0; ii < N; ii++)
                    {
                        CheckPoint pt = CompCheck.Points[ii];
                        CalSample s1 = pt.RawSample;
                        string line = "CHECK:";
                        if (!double.IsNaN(pt.ReferenceHeading))
                            line += "$REF" + pt.ReferenceHeading.ToString("F1", NumberFormatInfo.InvariantInfo);
                        line += "$X" + s1.M.X.ToString("F1", NumberFormatInfo.InvariantInfo) +
                            "Y" + s1.M.Y.ToString("F1", NumberFormatInfo.InvariantInfo) +
                            "Z" + s1.M.Z.ToString("F1", NumberFormatInfo.InvariantInfo) +
                            "U" + s1.A.X.ToString("F1", NumberFormatInfo.InvariantInfo) +
                            "V" + s1.A.Y.ToString("F1", NumberFormatInfo.InvariantInfo) +
                            "W" + s1.A.Z.ToString("F1", NumberFormatInfo.InvariantInfo);
                        file.WriteLine(line);

                    }
                }

                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one sample per line as six space-separated values with one decimal, magnetometer
        /// then accelerometer. File.CreateText overwrites an existing file;
        /// LoadRawMagAccDataFromFile reads this layout back.
        /// </summary>
        public bool SaveRawMagAccDataToFile(string filePath)
        {
            try
            {
                using StreamWriter file = File.CreateText(filePath);

                for (int i = 0; i < RawData.Count; i++)
                {
                    CalSample s1 = RawData[i];
                    string line = s1.M.X.ToString("F1", NumberFormatInfo.InvariantInfo) + " " +
                        s1.M.Y.ToString("F1", NumberFormatInfo.InvariantInfo) + " " +
                        s1.M.Z.ToString("F1", NumberFormatInfo.InvariantInfo) + " " +
                        s1.A.X.ToString("F1", NumberFormatInfo.InvariantInfo) + " " +
                        s1.A.Y.ToString("F1", NumberFormatInfo.InvariantInfo) + " " +
                        s1.A.Z.ToString("F1", NumberFormatInfo.InvariantInfo);
                    file.WriteLine(line);
                }
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load raw acc and mag data from file, the file should only contain one
        /// 3 axis mag and 3 axis acc per line.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool LoadRawMagAccDataFromFile(string filePath)
        {
            try
            {
                // RawData is replaced before reading, so a load that fails partway leaves the
                // samples read up to that point. Only RawData is filled here; ComputeAll rebuilds
                // RawPoints and RawHpr from it.
                RawData = new List<CalSample>();
                using (StreamReader file = new StreamReader(filePath))
                {
                    while (!file.EndOfStream)
                    {
                        string line = file.ReadLine();
                        if (!String.IsNullOrEmpty(line))
                        {
                            // Splitting on single spaces means two spaces in a row give an empty
                            // token, which double.Parse rejects. Columns past the sixth are
                            // ignored. A non-empty line with fewer than six fields ends the load
                            // with false.
                            string[] values = line.Split(new char[] { ' ' });
                            if (values.Length < 6)
                                return false;
                            else
                            {
                                CalSample sample = new CalSample();
                                sample.M.X = double.Parse(values[0], NumberFormatInfo.InvariantInfo);
                                sample.M.Y = double.Parse(values[1], NumberFormatInfo.InvariantInfo);
                                sample.M.Z = double.Parse(values[2], NumberFormatInfo.InvariantInfo);
                                sample.A.X = double.Parse(values[3], NumberFormatInfo.InvariantInfo);
                                sample.A.Y = double.Parse(values[4], NumberFormatInfo.InvariantInfo);
                                sample.A.Z = double.Parse(values[5], NumberFormatInfo.InvariantInfo);
                                RawData.Add(sample);
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
                // Only IOException is caught here, so a FormatException from a bad number leaves
                // the method as an exception.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Save the raw hpr to a file taht can be used by a plotter 
        /// of the form heading, pitch, roll, tilt.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool SaveRawHprDataToFile(string filePath)
        {
            // One line per entry of RawHpr: heading, pitch, roll and tilt in degrees, two
            // decimals, comma separated.
            try
            {
                using StreamWriter file = File.CreateText(filePath);

                for (int i = 0; i < RawHpr.Count; i++)
                {
                    Hpr hpr = RawHpr[i];
                    string line = hpr.HeadingDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.PitchDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.RollDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.TiltDeg.ToString("F2", NumberFormatInfo.InvariantInfo);
                    file.WriteLine(line);
                }
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same layout as SaveRawHprDataToFile, but taken from CorrectedHpr, so it reflects the
        /// coefficients of the last ComputeCorrectedHpr(CalCoefficients) call.
        /// </summary>
        public bool SaveCorrectedHprDataToFile(string filePath)
        {
            try
            {
                using StreamWriter file = File.CreateText(filePath);

                for (int i = 0; i < CorrectedHpr.Count; i++)
                {
                    Hpr hpr = CorrectedHpr[i];
                    string line = hpr.HeadingDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.PitchDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.RollDeg.ToString("F2", NumberFormatInfo.InvariantInfo) + "," +
                        hpr.TiltDeg.ToString("F2", NumberFormatInfo.InvariantInfo);
                    file.WriteLine(line);
                }
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The alignment matrix for the heading data
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool SaveCompassAlignmentToFile(string filePath)
        {
            try
            {
                using StreamWriter file = File.CreateText(filePath);
                // All nine values go on one line, row-major, with four decimals and a trailing
                // space, which is the layout LoadCompassAligmentFromTextFile expects.
                string line = "";
                for (int i = 0; i < CompSetup.AlignmentMatrix.GetLength(0); i++)
                {
                    for (int j = 0; j < CompSetup.AlignmentMatrix.GetLength(1); j++)
                    {
                        line += CompSetup.AlignmentMatrix[i, j].ToString("F4", NumberFormatInfo.InvariantInfo) + " ";
                    }
                }
                file.Write(line);
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reload the compass align matrix previously saved to a file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool LoadCompassAligmentFromTextFile(string filePath)
        {
            try
            {
                using StreamReader file = File.OpenText(filePath);
                string a1 = file.ReadLine();
                if (a1 == null)
                    return false;
                // The trailing space written by SaveCompassAlignmentToFile yields a tenth, empty
                // token, so the test is for at least nine values. The matrix is written in place
                // row by row and nothing is recomputed. ChangeAlignmentAndRecomputeResults is the
                // path that also refreshes derived results.
                string[] values = a1.Split(new char[] { ' ' });
                if (values.Length < 9) { return false; }
                int k = 0;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        CompSetup.AlignmentMatrix[i, j] = double.Parse(values[k], NumberFormatInfo.InvariantInfo);
                        k++;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Save the compass calibration coeficents to a text file.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool SaveCompassCoefficientsToFile(string filePath)
        {
            try
            {
                using StreamWriter file = File.CreateText(filePath);
                // Four lines are written: rotation matrix row-major, the flat Rs soft-iron matrix,
                // hard-iron offsets with two decimals, then soft-iron scales with four decimals.
                // Because of the rounding, a reload gives close but not identical coefficients.
                string line1 = "";
                string line2 = "";
                string line3 = MasterPass.Coefs.HardIronOffsets.X.ToString("F2", NumberFormatInfo.InvariantInfo) + " " +
                    MasterPass.Coefs.HardIronOffsets.Y.ToString("F2", NumberFormatInfo.InvariantInfo) + " " +
                    MasterPass.Coefs.HardIronOffsets.Z.ToString("F2", NumberFormatInfo.InvariantInfo);
                string line4 = MasterPass.Coefs.SoftIronScales.X.ToString("F4", NumberFormatInfo.InvariantInfo) + " " +
                    MasterPass.Coefs.SoftIronScales.Y.ToString("F4", NumberFormatInfo.InvariantInfo) + " " +
                    MasterPass.Coefs.SoftIronScales.Z.ToString("F4", NumberFormatInfo.InvariantInfo);
                int k = 0;
                for (int i = 0; i < MasterPass.Coefs.RotationMatrix.GetLength(0); i++)
                {
                    for (int j = 0; j < MasterPass.Coefs.RotationMatrix.GetLength(1); j++)
                    {
                        line1 = line1 + MasterPass.Coefs.RotationMatrix[i, j].ToString("F4", NumberFormatInfo.InvariantInfo) + " ";
                        // k walks the flat nine-element Rs array in the same row-major order in
                        // which i and j walk the rotation matrix.
                        line2 = line2 + MasterPass.Coefs.RsSoftIronMatrix3X3[k].ToString("F4", NumberFormatInfo.InvariantInfo) + " ";
                        k++;
                    }
                }
                file.WriteLine(line1);
                file.WriteLine(line2);
                file.WriteLine(line3);
                file.WriteLine(line4);
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Read the calibration coefficients from a text file and put
        /// then in thr current masterpass structure.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public bool LoadCompassCoefficientsFromTextFile(string filePath)
        {
            try
            {
                using StreamReader file = File.OpenText(filePath);
                string a1 = file.ReadLine();
                string a2 = file.ReadLine();
                string a3 = file.ReadLine();
                string a4 = file.ReadLine();
                // All four lines must be present and non-empty. The first two need nine values and
                // the last two need three; otherwise the method returns false before changing
                // anything.
                if (String.IsNullOrEmpty(a1) || String.IsNullOrEmpty(a2) || String.IsNullOrEmpty(a3) || String.IsNullOrEmpty(a4))
                    return false;
                string[] A1 = a1.Split(new char[] { ' ' });
                string[] A2 = a2.Split(new char[] { ' ' });
                string[] A3 = a3.Split(new char[] { ' ' });
                string[] A4 = a4.Split(new char[] { ' ' });
                if (A1.Length < 9 || A2.Length < 9 || A3.Length < 3 || A4.Length < 3) { return false; }
                int k = 0;
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // Rs is read as stored rather than recomputed from the scales and
                        // rotation, so the file must carry consistent values.
                        MasterPass.Coefs.RotationMatrix[i, j] = double.Parse(A1[k], NumberFormatInfo.InvariantInfo);
                        MasterPass.Coefs.RsSoftIronMatrix3X3[k] = double.Parse(A2[k], NumberFormatInfo.InvariantInfo);
                        k++;
                    }
                }
                MasterPass.Coefs.HardIronOffsets.X = double.Parse(A3[0], NumberFormatInfo.InvariantInfo);
                MasterPass.Coefs.HardIronOffsets.Y = double.Parse(A3[1], NumberFormatInfo.InvariantInfo);
                MasterPass.Coefs.HardIronOffsets.Z = double.Parse(A3[2], NumberFormatInfo.InvariantInfo);
                MasterPass.Coefs.SoftIronScales.X = double.Parse(A4[0], NumberFormatInfo.InvariantInfo);
                MasterPass.Coefs.SoftIronScales.Y = double.Parse(A4[1], NumberFormatInfo.InvariantInfo);
                MasterPass.Coefs.SoftIronScales.Z = double.Parse(A4[2], NumberFormatInfo.InvariantInfo);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Rebuilds both coverage analyzers from CorrectedHpr, plotting pitch and roll against
        /// heading. Their tilt extents become pitch and roll bands on TiltScore, centred on each
        /// axis and sharing one width. It must run after ComputeCorrectedHpr(CalCoefficients),
        /// because CorrectedHpr is its only input.
        /// </summary>
        public void RunCoverageAnalyzer()
        {
            CoverageSetup setup = new CoverageSetup();
            setup.CellHeight = 0.0;          // single col
            setup.CellWidth = 20.0;         // 20 deg heading cells
            setup.MaxUndefinedVerticalStripInDegrees = 60;       // allow 60 deg above or below
            setup.MaxUndefinedHorizontalStripInDegrees = 80;     // allow 80 deg left or right
            // Fresh analyzers on each run, so points from an earlier run are not kept.
            CoverageAnalyzerPitch = new CoverageAnalyzer();
            CoverageAnalyzerRoll = new CoverageAnalyzer();
            // for pitch, pretend heading is "x" and "pitch" is "y"
            for (int i = 0; i < CorrectedHpr.Count; i++)
            {
                Hpr hpr = CorrectedHpr[i];
                this.CoverageAnalyzerPitch.AddPoint(hpr.HeadingDeg, hpr.PitchDeg);
                this.CoverageAnalyzerRoll.AddPoint(hpr.HeadingDeg, hpr.RollDeg);
            }
            this.CoverageAnalyzerPitch.Compute(setup);
            this.CoverageAnalyzerRoll.Compute(setup);

            CoverageMap map1 = this.CoverageAnalyzerPitch.GetMap();
            CoverageMap map2 = this.CoverageAnalyzerRoll.GetMap();
            // Example: pitch from -10 to 30 gives mean 10 and span 40; roll from -5 to 5 gives
            // mean 0 and span 10. The wider span, 40, is used for both, so the pitch band is
            // -10..30 and the roll band -20..20.
            double meanPitchDeg = (map1.Score.MaxTilt + map1.Score.MinTilt) / 2.0;
            double maxPitchDeltaDeg = map1.Score.MaxTilt - map1.Score.MinTilt;
            double meanRollDeg = (map2.Score.MaxTilt + map2.Score.MinTilt) / 2.0;
            double maxRollDeltaDeg = map2.Score.MaxTilt - map2.Score.MinTilt;
            double maxDeltaDeg = Math.Max(maxPitchDeltaDeg, maxRollDeltaDeg);
            // use max of both pitch and roll vals and center at mean
            this.TiltScore.PitchBandMinInDegrees = meanPitchDeg - maxDeltaDeg / 2.0;
            // Each band edge is clamped to the -90..90 degree range.
            if (this.TiltScore.PitchBandMinInDegrees < -90.0)
                this.TiltScore.PitchBandMinInDegrees = -90.0;
            this.TiltScore.PitchBandMaxInDegrees = meanPitchDeg + maxDeltaDeg / 2.0;
            if (this.TiltScore.PitchBandMaxInDegrees > 90.0)
                this.TiltScore.PitchBandMaxInDegrees = 90.0;
            this.TiltScore.RollBandMinInDegrees = meanRollDeg - maxDeltaDeg / 2.0;
            if (this.TiltScore.RollBandMinInDegrees < -90.0)
                this.TiltScore.RollBandMinInDegrees = -90.0;
            this.TiltScore.RollBandMaxInDegrees = meanRollDeg + maxDeltaDeg / 2.0;
            if (this.TiltScore.RollBandMaxInDegrees > 90.0)
                this.TiltScore.RollBandMaxInDegrees = 90.0;
        }

        /// <summary>
        /// Replaces RawData with a copy of samples and rebuilds RawPoints and the uncorrected
        /// RawHpr, one entry per sample in the same order. count only sets list capacities, and the
        /// loop runs over the copied samples. Headings use the current alignment matrix and system
        /// orientation, so CompSetup should be set before calling.
        /// </summary>
        public void AddRawData(List<CalSample> samples, Int32 count)
        {
            RawData.Clear();
            RawData.Capacity = count;
            RawData = new List<CalSample>(samples);
            RawHpr.Clear();
            RawHpr.Capacity = count;
            RawPoints.Clear();
            RawPoints.Capacity = count;

            Int32 N = RawData.Count;
            for (int i = 0; i < N; i++)
            {
                CalPoint m1 = samples[i].M;
                CalPoint a1 = samples[i].A;
                Hpr hpr = new Hpr();
                // Uncorrected magnetometer values go into the tilt-compensated heading; RawPoints
                // keeps just the magnetometer vector, which is what the fits use.
                CompassG2Math.ComputeHPR_withTilt(a1.X, a1.Y, a1.Z, m1.X, m1.Y, m1.Z,
                        CompSetup.AlignmentMatrix, (byte)CompSetup.SystemOrientation, ref hpr.HeadingDeg, ref hpr.PitchDeg, ref hpr.RollDeg, ref hpr.TiltDeg);
                RawHpr.Add(hpr);
                RawPoints.Add(m1);
            }
        }

        /// <summary>
        /// Main cal method for the compass that handles all auto cal processing
        /// </summary>
        /// <param name="calType"></param>
        /// <param name="nominalCellSizeDeg"></param>
        /// <param name="useMatrixPointTransformation"></param>
        public void ComputeAll(CalType calType, double nominalCellSizeDeg, bool useMatrixPointTransformation)
        {
            // Start time for CalibrationDuration and for the master pass RunTimeMs set at the end.
            DateTime startTime = DateTime.Now;
            ClearAll(false);   // retain raw data, clear all else
            // A fresh setup carries this run's type, cell size and transformation flag; it becomes
            // MasterPass.Setup below.
            MasterCalSetup = new CalSetup();
            MasterCalSetup.CalType = calType;
            MasterCalSetup.NominalCellSizeDeg = nominalCellSizeDeg;
            MasterCalSetup.UseMatrixPointTransformation = useMatrixPointTransformation;
            if (CompCheck == null)
                CompCheck = new CompassCheck();
            // Raw points and raw HPR are rebuilt from RawData, so raw data loaded by
            // LoadRawMagAccDataFromFile alone is enough input.
            RawPoints = new List<CalPoint>();
            RawHpr = new List<Hpr>();
            int N = RawData.Count;
            for (int i = 0; i < N; i++)
            {
                CalSample sample = RawData[i];
                RawPoints.Add(sample.M);
                Hpr hpr = new Hpr();
                CompassG2Math.ComputeHPR_withTilt(sample.A.X, sample.A.Y, sample.A.Z, sample.M.X, sample.M.Y, sample.M.Z,
                        CompSetup.AlignmentMatrix, (byte)CompSetup.SystemOrientation, ref hpr.HeadingDeg, ref hpr.PitchDeg, ref hpr.RollDeg, ref hpr.TiltDeg);
                RawHpr.Add(hpr);
            }
            CalPass bestPass = null;
            int autoCalMultiplier = 1;
            int autoBinMultiplier = 1;
            int copyPassMultiplier = 0;
            // A cell size within 0.001 of zero means no binning. A positive size adds one binned
            // pass per type. A negative size requests automatic cell sizes and adds one pass per
            // entry in autoBinSizesInDegrees.
            if (Math.Abs(MasterCalSetup.NominalCellSizeDeg) > 0.001)
            {
                if (this.MasterCalSetup.NominalCellSizeDeg >= 0.0)
                    autoBinMultiplier++;
                else
                    autoBinMultiplier += AUTO_BINS_COUNT;
            }
            if (MasterCalSetup.CalType == CalType.kCompassCal_Auto)
            {
                copyPassMultiplier = 1;
                autoCalMultiplier = AUTO_CAL_TYPES_COUNT;
            }
            // Example: Auto with a negative size gives bin multiplier 1 + 6 = 7 and type
            // multiplier 4, so 4 × 7 + 1 = 29, and the Auto/2.5D term adds 7 for 36. A 2D run with
            // a positive size expects 1 × 2 + 0 = 2.
            ExpectedNumberOfPasses = autoCalMultiplier * autoBinMultiplier + copyPassMultiplier;
            if (MasterCalSetup.CalType == CalType.kCompassCal_Auto || MasterCalSetup.CalType == CalType.kCompassCal_25D)
                ExpectedNumberOfPasses += autoBinMultiplier;

            // NEW compass auto-cal ["hard, 2d, 3d, 2.5D" + bins], else single cal "bins"
            bestPass = ComputePass(null, 0.0, this.MasterCalSetup.CalType);
            // in auto mode the uncalibrated pass competes as well
            if (this.MasterCalSetup.CalType == CalType.kCompassCal_Auto)
            {
                // A lower PassScore wins, and a tie keeps the fitted pass. The winner is copied
                // through the CalPass constructor rather than kept as the same object.
                CalPass zeroIronPass = ComputePass(null, 0.0, CalType.kCompassCal_NoCal);
                if (zeroIronPass.Statistics.PassScore < bestPass.Statistics.PassScore)
                    bestPass = new CalPass(zeroIronPass.Name, zeroIronPass.Setup, zeroIronPass.InputData, zeroIronPass.Coefs,
                                        zeroIronPass.CorrectedDataNoBins, zeroIronPass.CorrectedData, zeroIronPass.Statistics);
            }

            if (Math.Abs(MasterCalSetup.NominalCellSizeDeg) > 0.001)
            { // cell size set
                // The binned pass starts from bestPass: its coefficients decide which cell each
                // raw point falls into, and the cell means become the new fit input. It replaces
                // bestPass only when it scores lower.
                CalPass singleBinPass = ComputePass(bestPass, MasterCalSetup.NominalCellSizeDeg, this.MasterCalSetup.CalType);
                if (singleBinPass.Statistics.PassScore < bestPass.Statistics.PassScore)
                    bestPass = new CalPass(singleBinPass.Name, singleBinPass.Setup, singleBinPass.InputData, singleBinPass.Coefs,
                                        singleBinPass.CorrectedDataNoBins, singleBinPass.CorrectedData, singleBinPass.Statistics);
            }

            // The master pass takes the winner's name, coefficients and statistics, but this run's
            // setup and the full raw point list. It is then corrected and scored again against all
            // raw points.
            MasterPass.Name = bestPass.Name;
            MasterPass.Setup = this.MasterCalSetup;
            MasterPass.Coefs = new CalCoefficients(bestPass.Coefs.HardIronOffsets, bestPass.Coefs.SoftIronScales, bestPass.Coefs.RotationMatrix, bestPass.Coefs.RsSoftIronMatrix3X3);
            MasterPass.InputData = new List<CalPoint>(RawPoints);
            MasterPass.Statistics = bestPass.Statistics;
            ComputeCorrectedData(MasterPass);
            // Rescoring uses the winner's points per cell. ComputeMagneticErrorLine later
            // overwrites CalErrorInDegrees with the largest sector error.
            ComputeStatistics(MasterPass, bestPass.Statistics.AvgPointsPerCell);
            ComputeCorrectedHpr(MasterPass.Coefs);
            RunCoverageAnalyzer();
            // CompCheck was created above if it was missing, and it is pointed at this instance
            // before RecomputeAll.
            if (CompCheck != null) CompCheck.CompassCalibrationForCheck = this;
            CompCheck?.RecomputeAll();
            ComputeMagneticErrorLine();
            DateTime endTime = DateTime.Now;
            // Duration() keeps the span non-negative even if the clock moved backwards between the
            // two reads.
            CalibrationDuration = (endTime - startTime).Duration();
            MasterPass.Statistics.RunTimeMs = (int)((endTime - startTime).TotalMilliseconds);
        }

        public CalPass GetMasterPass()
        {
            return MasterPass;
        }

        /// <summary>
        /// Falls back to MasterPass when no pass has been computed, as after a file load.
        /// </summary>
        public CalPass GetLastPass()
        {
            if (Passes.Count == 0)
                return MasterPass;
            else
                return Passes.Last();
        }

        /// <summary>
        /// Short label used in pass names and messages; values not listed give an empty string.
        /// </summary>
        public static string CalTypeName(CalType calType)
        {
            switch (calType)
            {
                case CalType.kCompassCal_Auto: return "Auto";
                case CalType.kCompassCal_Hard: return "Hard";
                case CalType.kCompassCal_2D: return "2D";
                case CalType.kCompassCal_3D: return "3D";
                case CalType.kCompassCal_25D: return "2.5D";
                case CalType.kCompassCal_NoCal: return "ZERO";
                default: return "";
            }
        }

        /// <summary>
        /// Splits the first np points into coordinate arrays for the fitting routines; the arrays
        /// must hold at least np entries, and so must inputData.
        /// </summary>
        public static void COPY_MPOINTS_TO_M_ARRAYS(ref double[] mx, ref double[] my, ref double[] mz, int np, List<CalPoint> inputData)
        {
            for (int i = 0; i < np; i++)
            {
                CalPoint m = inputData[i];
                mx[i] = m.X;
                my[i] = m.Y;
                mz[i] = m.Z;
            }
        }

        /// <summary>
        /// Computes one candidate solution, or the best of several, and returns it. Auto recurses
        /// once per entry in autoCalTypes and keeps the lowest PassScore. A cell size below -0.5
        /// recurses once per automatic cell size. Anything else fits a single pass, and only that
        /// branch appends to Passes. Because Auto is tested first, Auto with a negative size
        /// reaches the cell-size sweep inside each type.
        /// </summary>
        public CalPass ComputePass(CalPass sourceDataPass, double nominalCellSizeInDegrres, CalType calTypeIn)
        {
            DateTime zeroTime = DateTime.Now;
            String sourceName = "Raw";
            if (sourceDataPass != null)
                sourceName = sourceDataPass.Name;

            if (calTypeIn == CalType.kCompassCal_Auto)
            {
                string message = "Compute: " + sourceName + " => (cal =" + CalTypeName(calTypeIn) + ", bins =" + nominalCellSizeInDegrres.ToString() + "°)";
                Messages.Add(message);
                CalPass pass1 = null;
                for (int i = 0; i < AUTO_CAL_TYPES_COUNT; i++)
                {
                    CalType type = autoCalTypes[i];
                    CalPass pass2 = ComputePass(sourceDataPass, nominalCellSizeInDegrres, type);
                    // The first result is taken unconditionally, and later ones replace it only on
                    // a strictly lower score. On a tie the earlier type in autoCalTypes order
                    // wins: Hard, 2D, 3D, 2.5D.
                    if (pass1 == null)
                        pass1 = new CalPass(pass2.Name, pass2.Setup, pass2.InputData, pass2.Coefs, pass2.CorrectedDataNoBins, pass2.CorrectedData, pass2.Statistics);
                    else
                    {
                        if (pass2.Statistics.PassScore < pass1.Statistics.PassScore)
                            pass1 = new CalPass(pass2.Name, pass2.Setup, pass2.InputData, pass2.Coefs, pass2.CorrectedDataNoBins, pass2.CorrectedData, pass2.Statistics);
                    }
                }
                if (pass1 != null)
                    Messages.Add("Auto-Mode(" + (DateTime.Now - zeroTime).TotalMilliseconds.ToString() + "ms): " + pass1.Name + "(better stdev)");
                return pass1;
            }
            else if (nominalCellSizeInDegrres < -0.5)
            { // auto bin size
                // The sweep still runs. Size 0 is computed first as the baseline, then each
                // further size competes on PassScore.
                Messages.Add("AUTO cell size not yet supported!");
                nominalCellSizeInDegrres = 0.0;
                CalPass pass1 = ComputePass(sourceDataPass, autoBinSizesInDegrees[0], calTypeIn);
                for (int i = 1; i < AUTO_BINS_COUNT; i++)
                {
                    Double binSize = autoBinSizesInDegrees[i];
                    if ((calTypeIn == CalType.kCompassCal_25D || calTypeIn == CalType.kCompassCal_2D) && binSize > MAX_25D_BIN_SIZE) continue;// for 2.5D, uniform sampling breaks more with cell size > 4.1 deg
                    CalPass pass2 = ComputePass(sourceDataPass, binSize, calTypeIn);
                    if (pass2.Statistics.PassScore < pass1.Statistics.PassScore)
                        pass1 = new CalPass(pass2.Name, pass2.Setup, pass2.InputData, pass2.Coefs, pass2.CorrectedDataNoBins, pass2.CorrectedData, pass2.Statistics);
                }
                if (pass1 != null)
                    Messages.Add("Auto-Cell(" + (DateTime.Now - zeroTime).TotalMilliseconds.ToString() + "ms): " + pass1.Name + "(better stdev)");
                return pass1;
            }
            else
            { // specific cal type & cell size
                // np is the number of passes so far, so names count up as Pass 0, Pass 1 and so on
                // across the whole run, nested passes included.
                Int32 np = Passes.Count;
                CalPass pass = new CalPass();
                pass.Setup.NominalCellSizeDeg = nominalCellSizeInDegrres;
                pass.Setup.CalType = calTypeIn;
                // With a source pass, raw points are binned using its coefficients. With no source
                // pass, or a cell size near zero inside BinRawData, the fit uses every raw point.
                if (sourceDataPass != null)
                {
                    List<CalPoint> sourcePoints = sourceDataPass.InputData;
                    BinRawData(sourceDataPass.Coefs, nominalCellSizeInDegrres, ref sourcePoints);
                    pass.InputData = new List<CalPoint>(sourcePoints);
                }
                else
                {
                    pass.InputData = new List<CalPoint>(RawPoints);
                }
                // Points per cell compares all raw points with the fit input: 600 raw points
                // binned into 150 cells give 4.0, and unbinned input gives 1.0. With no raw points
                // the division is 0/0 and gives NaN.
                double ppc = (double)RawPoints.Count / pass.InputData.Count;
                pass.Statistics.AvgPointsPerCell = ppc;
                // Example name: Pass 3(2D,bins=150 x 2.00° x 4.0p).
                pass.Name = "Pass " + np.ToString() +
                    "(" + CalTypeName(calTypeIn) + ",bins=" + pass.InputData.Count.ToString(NumberFormatInfo.InvariantInfo) + " x " +
                    nominalCellSizeInDegrres.ToString("F2", NumberFormatInfo.InvariantInfo) + "° x " +
                    ppc.ToString("F1", NumberFormatInfo.InvariantInfo) + "p)";
                Messages.Add("Compute: " + sourceName + " => " + pass.Name);

                Int32 N = pass.InputData.Count;
                double[] mx = new double[N];
                double[] my = new double[N];
                double[] mz = new double[N];

                COPY_MPOINTS_TO_M_ARRAYS(ref mx, ref my, ref mz, N, pass.InputData);
                // Reset supplies default coefficients first, so any field a branch leaves unset
                // keeps its reset value; the hard-iron branch, for instance, sets no rotation.
                pass.Coefs.Reset();
                // With no points there is nothing to fit, so the pass gets the identity
                // correction: zero offsets and unit scales, the same as the NoCal type.
                if (calTypeIn == CalType.kCompassCal_NoCal || N == 0)
                {
                    pass.Coefs.HardIronOffsets.X = 0.0;
                    pass.Coefs.HardIronOffsets.Y = 0.0;
                    pass.Coefs.HardIronOffsets.Z = 0.0;
                    pass.Coefs.SoftIronScales.X = 1.0;
                    pass.Coefs.SoftIronScales.Y = 1.0;
                    pass.Coefs.SoftIronScales.Z = 1.0;
                }
                else if (calTypeIn == CalType.kCompassCal_2D)
                {
                    double[,] coefsOut = new double[3, 2];
                    double[,] rotMatOut = new double[3, 3];
                    double[] offsets = new double[3];
                    // Fit results come back in coefsOut as one row per axis, with column 0 the
                    // hard-iron offset and column 1 the soft-iron scale; every branch reads this
                    // same layout.
                    CompassFlatCal.Ellipsoid2DFit(mx, my, mz, N, offsets, ref coefsOut, ref rotMatOut, false);
                    pass.Coefs.HardIronOffsets.X = coefsOut[0, 0];
                    pass.Coefs.HardIronOffsets.Y = coefsOut[1, 0];
                    pass.Coefs.HardIronOffsets.Z = coefsOut[2, 0];
                    pass.Coefs.SoftIronScales.X = coefsOut[0, 1];
                    pass.Coefs.SoftIronScales.Y = coefsOut[1, 1];
                    pass.Coefs.SoftIronScales.Z = coefsOut[2, 1];
                    // A NaN Y scale becomes 1.0 before the range check below, so only a NaN X or Z
                    // scale can reject this pass on that ground.
                    if (double.IsNaN(pass.Coefs.SoftIronScales.Y))
                    {
                        pass.Coefs.SoftIronScales.Y = 1.0;
                    }
                    pass.Coefs.RotationMatrix = new double[,] { { rotMatOut[0, 0], rotMatOut[0, 1], rotMatOut[0, 2] },
                                                        { rotMatOut[1, 0], rotMatOut[1, 1], rotMatOut[1, 2] },
                                                        { rotMatOut[2, 0], rotMatOut[2, 1], rotMatOut[2, 2] } };
                } // end 2D cal case
                else if (calTypeIn == CalType.kCompassCal_25D)
                {
                    double[,] coefsOut = new double[3, 2];
                    double[,] rotMatOut = new double[3, 3];
                    double[] offsets = new double[3];

                    // 2.5D first runs a hard-iron pass on the same input, which is also added to
                    // Passes, to obtain a centre. That centre is used only if its 3-bin stdev is
                    // under 100 percent; otherwise offsets stay zero.
                    CalPass hardPass = ComputePass(sourceDataPass, nominalCellSizeInDegrres, CalType.kCompassCal_Hard);
                    if (hardPass.Statistics.StdevMagnitudePercentBins3 < 100.0)
                    {
                        offsets[0] = -hardPass.Coefs.HardIronOffsets.X;
                        offsets[1] = -hardPass.Coefs.HardIronOffsets.Y;
                        offsets[2] = -hardPass.Coefs.HardIronOffsets.Z;
                    }
                    // hardOffsets is the hard-iron centre, or zero when that centre was rejected;
                    // it is used only for the distance message below.
                    CalPoint hardOffsets = new CalPoint { X = -offsets[0], Y = -offsets[1], Z = -offsets[2]};
                    double deltaAngle = 0.0;
                    double[,] defaultRotationMat = new double[3, 3];
                    // The plane fit receives mx, my and mz by ref and may rewrite them. The
                    // ellipse fit that follows sees only the X and Y arrays.
                    CompassFlatCal.Fit2dPlaneAndRotateAroundCenter(
                        ref mx, ref my, ref mz, N, offsets, ref deltaAngle, ref defaultRotationMat);
                    CompassFlatCal.FitEllipse2d(mx, my, N, offsets, defaultRotationMat, ref coefsOut, ref rotMatOut);
                    CalPoint verticalOffsets = new CalPoint { X = coefsOut[0, 0], Y = coefsOut[1, 0], Z = coefsOut[2, 0] };
                    pass.Coefs.HardIronOffsets.X = coefsOut[0, 0];
                    pass.Coefs.HardIronOffsets.Y = coefsOut[1, 0];
                    pass.Coefs.HardIronOffsets.Z = coefsOut[2, 0];
                    pass.Coefs.SoftIronScales.X = coefsOut[0, 1];
                    pass.Coefs.SoftIronScales.Y = coefsOut[1, 1];
                    pass.Coefs.SoftIronScales.Z = coefsOut[2, 1];
                    pass.Coefs.RotationMatrix = new double[,] { { rotMatOut[0, 0], rotMatOut[0, 1], rotMatOut[0, 2] },
                                                        { rotMatOut[1, 0], rotMatOut[1, 1], rotMatOut[1, 2] },
                                                        { rotMatOut[2, 0], rotMatOut[2, 1], rotMatOut[2, 2] } };
                    // Reports how far the 2.5D centre lies from the hard-iron centre, as a
                    // diagnostic only.
                    Messages.Add("E2DF: center distance=" + (hardOffsets-verticalOffsets).Magnitude().ToString());
                } // 2.5D Case
                else if (calTypeIn == CalType.kCompassCal_3D)
                {
                    double[,] coefsOut = new double[3, 2];
                    double[,] rotMatOut = new double[3, 3];
                    // Full ellipsoid fit over all three axes, read back with the same coefsOut
                    // layout and rotation matrix as the 2D case.
                    CompassFlatCal.EllipsoidFit(EllipsoidFitType.kEllipsoidFit_Ellipsoid, mx, my, mz, N, ref coefsOut, ref rotMatOut);
                    pass.Coefs.HardIronOffsets.X = coefsOut[0, 0];
                    pass.Coefs.HardIronOffsets.Y = coefsOut[1, 0];
                    pass.Coefs.HardIronOffsets.Z = coefsOut[2, 0];
                    pass.Coefs.SoftIronScales.X = coefsOut[0, 1];
                    pass.Coefs.SoftIronScales.Y = coefsOut[1, 1];
                    pass.Coefs.SoftIronScales.Z = coefsOut[2, 1];
                    pass.Coefs.RotationMatrix = new double[,] { { rotMatOut[0, 0], rotMatOut[0, 1], rotMatOut[0, 2] },
                                                        { rotMatOut[1, 0], rotMatOut[1, 1], rotMatOut[1, 2] },
                                                        { rotMatOut[2, 0], rotMatOut[2, 1], rotMatOut[2, 2] } };
                } // 3D case
                else
                { // l_hard_iron
                    double[,] coefsOut = new double[3, 2];
                    // Offsets and scales only; RotationMatrix keeps its value from Reset.
                    CompassG2Math.Compute_Hard_Iron_Calibration_Coeffs_V2(mx, my, mz, N, ref coefsOut);
                    pass.Coefs.HardIronOffsets.X = coefsOut[0, 0];
                    pass.Coefs.HardIronOffsets.Y = coefsOut[1, 0];
                    pass.Coefs.HardIronOffsets.Z = coefsOut[2, 0];
                    pass.Coefs.SoftIronScales.X = coefsOut[0, 1];
                    pass.Coefs.SoftIronScales.Y = coefsOut[1, 1];
                    pass.Coefs.SoftIronScales.Z = coefsOut[2, 1];
                } // hard iron case

                // Rs is computed on a copy, and the pass then gets new coefficients built from it,
                // so the fitted values and the Rs matrix agree before scoring.
                CalCoefficients copyPassCoef = new CalCoefficients(pass.Coefs.HardIronOffsets, pass.Coefs.SoftIronScales, pass.Coefs.RotationMatrix, pass.Coefs.RsSoftIronMatrix3X3);
                ComputeRsCoefficients(ref copyPassCoef);
                pass.Coefs = new CalCoefficients(copyPassCoef.HardIronOffsets, copyPassCoef.SoftIronScales, copyPassCoef.RotationMatrix, copyPassCoef.RsSoftIronMatrix3X3);
                // Fits whose scale product is NaN or lies outside 0.5..3.0 are rejected. Example:
                // scales 1.2, 1.1 and 0.9 give 1.188 and pass; 0.5, 0.5 and 1.0 give 0.25 and
                // fail.
                double mul = pass.Coefs.SoftIronScales.X * pass.Coefs.SoftIronScales.Y * pass.Coefs.SoftIronScales.Z;
                if (double.IsNaN(pass.Coefs.SoftIronScales.X) || double.IsNaN(pass.Coefs.SoftIronScales.Y) || double.IsNaN(pass.Coefs.SoftIronScales.Z) ||
                    double.IsNaN(mul) || mul < 0.5 || mul > 3.0)
                { // out of error range
                    // A rejected pass is reset to default coefficients and scored. Every stdev and
                    // the score are then forced to 1000, so it loses to any pass scoring under
                    // 1000.
                    pass.Coefs.Reset();
                    ComputeCorrectedData(pass);
                    ComputeStatistics(pass, 1.0);
                    pass.Statistics.StdevMagnitudePercentBins0 = 1000;
                    pass.Statistics.StdevMagnitudePercentBins3 = 1000;
                    pass.Statistics.StdevMagnitudePercentBins6 = 1000;
                    pass.Statistics.StdevMagnitudePercentBins10 = 1000;
                    pass.Statistics.PassScore = 1000;
                }
                else
                {
                    ComputeCorrectedData(pass);
                    ComputeStatistics(pass, ppc);
                }
                // Runtime includes any nested hard-iron pass computed for 2.5D.
                pass.Statistics.RunTimeMs = (int)((DateTime.Now - zeroTime).TotalMilliseconds);
                Messages.Add("Stats(" + pass.Statistics.RunTimeMs.ToString() + "ms): meanMag=" + pass.Statistics.MeanMagnitude.ToString("F2", NumberFormatInfo.InvariantInfo) + ", " + pass.Statistics.ScoreString);
                // A new CalPass object is stored, so the history entry and the returned pass are
                // separate objects.
                Passes.Add(new CalPass(pass.Name, pass.Setup, pass.InputData, pass.Coefs, pass.CorrectedDataNoBins, pass.CorrectedData, pass.Statistics)); // track ALL passes
                return pass;
            }
        }

        /// <summary>
        /// Shifts each point by hardIronOffset, sets Z to zero, scales by magRaw / magPlanar and
        /// writes the result back into the arrays. A point whose X and Y are both zero after the
        /// shift has a magPlanar of zero, and the division gives a non-finite factor.
        /// </summary>
        public void ProjectPointsHorizontal(ref double[] mx, ref double[] my, ref double[] mz, int np, CalPoint hardIronOffset)
        {
            for (int i = 0; i < np; i++)
            {
                CalPoint m = new CalPoint { X = mx[i], Y = my[i], Z = mz[i] } + hardIronOffset;
                CalPoint p2 = m;
                p2.Z = 0.0;
                double magPlanar = p2.Magnitude();
                double magRaw = m.Magnitude();
                p2 *= magRaw / magPlanar;
                mx[i] = p2.X; my[i] = p2.Y; mz[i] = p2.Z;
            }
        }

        /// <summary>
        /// Corrects the pass's own input, which may be binned cell means, into CorrectedData, and
        /// every raw point into CorrectedDataNoBins, both with pass.Coefs. Both lists are appended
        /// to and not cleared, so they should be empty on entry. ComputeStatistics reads the pair
        /// afterwards.
        /// </summary>
        public void ComputeCorrectedData(CalPass pass)
        {
            int N = pass.InputData.Count;
            CalCoefficients coefs = pass.Coefs;
            for (int i = 0; i < N; i++)
            {
                CalPoint p1 = pass.InputData[i];
                CalPoint p2 = new CalPoint().CorrectRawPoint(p1, coefs);
                pass.CorrectedData.Add(p2);
            }
            N = RawPoints.Count;
            for (int i = 0; i < N; i++)
            {
                CalPoint p1 = RawPoints[i];
                CalPoint p2 = new CalPoint().CorrectRawPoint(p1, coefs);
                pass.CorrectedDataNoBins.Add(p2);
            }
        }

        /// <summary>
        /// Sets all four binned stdev fields to one value; used both as a reset and as a penalty.
        /// </summary>
        public static void ASSIGN_ALL_STDEVS(CalStatistics calStats, double val)
        {
            calStats.StdevMagnitudePercentBins0 = val;
            calStats.StdevMagnitudePercentBins3 = val;
            calStats.StdevMagnitudePercentBins6 = val;
            calStats.StdevMagnitudePercentBins10 = val;
        }

        /// <summary>
        /// Scores a pass by how constant the corrected field magnitude is. The percent stdevs over
        /// 0, 3, 6 and 10 bins come from the unbinned corrected points, and PassScore is their
        /// weighted sum with weights adding up to 1. Lower is better everywhere in the selection
        /// code. Example: stdevs 1, 2, 3 and 4 give 0.15 + 0.7 + 0.9 + 0.8 = 2.55.
        /// </summary>
        public void ComputeStatistics(CalPass pass, double avgPointsPerCell)
        {
            ASSIGN_ALL_STDEVS(pass.Statistics, 0.0);
            CalStatistics calStats = pass.Statistics;
            calStats.SampleCount = RawData.Count;
            // The returned value is written to all four fields, but the four binned results
            // computed next replace it. The MeanMagnitude read below comes from calStats after
            // these calls.
            double mean = calStats.ComputeMeanAndStdevPercent(pass.CorrectedData);
            ASSIGN_ALL_STDEVS(pass.Statistics, mean);
            calStats.StdevMagnitudePercentBins0 = calStats.ComputeBinnedStdevPercent(pass.CorrectedDataNoBins, 0);
            calStats.StdevMagnitudePercentBins3 = calStats.ComputeBinnedStdevPercent(pass.CorrectedDataNoBins, 3);
            calStats.StdevMagnitudePercentBins6 = calStats.ComputeBinnedStdevPercent(pass.CorrectedDataNoBins, 6);
            calStats.StdevMagnitudePercentBins10 = calStats.ComputeBinnedStdevPercent(pass.CorrectedDataNoBins, 10);
            // These magnitude checks are not exclusive and run in order, so the last matching one
            // decides. A mean of 12000 adds (12000 - 10000) / 5000 = 0.4 to each stdev. 16000 sets
            // them to 500 and then adds 1.2. 70000 sets 1000, then 500, then adds 12, ending at
            // 512.
            if (calStats.MeanMagnitude > 65536.0)
            {
                ASSIGN_ALL_STDEVS(pass.Statistics, 1000.0);
            }
            if (calStats.MeanMagnitude > 15000.0)
            {
                ASSIGN_ALL_STDEVS(pass.Statistics, 500.0);
            }
            if (calStats.MeanMagnitude > 10000.0)
            { // calibration error - add a magic number percent
                double deltaRange = 5000.0;
                double deltaPct = (calStats.MeanMagnitude - 10000.0) / deltaRange;
                calStats.StdevMagnitudePercentBins0 = calStats.StdevMagnitudePercentBins0 + deltaPct;
                calStats.StdevMagnitudePercentBins3 = calStats.StdevMagnitudePercentBins3 + deltaPct;
                calStats.StdevMagnitudePercentBins6 = calStats.StdevMagnitudePercentBins6 + deltaPct;
                calStats.StdevMagnitudePercentBins10 = calStats.StdevMagnitudePercentBins10 + deltaPct;
            }
            // The clamp affects only the stored value and the score text; PassScore does not use
            // avgPointsPerCell.
            if (avgPointsPerCell < 1.0) avgPointsPerCell = 1.0;

            // weighted scoring using percentage standard deviations
            double totalScore = 0.0;
            totalScore += 0.15 * calStats.StdevMagnitudePercentBins0;
            totalScore += 0.35 * calStats.StdevMagnitudePercentBins3;
            totalScore += 0.3 * calStats.StdevMagnitudePercentBins6;
            totalScore += 0.2 * calStats.StdevMagnitudePercentBins10;
            calStats.PassScore = totalScore;

            calStats.ScoreString = "std(0,3,6,10)=" + calStats.StdevMagnitudePercentBins0.ToString("F3", NumberFormatInfo.InvariantInfo) + "," +
                calStats.StdevMagnitudePercentBins3.ToString("F3", NumberFormatInfo.InvariantInfo) + ","
                + calStats.StdevMagnitudePercentBins6.ToString("F3", NumberFormatInfo.InvariantInfo) + ","
                + calStats.StdevMagnitudePercentBins10.ToString("F3", NumberFormatInfo.InvariantInfo) + ", ppc="
                + avgPointsPerCell.ToString("F1", NumberFormatInfo.InvariantInfo) +
                " score=" + totalScore.ToString("F3", NumberFormatInfo.InvariantInfo);
            calStats.AvgPointsPerCell = avgPointsPerCell;
            // Converts the 6-bin percent spread to an angle, with 57.29577951 degrees per radian:
            // a 1 percent stdev gives atan(0.01) ≈ 0.573 degrees. ComputeAll and the file load
            // later call ComputeMagneticErrorLine, which replaces this value for the master pass.
            calStats.CalErrorInDegrees = Math.Atan(calStats.StdevMagnitudePercentBins6 / 100.0) * 57.29577951;
        }

        /// <summary>
        /// Groups the pass's already corrected points into cells of the given size, takes each
        /// cell's mean, and maps the means back to raw space with the pass coefficients into
        /// rawCellPoints. Because it reads pass.CorrectedData, ComputeCorrectedData must have run
        /// first.
        /// </summary>
        public void BinData(CalPass pass, double nominalCellSizeInDegrees, ref List<CalPoint> rawCellPoints)
        {
            CalMap map = new CalMap(nominalCellSizeInDegrees);
            List<CalPoint> calCorrPoints = pass.CorrectedData;
            Int32 N = calCorrPoints.Count;
            for (int i = 0; i < N; i++)
            {
                CalPoint m = calCorrPoints[i];
                map.AddPoint(m);
            }
            map.GetCellMeanPoints(rawCellPoints);
            CalCoefficients c1 = pass.Coefs;
            N = rawCellPoints.Count;
            for (int i = 0; i < N; i++)
            {
                rawCellPoints[i] = new CalPoint().GetRawPointFromCorrectedPoint(rawCellPoints[i], c1);
            }
        }

        /// <summary>
        /// Corrects every raw point with coefs and averages the results per cell in corrected
        /// space, then maps each mean back to raw space. The fit therefore sees one raw-space point
        /// per occupied cell.
        /// </summary>
        public void BinRawData(CalCoefficients coefs, double nominalCellSizeInDegrees, ref List<CalPoint> rawCellPoints)
        {
            // A size within 0.001 of zero replaces rawCellPoints with a copy of all raw points,
            // which is why the parameter is passed by ref.
            if (Math.Abs(nominalCellSizeInDegrees) < 0.001)
            { // special keyword case, means dont bin just copy
                rawCellPoints = new List<CalPoint>(RawPoints);
                return;
            }
            CalMap map = new CalMap(nominalCellSizeInDegrees);
            Int32 N = RawPoints.Count;
            for (int i = 0; i < N; i++)
            {
                CalPoint m = RawPoints[i];
                CalPoint correctedPoint = new CalPoint().CorrectRawPoint(m, coefs);
                map.AddPoint(correctedPoint);
            }
            map.GetCellMeanPoints(rawCellPoints);
            N = rawCellPoints.Count;
            for (int i = 0; i < N; i++)
            {
                rawCellPoints[i] = new CalPoint().GetRawPointFromCorrectedPoint(rawCellPoints[i], coefs);
            }
        }

        // Given a raw point + pertinent gravity data compute the heading, pitch, roll via the calibration data.
        public void ComputeCorrectedHpr(CalSample rawData, ref Hpr hpr)
        {
            // Corrects through the master pass's flat Rs matrix, not through CalCoefficients, so
            // RsSoftIronMatrix3X3 must be current.
            CalPoint m2 = CorrectRawPoint_ThruRsMatrix(rawData.M, this.MasterPass.Coefs.HardIronOffsets, this.MasterPass.Coefs.RsSoftIronMatrix3X3);
            CalPoint a1 = rawData.A;
            CompassG2Math.ComputeHPR_withTilt(a1.X, a1.Y, a1.Z, m2.X, m2.Y, m2.Z,
                CompSetup.AlignmentMatrix, (byte)CompSetup.SystemOrientation, ref hpr.HeadingDeg, ref hpr.PitchDeg, ref hpr.RollDeg, ref hpr.TiltDeg);
        }
        // Same as above, also returns the strength of the corrected magnetic field
        public void ComputeCorrectedHpr(CalSample rawData, ref Hpr hpr, out double magneticStrength)
        {
            // magneticStrength is the length of the Rs-corrected vector, taken before the
            // alignment and tilt step.
            CalPoint m2 = CorrectRawPoint_ThruRsMatrix(rawData.M, MasterPass.Coefs.HardIronOffsets, MasterPass.Coefs.RsSoftIronMatrix3X3);
            CalPoint a1 = rawData.A;
            magneticStrength = m2.Magnitude();
            CompassG2Math.ComputeHPR_withTilt(a1.X, a1.Y, a1.Z, m2.X, m2.Y, m2.Z,
                CompSetup.AlignmentMatrix, (byte)CompSetup.SystemOrientation, ref hpr.HeadingDeg, ref hpr.PitchDeg, ref hpr.RollDeg, ref hpr.TiltDeg);
        }
        // Correct every raw point with the given coefficients and compute its hpr.
        // Stores in the CorrectedHpr list for further processing
        public void ComputeCorrectedHpr(CalCoefficients coefs)
        {
            // Clears first, then appends one entry per RawData sample, keeping the index match
            // with RawData that ComputeMagneticErrorLine relies on.
            CorrectedHpr.Clear();
            for (int i = 0; i < this.RawData.Count; i++)
            {
                // Uses CalPoint.CorrectRawPoint with the given coefficients, a different route
                // from the Rs-matrix overloads above.
                CalPoint m2 = new CalPoint().CorrectRawPoint(RawData[i].M, coefs);
                CalPoint a1 = RawData[i].A;
                Hpr hpr = new Hpr();
                CompassG2Math.ComputeHPR_withTilt(a1.X, a1.Y, a1.Z, m2.X, m2.Y, m2.Z,
                        CompSetup.AlignmentMatrix, (byte)CompSetup.SystemOrientation, ref hpr.HeadingDeg, ref hpr.PitchDeg, ref hpr.RollDeg, ref hpr.TiltDeg);
                CorrectedHpr.Add(hpr);
            }
        }

        /// <summary>
        /// Returns Rs × (raw + offsets). Offsets are added, not subtracted, and the flat nine-value
        /// array is read row-major into the first three columns of a 3×4 matrix whose fourth, bias,
        /// column is zero. Example: identity Rs, raw (10, 20, 30) and offsets (-10, 0, 5) give (0,
        /// 20, 35).
        /// </summary>
        public CalPoint CorrectRawPoint_ThruRsMatrix(CalPoint rawPoint, CalPoint hardIronOffsets, double[] rsSoftIronMatrix3X3)
        {
            double[,] tempCalAppliedMatrix = new double[3, 4];
            double[] tempRaw3x1 = new double[3];
            double[] tempCorrected3x1 = new double[3];

            tempCalAppliedMatrix[0, 3] = 0.0;
            tempCalAppliedMatrix[1, 3] = 0.0;
            tempCalAppliedMatrix[2, 3] = 0.0;
            for (int ii = 0; ii < 3; ii++)
            {
                for (int jj = 0; jj < 3; jj++)
                {
                    tempCalAppliedMatrix[ii, jj] = rsSoftIronMatrix3X3[ii * 3 + jj];
                }
            }


            tempRaw3x1[0] = rawPoint.X + hardIronOffsets.X;
            tempRaw3x1[1] = rawPoint.Y + hardIronOffsets.Y;
            tempRaw3x1[2] = rawPoint.Z + hardIronOffsets.Z;

            ApplyCalibrationRS(tempRaw3x1, tempCalAppliedMatrix, ref tempCorrected3x1);

            return new CalPoint { X = tempCorrected3x1[0], Y = tempCorrected3x1[1], Z = tempCorrected3x1[2] };

        }

        /// <summary>
        /// Update calibration data for a raw point to a corrected point.
        /// </summary>
        /// <param name="rawData"></param>
        /// <param name="calMatrix"></param>
        /// <param name="correctedData"></param>
        public void ApplyCalibrationRS(double[] rawData, double[,] calMatrix, ref double[] correctedData)
        {
            // uncorrected matrix A and B. A is coefficients, B is the constants
            for (int ii = 0; ii < 3; ii++)
            {
                double sum0 = calMatrix[ii, 3];// this is the bias vector
                // Each output component is the bias plus the dot product of row ii with the input;
                // correctedData must already hold three elements.
                for (int jj = 0; jj < 3; jj++)
                {
                    sum0 += calMatrix[ii, jj] * rawData[jj];
                }
                correctedData[ii] = sum0;
            }
        }

        /// <summary>
        /// Resets derived results: passes, corrected HPR, the master setup and pass, messages and
        /// check results. With includingRawData it also resets CompSetup, the raw lists and the
        /// check points. If Passes is null nothing is cleared.
        /// </summary>
        public void ClearAll(bool includingRawData)
        {
            if (Passes == null) return;
            Passes.Clear();
            CorrectedHpr.Clear();
            MasterCalSetup.Reset();
            MasterPass.Reset();
            Messages.Clear();
            CompCheck?.ResetResults();
            if (includingRawData)
            {
                CompSetup.Reset();
                RawData.Clear();
                RawPoints.Clear();
                RawHpr.Clear();
                CompCheck?.ResetPoints();
            }
        }

        /// <summary>
        /// Fills the sectors strictly between two computed indices along a straight line. Indices
        /// may run past 35 and are wrapped with % 36, and goodIndex2 must be greater than
        /// goodIndex1. Example: index 34 holds 2 and index 38 (sector 2) holds 6, so delta is (6 -
        /// 2) / 4 = 1 and sectors 35, 0 and 1 get 3, 4 and 5.
        /// </summary>
        public void InterpolateCheckPoints(ref CheckPlotPolyLine pline, int goodIndex1, int goodIndex2)
        {
            CheckPlotPoint goodPoint1 = pline.CheckPlotPolyLineList[goodIndex1 % 36];
            CheckPlotPoint goodPoint2 = pline.CheckPlotPolyLineList[goodIndex2 % 36];
            double val1 = goodPoint1.ErrorInDegrees;
            double delta = (goodPoint2.ErrorInDegrees - val1) / (goodIndex2 - goodIndex1);
            for (int ii = goodIndex1 + 1; ii < goodIndex2; ii++)
            {
                pline.CheckPlotPolyLineList[ii % 36].ErrorInDegrees = val1 + delta * (ii - goodIndex1);
            }
        }

        /// <summary>
        /// Computes the magnetic error line between 0 and 360 degrees.
        /// The circle is broken into 36 sectors of 10 degrees, each split into 8 pitch
        /// strips of 5 degrees.  Every corrected point whose pitch and roll fall inside
        /// the strips adds its field strength error (in percent of the mean magnitude)
        /// to its cell.  Each sector is the weighted average of its strips, with the
        /// strips closest to level weighted the most.  Sectors without points are
        /// interpolated from their computed neighbours.
        /// </summary>
        public void ComputeMagneticErrorLine()
        {
            List<List<ErrorCell>> errorCellSectorTiltMap = new List<List<ErrorCell>>();
            for (int sectorCountIndex = 0; sectorCountIndex < 36; sectorCountIndex++)
            {// there are 36 10 degree sections in 360 degrees
                errorCellSectorTiltMap.Add(new List<ErrorCell>());
            }
            foreach (List<ErrorCell> innerList in errorCellSectorTiltMap)
            {// add 8 pitch tilt strips to extend the grid above and below, each strip
                // is 5 degrees of pitch
                for (int strip = 0; strip < 8; strip++)
                {
                    innerList.Add(new ErrorCell());
                }
            }

            // mean magnitude of the corrected field, used to express the error in percent
            double meanMagnitude = this.MasterPass.Statistics.MeanMagnitude;

            // add the points to the correct square.  determine the heading
            // they belong to and then determine the pitch they belong to.
            for (int rawPointIndex = 0; rawPointIndex < this.CorrectedHpr.Count; rawPointIndex++)
            {
                // take the magnetic strength error of the corrected point in percent.
                CalSample rawSample = this.RawData[rawPointIndex];
                // Percent deviation of the Rs-corrected magnitude from the master mean: 102
                // against a mean of 100 gives 2. RawData and CorrectedHpr are walked with the same
                // index, so they must match in length and order. A zero mean makes the division
                // non-finite.
                double magneticStrengthError = (CorrectRawPoint_ThruRsMatrix(rawSample.M, MasterPass.Coefs.HardIronOffsets, MasterPass.Coefs.RsSoftIronMatrix3X3).Magnitude() - meanMagnitude) / meanMagnitude * 100;
                // if the heading, pitch, roll is computable, add the error to the correct spot
                // so we can average correctly for the error line.
                if (!Double.IsNaN(CorrectedHpr[rawPointIndex].HeadingDeg))
                {
                    // get the heading back into positive 0..360 form
                    int head = (int)CorrectedHpr[rawPointIndex].HeadingDeg;
                    // The cast truncates toward zero before wrapping: -5.5 becomes -5 and then
                    // 355, in sector 35.
                    if (head < 0)
                        head += 360;
                    if (head >= 360)
                        head -= 360;
                    // compute the heading sector index from 0..35 with sectors being 10 degree wide
                    int headingSectorIndex = head / 10;
                    // Both the cast and the integer division truncate toward zero. Bin 0 therefore
                    // takes pitches strictly between -5 and 5, bin -4 takes (-25, -20] and bin 3
                    // takes [15, 20). Roll only gates the point; the cell is chosen by pitch
                    // alone.
                    int pitch = (int)CorrectedHpr[rawPointIndex].PitchDeg;
                    int roll = (int)CorrectedHpr[rawPointIndex].RollDeg;
                    // compute the pitch bin and roll bin, 5 degrees each
                    int pitchBin = pitch / 5;
                    int rollBin = roll / 5;
                    // if the pitch and roll are in the row -4 to +3 add the point to the 
                    // correct heading sector and pitch strip
                    if (pitchBin >= -4 && pitchBin <= 3 && rollBin >= -4 && rollBin <= 3)
                    {
                        // pitchBin + 4 maps bins -4..3 to strip indices 0..7.
                        errorCellSectorTiltMap[headingSectorIndex][pitchBin + 4].AddError(magneticStrengthError, 1);
                    }
                }
            }

            // populate the data structure with the resultant averaged values.
            CheckPlotPolyLine pline = this.MagneticErrorCheckLine;
            pline.CheckPlotPolyLineList.Clear();
            for (int sectorIndex = 0; sectorIndex < 36; sectorIndex++)
            {// there are 36 sectors each is 10 degrees in heading
                pline.CheckPlotPolyLineList.Add(new CheckPlotPoint());
            }
            double maxErrorInDegrees = 0.0;
            // we calculate the error at the center of 36 10 degree sectors.
            for (int sector = 0; sector < 36; sector++)
            {// for each sector compute the weighted average over its 8 pitch strips
                // Strip weights favour the four middle strips, and only strips that received
                // points contribute to the sector average.
                ErrorCell sectorAverage = new ErrorCell() { ErrorSum = 0.0, Count = 0 };
                int[] weights = new int[] { 2, 3, 4, 4, 4, 4, 3, 2 };
                for (int strip = 0; strip < 8; strip++)
                {// weighted average loop
                    ErrorCell cell = errorCellSectorTiltMap[sector][strip];
                    if (cell.Count != 0)
                    {
                        double cellAverage = cell.Average();
                        sectorAverage.AddError(cellAverage, weights[strip]);
                    }
                }

                CheckPlotPoint point = pline.CheckPlotPolyLineList[sector];
                // HeadingInDegrees is set to 0, 10 and so on up to 350, one value per sector.
                point.HeadingInDegrees = sector * 10; // set heading in degrees

                if (sectorAverage.Count == 0)
                {
                    point.ErrorInDegrees = Double.NaN; // if no points are found in this bucket, set to Not A Number.
                }
                else
                {
                    // The percent error becomes an angle: a 2 percent average gives atan(0.02) ≈
                    // 1.15 degrees. Only sectors computed here feed maxErrorInDegrees; values
                    // interpolated later do not.
                    point.ErrorInDegrees = Math.Atan(sectorAverage.Average() / 100.0) * 57.29577951;

                    double absErrorInDegrees = Math.Abs(point.ErrorInDegrees);
                    if (absErrorInDegrees > maxErrorInDegrees)
                    {
                        maxErrorInDegrees = absErrorInDegrees;
                    }
                }
            }

            // do interpolation for empty values, look for non-computed spots and interpolate between them.
            // Start the index at -1 to set up the initial condition
            int lastComputedIndex = -1;// marks the index of the last computed value
                                       // the loop goes 2 times around the 36 sectors so that
                                       // runs of empty sectors across 360 degrees are interpolated as well
            int[] sectorsInStrip = new int[6];            // 6 strips each of 60 degrees, index 0..5
            // Two laps let a gap that spans 350 to 0 be bridged. Sectors filled on the first lap
            // are no longer NaN, so the second lap adds only the wrap-around run. With a single
            // computed sector s, the second lap meets it again at s + 36 and fills every other
            // sector with its value, because delta is zero.
            for (int sector = 0; sector < 72; sector++)
            { // with mod 36, we handle the wrap around 360 case
                CheckPlotPoint point = pline.CheckPlotPolyLineList[sector % 36];
                if (!Double.IsNaN(point.ErrorInDegrees))
                { // compullable value, use it
                    // heading / 60 gives strips 0..5 for headings 0..350. Only the first lap
                    // counts, so each sector is counted once.
                    int stripIndex = point.HeadingInDegrees / 60;
                    if (stripIndex < 0) { stripIndex += 6; }  // -1 becomes 5, -2 becomes 4
                    if (stripIndex > 5) { stripIndex -= 6; }  // 6 becomes 0, 7 becomes 1
                    if (sector < 36)
                        sectorsInStrip[stripIndex]++;

                    if (lastComputedIndex < 0) // the initial condition
                        lastComputedIndex = sector;
                    else
                    {
                        if (sector - lastComputedIndex > 1)
                        { // found a run, interpolate
                            InterpolateCheckPoints(ref pline, lastComputedIndex, sector);
                        }
                        lastComputedIndex = sector;
                    }
                }
                else
                {
                    // skip
                }
            }
            // A strip with one computed sector adds 1 and a strip with two or more adds 2, so the
            // total ranges from 0 to 12.
            int nComputableStrips = 0;

            for (int stripIndex = 0; stripIndex < 6; stripIndex++)
            {
                if (sectorsInStrip[stripIndex] > 0)
                {
                    nComputableStrips++;
                    if (sectorsInStrip[stripIndex] > 1)
                        nComputableStrips++;
                }
            }

            // When no sector was computable, the line is emptied and the maximum error becomes
            // NaN; if any sector was computed, this block is skipped.
            if (lastComputedIndex < 0 && nComputableStrips < 9)
            {// handle the special case where no Error values were computable
                if (pline.CheckPlotPolyLineList.Count > 0)
                {
                    maxErrorInDegrees = Double.NaN;
                    pline.CheckPlotPolyLineList.Clear();
                }
            }
            // The largest absolute sector error replaces the CalErrorInDegrees that
            // ComputeStatistics set, and SaveToCcalFile compares it with 0.5 degrees.
            this.MasterPass.Statistics.CalErrorInDegrees = maxErrorInDegrees;
        }

        /// <summary>
        /// Compute the Rs Soft Iron matrix based on the input anistotropic 
        /// matrix.  This matrix will be stored to the coeficients then.
        /// </summary>
        /// <param name="coefs"></param>
        public void ComputeRsCoefficients(ref CalCoefficients coefs)
        {
            // S is the diagonal of the soft-iron scales and mt is filled as the transpose of
            // RotationMatrix. The product is stored row-major in the flat nine-element array.
            // Example: with an identity rotation, Rs is just the diagonal of the three scales.
            var m1 = new Matrix(3, 3);
            var m2 = new Matrix(3, 3);
            var mt = m2.Transpose();

            m1[0, 0] = coefs.SoftIronScales.X;
            m1[1, 1] = coefs.SoftIronScales.Y;
            m1[2, 2] = coefs.SoftIronScales.Z;

            mt[0, 0] = coefs.RotationMatrix[0, 0];
            mt[1, 0] = coefs.RotationMatrix[0, 1];
            mt[2, 0] = coefs.RotationMatrix[0, 2];
            mt[0, 1] = coefs.RotationMatrix[1, 0];
            mt[1, 1] = coefs.RotationMatrix[1, 1];
            mt[2, 1] = coefs.RotationMatrix[1, 2];
            mt[0, 2] = coefs.RotationMatrix[2, 0];
            mt[1, 2] = coefs.RotationMatrix[2, 1];
            mt[2, 2] = coefs.RotationMatrix[2, 2];
            // m2 now refers to mt, so the product below is built from the transposed rotation
            // filled above.
            m2 = mt;

            // apply the transformations (R^t * S * R)
            m2 = m2 * m1;
            m2 = m2 * mt.Transpose();

            // save a copy the computed results.
            coefs.RsSoftIronMatrix3X3[0] = m2[0, 0];
            coefs.RsSoftIronMatrix3X3[1] = m2[0, 1];
            coefs.RsSoftIronMatrix3X3[2] = m2[0, 2];
            coefs.RsSoftIronMatrix3X3[3] = m2[1, 0];
            coefs.RsSoftIronMatrix3X3[4] = m2[1, 1];
            coefs.RsSoftIronMatrix3X3[5] = m2[1, 2];
            coefs.RsSoftIronMatrix3X3[6] = m2[2, 0];
            coefs.RsSoftIronMatrix3X3[7] = m2[2, 1];
            coefs.RsSoftIronMatrix3X3[8] = m2[2, 2];
        }

        /// <summary>
        /// Copies the nine values into the existing alignment matrix, then recomputes only what
        /// depends on it: corrected HPR, coverage bands, check results and the error line.
        /// Coefficients are not refitted, because the fits read magnetometer points only, and
        /// RawHpr keeps its earlier values.
        /// </summary>
        public void ChangeAlignmentAndRecomputeResults(double[,] alignmentMatrix)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    CompSetup.AlignmentMatrix[i, j] = alignmentMatrix[i, j];
            // Without raw data there is nothing to correct, so only the check is refreshed.
            if (RawData.Count > 0)
            {
                ComputeCorrectedHpr(MasterPass.Coefs);
                RunCoverageAnalyzer();
            }
            CompCheck?.RecomputeAll();
            if (RawData.Count > 0)
                ComputeMagneticErrorLine();
        }

        /// <summary>
        /// Automatic cell sizes in degrees. The first entry, 0, means no binning and is always
        /// computed first as the baseline of the cell-size sweep.
        /// </summary>
        private static double[] autoBinSizesInDegrees = { 0.0, 1.0, 1.5, 2.0, 3.0, 4.0 };
        /// <summary>
        /// Order matters: on equal scores, the Auto branch of ComputePass keeps the earlier type.
        /// </summary>
        private static CalType[] autoCalTypes = { CalType.kCompassCal_Hard, CalType.kCompassCal_2D, CalType.kCompassCal_3D, CalType.kCompassCal_25D };
    } // end class
} // end namespace
