/*
 * Builds synthetic compass samples for the tests. Sample turns a fixed earth field into body axes
 * by heading, pitch and roll, distorts it with a soft-iron matrix plus the hard-iron offset, and
 * pairs it with a gravity vector. Turn and Tumble list attitudes; Calibrate runs them through
 * AddRawData and ComputeAll. WorstHeadingError compares the corrected headings with the true ones
 * through Wrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;

namespace G4CompassMath.Tests
{
    /// <summary>
    /// Makes raw samples: a known field (2000 north, 3000 down) seen at known headings, pitches
    /// and rolls, then distorted as raw = D · m + hard iron.
    /// </summary>
    public static class Samples
    {
        /// <summary>
        /// A symmetric matrix close to the identity.
        /// </summary>
        public static readonly double[,] SoftIron = { { 1.10, 0.05, 0.02 }, { 0.05, 0.90, -0.03 }, { 0.02, -0.03, 1.00 } };
        public static readonly double[,] NoSoftIron = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        /// <summary>
        /// Added after the matrix, one value per axis.
        /// </summary>
        public static readonly double[] HardIron = { 300.0, -200.0, 150.0 };

        public static List<CalSample> Make(IEnumerable<(double Heading, double Pitch, double Roll)> attitudes, double[,] softIron)
        {
            // The output keeps the input order, which lets WorstHeadingError match the results by
            // index.
            return attitudes.Select(t => Sample(t.Heading, t.Pitch, t.Roll, softIron)).ToList();
        }

        public static CalSample Sample(double headingDeg, double pitchDeg, double rollDeg, double[,] softIron)
        {
            double h = headingDeg * Math.PI / 180, p = pitchDeg * Math.PI / 180, r = rollDeg * Math.PI / 180;
            // Earth field turned into the body: roll · pitch · heading (x forward, y right, z down).
            double[] m = { 2000.0 * Math.Cos(h), -2000.0 * Math.Sin(h), 3000.0 };
            // Turns the field by the pitch about the y axis.
            m = new[] { Math.Cos(p) * m[0] - Math.Sin(p) * m[2], m[1], Math.Sin(p) * m[0] + Math.Cos(p) * m[2] };
            // Turns the field by the roll about the x axis.
            m = new[] { m[0], Math.Cos(r) * m[1] + Math.Sin(r) * m[2], -Math.Sin(r) * m[1] + Math.Cos(r) * m[2] };
            CalSample sample = new CalSample();
            sample.M = new CalPoint(Distort(softIron, m, 0), Distort(softIron, m, 1), Distort(softIron, m, 2));
            // The gravity vector for the same pitch and roll; a level sample gives (0, 0, 1).
            sample.A = new CalPoint(-Math.Sin(p), Math.Sin(r) * Math.Cos(p), Math.Cos(r) * Math.Cos(p));
            return sample;
        }

        private static double Distort(double[,] d, double[] m, int row)
        {
            // One row of D · m, plus the hard iron for that axis.
            return d[row, 0] * m[0] + d[row, 1] * m[1] + d[row, 2] * m[2] + HardIron[row];
        }

        public static IEnumerable<(double, double, double)> Tumble()
        {
            // 72 headings times 5 pitches times 5 rolls makes 1800 attitudes.
            return from h in Enumerable.Range(0, 72) from p in new[] { -40, -20, 0, 20, 40 } from r in new[] { -40, -20, 0, 20, 40 }
                   select ((double)h * 5, (double)p, (double)r);
        }

        public static IEnumerable<(double, double, double)> Turn(double pitch, double roll)
        {
            // 72 headings from 0° to 355° at one pitch and roll.
            return Enumerable.Range(0, 72).Select(h => ((double)h * 5, pitch, roll));
        }

        public static CompassCalibration Calibrate(List<(double, double, double)> attitudes, double[,] softIron, CalType calType, double cellDeg = 0.0)
        {
            CompassCalibration cal = new CompassCalibration();
            cal.AddRawData(Make(attitudes, softIron), attitudes.Count);
            cal.ComputeAll(calType, cellDeg, false);
            return cal;
        }

        /// <summary>
        /// The largest difference between the corrected and the true headings.
        /// </summary>
        public static double WorstHeadingError(CompassCalibration cal, List<(double Heading, double, double)> attitudes)
        {
            // Assumes that CorrectedHpr[i] belongs to attitudes[i].
            return attitudes.Select((t, i) => Math.Abs(Wrap(cal.CorrectedHpr[i].HeadingDeg - t.Heading))).Max();
        }

        public static double Wrap(double angle)
        {
            // Brings the angle to between -180 and 180: 350 gives 350 - 360 · round(0.97) = -10.
            // Math.Round rounds halves to even, so 180 stays 180 and 540 gives -180.
            return angle - 360.0 * Math.Round(angle / 360.0);
        }
    }
}
