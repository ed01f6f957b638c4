using System;
using System.Text;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>Decodes what <see cref="Encryptor"/> encodes; anything else fails with a FormatException.</summary>
    public class Decryptor : IDecryptor
    {
        public byte[] Decrypt(string data) => Convert.FromBase64String(data);

        public string ConvertToString(byte[] array) => Encoding.UTF8.GetString(array);

        public void Dispose()
        {
        }
    }
}
