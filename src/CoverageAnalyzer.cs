using System;
using System.Collections.Generic;
using System.Linq;

namespace G4CompassMath.Calculations
{
    /// <summary>
    /// Finds the band of y (pitch or roll) that points cover at every x (heading).
    /// </summary>
    public class CoverageAnalyzer
    {
        private readonly List<(double X, double Y)> points = new List<(double X, double Y)>();
        private CoverageMap map = new CoverageMap();

        public void AddPoint(double x, double y)
        {
            points.Add((x, y));
        }

        /// <summary>
        /// Splits x over [0, 360) into columns of CellWidth degrees. A column covers its lowest to
        /// its highest y, cut at any gap between neighbouring y values wider than
        /// MaxUndefinedVerticalStripInDegrees on the side away from 0, and widened to whole cells
        /// when CellHeight is above 0. MinTilt is the largest column minimum and MaxTilt the
        /// smallest column maximum. Runs of empty columns up to MaxUndefinedHorizontalStripInDegrees
        /// wide are passed over; a wider run, or no points, gives 0 and 0.
        /// </summary>
        public void Compute(CoverageSetup setup)
        {
            map = new CoverageMap();
            int columnCount = (int)Math.Ceiling(360.0 / setup.CellWidth);
            List<double>[] columns = new List<double>[columnCount];
            foreach ((double X, double Y) point in points)
            {
                double x = (point.X % 360.0 + 360.0) % 360.0;
                int column = Math.Min((int)(x / setup.CellWidth), columnCount - 1);
                (columns[column] ??= new List<double>()).Add(point.Y);
            }

            // The longest run of empty columns, going round 360 degrees.
            int emptyRun = 0;
            int longestEmptyRun = 0;
            for (int i = 0; i < 2 * columnCount; i++)
            {
                emptyRun = columns[i % columnCount] == null ? emptyRun + 1 : 0;
                longestEmptyRun = Math.Max(longestEmptyRun, emptyRun);
            }
            if (longestEmptyRun >= columnCount || longestEmptyRun * setup.CellWidth > setup.MaxUndefinedHorizontalStripInDegrees)
                return;

            double minTilt = double.MinValue;
            double maxTilt = double.MaxValue;
            foreach (List<double> column in columns.Where(c => c != null))
            {
                column.Sort();
                double low = column[0];
                double high = column[column.Count - 1];
                for (int i = 0; i + 1 < column.Count; i++)
                {
                    if (column[i + 1] - column[i] <= setup.MaxUndefinedVerticalStripInDegrees)
                        continue;
                    if (column[i] + column[i + 1] > 0.0)
                        high = Math.Min(high, column[i]);
                    else
                        low = Math.Max(low, column[i + 1]);
                }
                if (setup.CellHeight > 0.0)
                {
                    low = Math.Floor(low / setup.CellHeight) * setup.CellHeight;
                    high = (Math.Floor(high / setup.CellHeight) + 1.0) * setup.CellHeight;
                }
                minTilt = Math.Max(minTilt, low);
                maxTilt = Math.Min(maxTilt, high);
            }
            map.Score.MinTilt = minTilt;
            map.Score.MaxTilt = maxTilt;
        }

        public CoverageMap GetMap()
        {
            return map;
        }
    }
}
