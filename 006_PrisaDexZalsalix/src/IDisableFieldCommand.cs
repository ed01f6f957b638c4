namespace PrisaDex.Zalsalix
{
    public interface IDisableFieldCommand
    {
        /// <summary>
        /// Disabling the field turns off the output of the power supply.
        /// </summary>
        void DisableField();
    }
}
