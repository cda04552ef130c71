// Stand-in for the Windows Runtime's Windows.Storage.Streams.IRandomAccessStream, for the tests
// on Linux: BitmapDecoder reads the wrapped .NET stream.
namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream
    {
        System.IO.Stream Stream { get; }
    }
}
