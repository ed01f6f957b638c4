namespace PrisaDex.Zalsalix
{
    public interface IFieldModeQuery
    {
        /// <summary>
        /// Reports the instrument's current FieldMode.
        /// </summary>
        FieldMode GetFieldMode();
    }
}
