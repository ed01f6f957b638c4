using System.Reflection;

namespace PrisaDex.Tests.Host
{
    /// <summary>Reads a driver's private instrument object, to put the project's simulator into its fault modes.</summary>
    public static class Internals
    {
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }
}
