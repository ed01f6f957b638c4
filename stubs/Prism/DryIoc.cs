// Stand-in for DryIoc (not served): only the exception type that the parts name.
using System;

namespace DryIoc
{
    public class ContainerException : InvalidOperationException
    {
        public ContainerException(string message)
            : base(message)
        {
        }
    }
}
