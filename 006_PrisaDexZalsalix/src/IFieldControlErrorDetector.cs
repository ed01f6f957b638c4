using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.Zalsalix
{
    public interface IFieldControlErrorDetector
    {
        /// <summary>
        /// isTimeout tells whether the check runs after a settle timeout.
        /// </summary>
        FieldControlException DetermineFieldControlException(double setpointInPreferredUnits, FieldUnits preferredUnits, bool isTimeout);
    }
}
