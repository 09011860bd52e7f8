using System;
using System.Collections.Generic;

namespace G4CompassMath.Data
{
    /// <summary>
    /// Sorts points into cells by their direction: azimuth atan2(y, x) and elevation
    /// atan2(z, √(x² + y²)), each cut into steps of the cell size in degrees.
    /// </summary>
    public class CalMap
    {
        private readonly double cellDeg;
        private readonly Dictionary<(int, int), (CalPoint Sum, int Count)> cells = new Dictionary<(int, int), (CalPoint Sum, int Count)>();

        public CalMap(double cellDeg)
        {
            this.cellDeg = cellDeg;
        }

        /// <summary>
        /// Adds the point to the sum of the cell its direction falls in.
        /// </summary>
        public void AddPoint(CalPoint point)
        {
            double azimuthDeg = Math.Atan2(point.Y, point.X) * 180.0 / Math.PI;
            double elevationDeg = Math.Atan2(point.Z, Math.Sqrt(point.X * point.X + point.Y * point.Y)) * 180.0 / Math.PI;
            (int, int) key = ((int)Math.Floor(azimuthDeg / cellDeg), (int)Math.Floor(elevationDeg / cellDeg));
            (CalPoint Sum, int Count) cell;
            cells.TryGetValue(key, out cell);
            cells[key] = (cell.Sum + point, cell.Count + 1);
        }

        /// <summary>
        /// Clears output and adds the mean point of each cell that holds any point.
        /// </summary>
        public void GetCellMeanPoints(List<CalPoint> output)
        {
            output.Clear();
            foreach ((CalPoint Sum, int Count) cell in cells.Values)
                output.Add(cell.Sum * (1.0 / cell.Count));
        }
    }
}
