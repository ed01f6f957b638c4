// Stand-in for DryIoc (not served): only the exception type that the parts name.
using System;

namespace DryIoc
{
    public class ContainerException : InvalidOperationException
    {
        public ContainerException(int error, string message)
            : base(message) => Error = error;

        public int Error { get; }
    }
}
