namespace PrisaDex.Zalsalix
{
    public interface IFieldPidParamsCommand
    {
        /// <summary>
        /// Sent only when the params differ from what is set.
        /// </summary>
        void SetFieldPidParamsIfNecessary(FieldControlParam fieldControlParam);
    }
}
