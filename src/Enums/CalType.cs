namespace G4CompassMath.Enums
{
    /// <summary>
    /// The kind of fit a calibration pass runs. Auto tries Hard, 2D, 3D and 2.5D and keeps the
    /// best; NoCal leaves the raw points as they are.
    /// </summary>
    public enum CalType
    {
        kCompassCal_Auto,
        kCompassCal_Hard,
        kCompassCal_2D,
        kCompassCal_3D,
        kCompassCal_25D,
        kCompassCal_NoCal
    }
}
