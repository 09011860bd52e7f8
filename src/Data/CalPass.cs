using System.Collections.Generic;

namespace G4CompassMath.Data
{
    /// <summary>
    /// One calibration pass: its setup, the points it fitted, its coefficients, the corrected
    /// points (of its own input and of all raw points) and its statistics.
    /// </summary>
    public class CalPass
    {
        public CalPass()
        {
            Reset();
        }

        /// <summary>
        /// An independent copy: new lists, and copies of the setup, coefficients and statistics.
        /// </summary>
        public CalPass(string name, CalSetup setup, List<CalPoint> inputData, CalCoefficients coefs,
                       List<CalPoint> correctedDataNoBins, List<CalPoint> correctedData, CalStatistics statistics)
        {
            Name = name;
            Setup = new CalSetup
            {
                CalType = setup.CalType,
                NominalCellSizeDeg = setup.NominalCellSizeDeg,
                UseMatrixPointTransformation = setup.UseMatrixPointTransformation
            };
            InputData = new List<CalPoint>(inputData);
            Coefs = new CalCoefficients(coefs.HardIronOffsets, coefs.SoftIronScales, coefs.RotationMatrix, coefs.RsSoftIronMatrix3X3);
            CorrectedDataNoBins = new List<CalPoint>(correctedDataNoBins);
            CorrectedData = new List<CalPoint>(correctedData);
            Statistics = new CalStatistics
            {
                StdevMagnitudePercentBins0 = statistics.StdevMagnitudePercentBins0,
                StdevMagnitudePercentBins3 = statistics.StdevMagnitudePercentBins3,
                StdevMagnitudePercentBins6 = statistics.StdevMagnitudePercentBins6,
                StdevMagnitudePercentBins10 = statistics.StdevMagnitudePercentBins10,
                PassScore = statistics.PassScore,
                SampleCount = statistics.SampleCount,
                MeanMagnitude = statistics.MeanMagnitude,
                AvgPointsPerCell = statistics.AvgPointsPerCell,
                ScoreString = statistics.ScoreString,
                CalErrorInDegrees = statistics.CalErrorInDegrees,
                RunTimeMs = statistics.RunTimeMs
            };
        }

        public string Name { get; set; }
        public CalSetup Setup { get; set; }
        public List<CalPoint> InputData { get; set; }
        public CalCoefficients Coefs { get; set; }
        public List<CalPoint> CorrectedDataNoBins { get; set; }
        public List<CalPoint> CorrectedData { get; set; }
        public CalStatistics Statistics { get; set; }

        /// <summary>
        /// Empties the pass: no name or points, a new setup and statistics, identity coefficients.
        /// </summary>
        public void Reset()
        {
            Name = "";
            Setup = new CalSetup();
            InputData = new List<CalPoint>();
            Coefs = new CalCoefficients();
            CorrectedDataNoBins = new List<CalPoint>();
            CorrectedData = new List<CalPoint>();
            Statistics = new CalStatistics();
        }
    }
}
