// Stand-in for Windows' own runtime (WinRT): Windows.Storage.Streams, an in-memory stream and a
// reader over it, and the byte[].AsBuffer() bridge.
using Windows.Foundation;
using global::Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
        byte[] ToArray();
    }

    public interface IRandomAccessStream : IDisposable
    {
        ulong Size { get; }
        void Seek(ulong position);
        Stream AsStream();
    }

    internal sealed class ArrayBuffer : IBuffer
    {
        private readonly byte[] data;
        public ArrayBuffer(byte[] data) => this.data = data;
        public uint Length => (uint)data.Length;
        public byte[] ToArray() => data;
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        private readonly MemoryStream memory = new();

        public ulong Size => (ulong)memory.Length;

        public void Seek(ulong position) => memory.Position = (long)position;

        public Stream AsStream() => memory;

        public IAsyncOperation<uint> WriteAsync(IBuffer buffer)
        {
            var bytes = buffer.ToArray();
            memory.Write(bytes, 0, bytes.Length);
            return AsyncInfo.FromResult((uint)bytes.Length);
        }

        public void Dispose() => memory.Dispose();
    }

    public sealed class DataReader
    {
        private readonly IRandomAccessStream stream;
        private byte[] loaded = Array.Empty<byte>();
        private int offset;

        public DataReader(IRandomAccessStream stream) => this.stream = stream;

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            var source = stream.AsStream();
            var bytes = new byte[count];
            int read = 0, n;
            while (read < bytes.Length && (n = source.Read(bytes, read, bytes.Length - read)) > 0) read += n;
            loaded = read == bytes.Length ? bytes : bytes.Take(read).ToArray();
            offset = 0;
            return AsyncInfo.FromResult((uint)read);
        }

        public void ReadBytes(byte[] value)
        {
            // Asking for more bytes than are loaded copies only what is left, where Windows'
            // DataReader throws.
            Array.Copy(loaded, offset, value, 0, Math.Min(value.Length, loaded.Length - offset));
            offset += value.Length;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source);
    }
}
