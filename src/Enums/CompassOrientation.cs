namespace G4CompassMath.Enums
{
    /// <summary>
    /// How the compass is mounted. Stored in the calibration file as a byte.
    /// </summary>
    public enum CompassOrientation : byte
    {
        kCompassOrientation_Up = 0
    }
}
