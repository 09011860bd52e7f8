using System.Collections.Generic;

namespace G4CompassMath.Data
{
    /// <summary>
    /// The magnetic error line: one point per heading sector.
    /// </summary>
    public class CheckPlotPolyLine
    {
        public List<CheckPlotPoint> CheckPlotPolyLineList { get; set; } = new List<CheckPlotPoint>();
    }
}
