/*
 * Checks that binning groups points into angular cells and fits one mean point per cell. This
 * holds both inside a calibration pass and through the BinData and BinRawData calls. It also
 * checks that CalMap averages points that fall in the same cell.
 */
using System.Collections.Generic;
using System.Linq;
using G4CompassMath.Calculations;
using G4CompassMath.Data;
using G4CompassMath.Enums;
using Xunit;

namespace G4CompassMath.Tests
{
    public class BinningTests
    {
        [Fact]
        public void BinnedPassesFitOnePointPerCell()
        {
            var attitudes = Samples.Tumble().ToList();
            CompassCalibration single = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_3D, 5.0);
            CompassCalibration every = Samples.Calibrate(attitudes, Samples.SoftIron, CalType.kCompassCal_3D, -1.0);

            // Passes[1] is the binned pass of a 5 degree run. Its input is the cell means, so the
            // average points per cell is simply the sample count divided by the number of means.
            CalPass binned = single.Passes[1];
            Assert.Equal(5.0, binned.Setup.NominalCellSizeDeg);
            Assert.InRange(binned.InputData.Count, 100, attitudes.Count - 100);
            Assert.Equal((double)attitudes.Count / binned.InputData.Count, binned.Statistics.AvgPointsPerCell, 9);
            Assert.True(Samples.WorstHeadingError(single, attitudes) < 1.0);
            // A cell size of -1 runs one pass for each size in this list, starting with two passes
            // at size 0.
            Assert.Equal(new[] { 0.0, 0.0, 1.0, 1.5, 2.0, 3.0, 4.0 }, every.Passes.Select(p => p.Setup.NominalCellSizeDeg));
            Assert.True(Samples.WorstHeadingError(every, attitudes) < 1.0);
        }

        [Fact]
        public void CalMapGivesTheMeanPointOfEachCell()
        {
            // With 10 degree cells, (1,0,0) and (1,0.1,0) are about 5.7 degrees apart and share a
            // cell, so their mean is (1,0.05,0). The point (0,1,0) lies 90 degrees away in a cell
            // of its own.
            CalMap map = new CalMap(10.0);
            map.AddPoint(new CalPoint(1.0, 0.0, 0.0));
            map.AddPoint(new CalPoint(1.0, 0.1, 0.0));
            map.AddPoint(new CalPoint(0.0, 1.0, 0.0));
            // The list starts with a dummy point; the expected result shows that GetCellMeanPoints
            // replaces the list's contents rather than appending to them.
            List<CalPoint> means = new List<CalPoint> { new CalPoint(9, 9, 9) };
            map.GetCellMeanPoints(means);

            Assert.Equal(new[] { new CalPoint(1.0, 0.05, 0.0), new CalPoint(0.0, 1.0, 0.0) }, means);
        }

        [Fact]
        public void BinDataAndBinRawDataMapCellMeansBackToRawPoints()
        {
            CompassCalibration cal = Samples.Calibrate(Samples.Tumble().ToList(), Samples.SoftIron, CalType.kCompassCal_3D);
            List<CalPoint> fromPass = new List<CalPoint>();
            List<CalPoint> fromRaw = new List<CalPoint>();
            // Both calls give raw-space points in the same order. The magnitude check below shows
            // that the cell means are mapped back through the coefficients, so correcting each one
            // gives about the mean field magnitude.
            cal.BinData(cal.MasterPass, 10.0, ref fromPass);
            cal.BinRawData(cal.MasterPass.Coefs, 10.0, ref fromRaw);

            Assert.InRange(fromRaw.Count, 50, 600);
            Assert.Equal(fromRaw.Count, fromPass.Count);
            Assert.All(fromRaw.Zip(fromPass), p => Assert.Equal(0.0, (p.First - p.Second).Magnitude(), 6));
            double mean = cal.MasterPass.Statistics.MeanMagnitude;
            Assert.All(fromRaw, p => Assert.Equal(1.0, new CalPoint().CorrectRawPoint(p, cal.MasterPass.Coefs).Magnitude() / mean, 1));
            // A cell size of 0 returns the raw points themselves, unbinned.
            cal.BinRawData(cal.MasterPass.Coefs, 0.0, ref fromRaw);
            Assert.Equal(cal.RawPoints, fromRaw);
        }
    }
}
