using System;
using System.Collections.Generic;

namespace PrisaDex.Zalsalix.PrisaDex737
{
    /// <summary>
    /// Reads raw bytes from the instrument's input buffer.
    /// </summary>
    public interface IByteArrayReader
    {
        event EventHandler DataReceived;

        int BytesAvailable { get; }
        /// <summary>
        /// Callers should keep count at or below BytesAvailable.
        /// </summary>
        IEnumerable<byte> ReadByteArray(int count);
        void FlushInputBuffer();
    }
}
