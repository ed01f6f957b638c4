using PrisaDex.MLInfrastructure;

namespace PrisaDex.Interfaces
{
    /// <summary>
    /// An open-loop controller drives a voltage setpoint with a slew rate limit rather than a field
    /// target.
    /// </summary>
    public interface IOpenLoopFieldController
    {
        FieldMode FieldMode { get; set; }

        double OpenLoopVoltageSetPointInVolts { get; set; }
         
        double SlewRateLimit { get; set; }

        Field Field { get; }
    }
}
