using System;
using System.Collections.Generic;
using G4CompassMath.Data;

namespace G4CompassMath.Calculations
{
    /// <summary>
    /// Check points taken after a calibration, corrected through that calibration and compared
    /// with their reference headings.
    /// </summary>
    public class CompassCheck
    {
        public List<CheckPoint> Points { get; set; } = new List<CheckPoint>();
        public CompassCalibration CompassCalibrationForCheck { get; set; }

        /// <summary>
        /// Corrects every check point with the calibration's own ComputeCorrectedHpr and stores its
        /// heading, pitch, roll, field strength and heading error. Does nothing without a
        /// calibration.
        /// </summary>
        public void RecomputeAll()
        {
            if (CompassCalibrationForCheck == null)
                return;
            foreach (CheckPoint point in Points)
            {
                Hpr hpr = new Hpr();
                double strength;
                CompassCalibrationForCheck.ComputeCorrectedHpr(point.RawSample, ref hpr, out strength);
                point.CorrectedHpr = hpr;
                point.CorrectedFieldStrength = strength;
                // Wrapped to (-180, 180]; a NaN reference gives NaN.
                double error = hpr.HeadingDeg - point.ReferenceHeading;
                point.HeadingErrorInDegrees = error - 360.0 * Math.Ceiling((error - 180.0) / 360.0);
            }
        }

        /// <summary>
        /// Clears the results of every check point and keeps the points.
        /// </summary>
        public void ResetResults()
        {
            foreach (CheckPoint point in Points)
            {
                point.CorrectedHpr = new Hpr();
                point.CorrectedFieldStrength = 0.0;
                point.HeadingErrorInDegrees = double.NaN;
            }
        }

        public void ResetPoints()
        {
            Points.Clear();
        }
    }
}
