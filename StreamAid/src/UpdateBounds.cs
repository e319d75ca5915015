/*
 * Reads or copies a stream while enforcing a byte limit, asking for at most one byte beyond the
 * limit so that overflow is detected without reading much further. TryReadAll reports overflow by
 * returning false and giving back nothing. Copy writes up to exactly the limit, then throws
 * TooLargeException.
 */
using System;
using System.IO;

// Bounded stream reads for update packages, kept free of HttpClient so they
// can be tested offline.
internal static class UpdateBounds
{
    // Chunk size for bounded reads and copies.
    internal const int BufferSize = 64 * 1024;

    // Reads the whole stream unless it holds more than maxBytes; oversized by
    // even one byte, and nothing is returned.
    internal static bool TryReadAll(Stream input, int maxBytes, out byte[] bytes)
    {
        bytes = null;
        if (input == null || maxBytes < 0) return false;
        using (MemoryStream memory = new MemoryStream())
        {
            byte[] buffer = new byte[BufferSize];
            int total = 0;
            while (true)
            {
                int left = maxBytes - total;
                // Once fewer than a buffer's worth of bytes remain, this asks for one byte more
                // than allowed. For example, with maxBytes 10: the first ask is 11 and a read of
                // 10 leaves left at 0. The next ask is 1, and any byte returned then means the
                // stream is too large.
                int ask = left >= BufferSize ? BufferSize : left + 1;
                int read = input.Read(buffer, 0, ask);
                // A read of zero bytes marks the end of the stream; a stream of exactly maxBytes
                // returns true.
                if (read <= 0) break;
                if (read > left) return false;
                memory.Write(buffer, 0, read);
                total += read;
            }
            bytes = memory.ToArray();
            return true;
        }
    }

    // Copies at most maxBytes, reporting progress when a callback is given.
    // On over-limit the destination already holds what was written and
    // TooLargeException is thrown; the caller must discard the partial output.
    internal static long Copy(Stream input, Stream output, long maxBytes, Action<long> progress)
    {
        if (input == null || output == null || maxBytes < 0) throw new ArgumentException("invalid copy");
        byte[] buffer = new byte[BufferSize];
        long total = 0;
        while (true)
        {
            long left = maxBytes - total;
            int ask = left >= BufferSize ? BufferSize : (int)(left + 1);
            int read = input.Read(buffer, 0, ask);
            if (read <= 0) break;
            if (read > left)
            {
                long wanted = left;
                // Writes only the bytes still allowed, so the output holds exactly maxBytes bytes
                // when the exception is thrown.
                if (wanted > 0)
                {
                    output.Write(buffer, 0, (int)wanted);
                    total += wanted;
                }
                throw new TooLargeException();
            }
            output.Write(buffer, 0, read);
            total += read;
            // Reports the running total after each chunk that is accepted whole. The over-limit
            // chunk is not reported.
            if (progress != null) progress(total);
        }
        return total;
    }

    internal sealed class TooLargeException : Exception
    {
        internal TooLargeException() : base("The data is larger than the size allowed.") { }
    }
}
