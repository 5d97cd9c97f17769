/*
 * Reads a stream from its current position to its end and returns those bytes in a new array; the
 * caller's stream is not disposed here.
 */
using System.IO;

namespace Paprika.Utils
{
    public static class StreamUtil
    {
        public static byte[] ToBytes(this Stream stream)
        {
            using (var memStream = new MemoryStream())
            {
                stream.CopyTo(memStream);
                
                return memStream.ToArray();
            }
        }
    }
}
