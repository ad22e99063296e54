/*
 * Declares a disposable byte buffer whose bytes are read and updated by index.
 */
using System;

internal interface IByteBuffer : IDisposable {
    void ReadByte(int index, out byte value);

    void UpdateByte(int index, ref byte value);
}
