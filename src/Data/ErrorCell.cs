namespace G4CompassMath.Data
{
    /// <summary>
    /// A weighted sum of errors and the sum of their weights.
    /// </summary>
    public class ErrorCell
    {
        public double ErrorSum { get; set; }
        public int Count { get; set; }

        public void AddError(double error, int weight)
        {
            ErrorSum += error * weight;
            Count += weight;
        }

        public double Average()
        {
            return ErrorSum / Count;
        }
    }
}
