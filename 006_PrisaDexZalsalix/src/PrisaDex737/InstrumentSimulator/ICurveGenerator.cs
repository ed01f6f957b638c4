namespace PrisaDex.Zalsalix.PrisaDex737.InstrumentSimulator
{
    /// <summary>
    /// Generates a curve from a start point to an end x, then evaluates it.
    /// </summary>
    public interface ICurveGenerator
    {
        void GenerateCurve(double beginX, double beginY,
                            double endX);
        double CalculateY(double x);
    }
}
