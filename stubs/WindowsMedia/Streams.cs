// Stand-in for Windows.Storage.Streams and the AsTask() bridge of WinRT, which exist only on
// Windows: an in-memory stream that really holds what a DataWriter stores.
namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> Task { get; }
    }

    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        public CompletedOperation(TResult result) => Task = System.Threading.Tasks.Task.FromResult(result);

        public Task<TResult> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> operation)
            => operation.Task;
    }
}

namespace Windows.Storage.Streams
{
    using Windows.Foundation;

    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        public void Seek(ulong position) => Data.Position = (long)position;

        public void Dispose() => Data.Dispose();
    }

    /// <summary>
    /// Bytes written are buffered until StoreAsync commits them to the stream; disposing the
    /// writer closes the stream unless it was detached first.
    /// </summary>
    public sealed class DataWriter : IDisposable
    {
        private InMemoryRandomAccessStream? _stream;
        private readonly List<byte> _buffer = new();

        public DataWriter(InMemoryRandomAccessStream stream) => _stream = stream;

        public void WriteBytes(byte[] value) => _buffer.AddRange(value);

        public IAsyncOperation<uint> StoreAsync()
        {
            var stream = _stream ?? throw new ObjectDisposedException(nameof(DataWriter));
            stream.Data.Write(_buffer.ToArray());
            var stored = (uint)_buffer.Count;
            _buffer.Clear();
            return new CompletedOperation<uint>(stored);
        }

        public IAsyncOperation<bool> FlushAsync() => new CompletedOperation<bool>(_stream is not null);

        public InMemoryRandomAccessStream? DetachStream()
        {
            var stream = _stream;
            _stream = null;
            return stream;
        }

        public void Dispose()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
