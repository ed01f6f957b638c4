using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Services;

namespace PrisaDex;

public class Ls625Segment : ModelBase
{
    private double amplitude;

    private double rampRate;

    public Ls625Segment(double segmentAmplitudeInAmps, double segmentRampRateInAmpsPerSecond)
    {
        // Callers pass amps; the segment stores milliamps, so 1.5 A at 0.25 A/s becomes 1500 mA at
        // 250 mA/s.
        CurrentAmplitudeInMilliAmps = segmentAmplitudeInAmps * 1000;
        RampRateInMilliAmpsPerSecond = segmentRampRateInAmpsPerSecond * 1000;
    }

    public double CurrentAmplitudeInMilliAmps
    {
        get => amplitude;
        set => SetProperty(ref amplitude, value);
    }

    public double RampRateInMilliAmpsPerSecond
    {
        get => rampRate;
        set => SetProperty(ref rampRate, value);
    }

    public override bool Equals(object? other)
    {
        // Equality compares the two stored values through MathHelper.AreEqual rather than exact
        // double comparison.
        return other is Ls625Segment segment &&
               MathHelper.AreEqual(CurrentAmplitudeInMilliAmps, segment.CurrentAmplitudeInMilliAmps) &&
               MathHelper.AreEqual(RampRateInMilliAmpsPerSecond, segment.RampRateInMilliAmpsPerSecond);
    }

    // Equality is tolerance-based on mutable values, so all instances share one hash code.
    public override int GetHashCode()
    {
        return typeof(Ls625Segment).GetHashCode();
    }

    protected override ValidationResult Validate()
    {
        return new ValidationResult();
    }
}
