using System;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    public interface IDecryptedResponseFactory
    {
        /// <summary>
        /// The stream start time is passed so decoded timestamps can be placed against it.
        /// </summary>
        DecryptedResponse Create(Line line, DateTime startStreamingDateTime);
    }
}
