using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Encrypts an outgoing command for the instrument.
    /// </summary>
    public interface IEncryptor : IDisposable
    {
        string Encrypt(object data);
    }
}
