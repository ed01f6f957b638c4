using System;
using System.Text;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Encodes what goes over the line as Base64, text as UTF-8 first: a plain reversible
    /// encoding that keeps each message on one line, shared by the driver and the simulator.
    /// A real controller needs its own cipher, which is not part of this code.
    /// </summary>
    public class Encryptor : IEncryptor
    {
        public string Encrypt(object data) => data switch
        {
            byte[] bytes => Convert.ToBase64String(bytes),
            string text => Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
            _ => throw new ArgumentException($"Cannot encode a {data?.GetType().Name ?? "null"}.", nameof(data))
        };

        public void Dispose()
        {
        }
    }
}
