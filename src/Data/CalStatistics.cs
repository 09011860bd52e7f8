using System;
using System.Collections.Generic;

namespace G4CompassMath.Data
{
    /// <summary>
    /// The scores of one pass: the spread of the corrected field magnitude in percent of its mean,
    /// over all points (Bins0) and over cells of 3, 6 and 10 degrees, and what is derived from them.
    /// </summary>
    public class CalStatistics
    {
        public double StdevMagnitudePercentBins0 { get; set; }
        public double StdevMagnitudePercentBins3 { get; set; }
        public double StdevMagnitudePercentBins6 { get; set; }
        public double StdevMagnitudePercentBins10 { get; set; }
        public double PassScore { get; set; }
        public int SampleCount { get; set; }
        public double MeanMagnitude { get; set; }
        public double AvgPointsPerCell { get; set; }
        public string ScoreString { get; set; } = "";
        public double CalErrorInDegrees { get; set; }
        public int RunTimeMs { get; set; }

        /// <summary>
        /// Sets MeanMagnitude to the mean magnitude of the points and returns the standard
        /// deviation of their magnitudes in percent of that mean.
        /// </summary>
        public double ComputeMeanAndStdevPercent(List<CalPoint> points)
        {
            double mean;
            double percent = StdevPercent(points, out mean);
            MeanMagnitude = mean;
            return percent;
        }

        /// <summary>
        /// The same percent spread, over all points for cellDeg 0, else over the mean point of
        /// each cell of a CalMap with that cell size. MeanMagnitude is left as it is.
        /// </summary>
        public double ComputeBinnedStdevPercent(List<CalPoint> points, int cellDeg)
        {
            double mean;
            if (cellDeg == 0)
                return StdevPercent(points, out mean);
            CalMap map = new CalMap(cellDeg);
            foreach (CalPoint point in points)
                map.AddPoint(point);
            List<CalPoint> cellMeans = new List<CalPoint>();
            map.GetCellMeanPoints(cellMeans);
            return StdevPercent(cellMeans, out mean);
        }

        private static double StdevPercent(List<CalPoint> points, out double mean)
        {
            double sum = 0.0;
            double sumOfSquares = 0.0;
            foreach (CalPoint point in points)
            {
                double magnitude = point.Magnitude();
                sum += magnitude;
                sumOfSquares += magnitude * magnitude;
            }
            mean = sum / points.Count;
            double variance = Math.Max(0.0, sumOfSquares / points.Count - mean * mean);
            return Math.Sqrt(variance) / mean * 100.0;
        }
    }
}
