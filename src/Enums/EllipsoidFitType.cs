namespace G4CompassMath.Enums
{
    /// <summary>
    /// The surface that the 3D fit puts through the points.
    /// </summary>
    public enum EllipsoidFitType
    {
        kEllipsoidFit_Ellipsoid
    }
}
