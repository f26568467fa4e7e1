using System.IO;

namespace GGUtil
{
    /// <summary>
    /// Holds an open output stream (the managers' latency trace) until it is closed.
    /// </summary>
    public class StreamContainer
    {
        private readonly Stream _stream;

        public StreamContainer(Stream stream)
        {
            _stream = stream;
        }

        public void Close()
        {
            _stream.Flush();
            _stream.Close();
        }
    }
}
