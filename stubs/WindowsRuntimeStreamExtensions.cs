// Stand-in for the AsRandomAccessStream() extension that Windows gives System.IO.Stream, for the
// tests on Linux: it wraps the stream as it is.
using Windows.Storage.Streams;

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
        {
            return new WrappedStream(stream);
        }

        private sealed class WrappedStream : IRandomAccessStream
        {
            public WrappedStream(Stream stream)
            {
                Stream = stream;
            }

            public Stream Stream { get; }
        }
    }
}
