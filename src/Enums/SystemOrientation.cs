namespace G4CompassMath.Enums
{
    /// <summary>
    /// Whether the system looks down or up. Up turns the sensor axes 180 degrees about x before
    /// heading, pitch and roll are computed.
    /// </summary>
    public enum SystemOrientation : byte
    {
        kSystemOrientationDown = 0,
        kSystemOrientationUp = 1
    }
}
