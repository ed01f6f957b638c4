using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Turns the encrypted text from the instrument into bytes.
    /// </summary>
    public interface IDecryptor : IDisposable
    {
        byte[] Decrypt(string data);
        string ConvertToString(byte[] array);
    }
}
