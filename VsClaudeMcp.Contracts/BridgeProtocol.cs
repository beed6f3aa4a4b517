using System;
using System.IO;

namespace VsClaudeMcp.Contracts
{
    /// <summary>
    /// The pipe between the MCP server and the extension: one pipe per Visual Studio process, and
    /// length-prefixed frames on it (a 4-byte little-endian length, then that many bytes of UTF-8
    /// JSON).
    /// </summary>
    public static class BridgeProtocol
    {
        /// <summary>The version both sides speak; a caller with another one gets a mismatch reply.</summary>
        public const int Version = 1;

        /// <summary>The pipe the extension inside the Visual Studio with this process id listens on.</summary>
        public static string PipeName(int processId) => "vs-claude-mcp-bridge-" + processId;

        /// <summary>
        /// Reads one frame. Null when the other side closed before a frame began; an IOException
        /// when the pipe broke inside one.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = new byte[4];
            int got = ReadFully(stream, header);
            if (got == 0)
                return null;
            if (got < header.Length)
                throw new IOException("The pipe closed inside a frame header.");

            int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;

            var body = new byte[length];
            if (ReadFully(stream, body) < length)
                throw new IOException("The pipe closed inside a frame of " + length + " bytes.");
            return body;
        }

        /// <summary>Writes one frame and flushes it.</summary>
        public static void WriteFrame(Stream stream, byte[] payload)
        {
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            int length = payload.Length;
            var frame = new byte[4 + length];
            frame[0] = (byte)length;
            frame[1] = (byte)(length >> 8);
            frame[2] = (byte)(length >> 16);
            frame[3] = (byte)(length >> 24);
            Buffer.BlockCopy(payload, 0, frame, 4, length);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        private static int ReadFully(Stream stream, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = stream.Read(buffer, total, buffer.Length - total);
                if (n == 0)
                    break;
                total += n;
            }
            return total;
        }
    }
}
