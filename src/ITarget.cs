/*
 * Abstracts a seekable, sized byte target that data is written to and read back from.
 */
using System;

namespace TotalDelete
{
    public interface ITarget : IDisposable
    {
        long Size { get; }
        void Seek(long position);
        void Write(byte[] buffer, int count);
        int Read(byte[] buffer, int count);
        void Flush();
    }
}
