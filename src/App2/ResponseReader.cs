/*
 * Reads a server's reply to a source handshake as ASCII text. It stops at the end of the headers,
 * at a pause after a complete line, when the socket closes or when the read times out. Both shown
 * streamers call it right after sending their headers and judge success from the returned text.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace App2;

/// <summary>
/// Reads an HTTP response from a NetworkStream without consuming
/// subsequently arriving MP3 data.
///
/// Reads chunks and stops as soon as \r\n\r\n or \n\n appears
/// (end of HTTP headers) OR when DataAvailable == 0 and a line has arrived.
/// </summary>
internal static class ResponseReader
{
    /// <summary>
    /// Reads from <paramref name="stream"/> with a <paramref name="timeoutMs"/> ms deadline.
    /// Returns whatever text was in the HTTP response (before any MP3 audio bytes).
    /// An empty string means no response was received.
    /// </summary>
    public static string ReadHttpResponse(NetworkStream stream, int timeoutMs = 3000)
    {
        var sb   = new StringBuilder();
        var buf  = new byte[256];

        // Non-blocking-ish: use ReadTimeout and stop early once headers are complete
        int saved = stream.ReadTimeout;
        // The caller's ReadTimeout is restored in finally, so later reads on the socket keep their
        // own setting.
        stream.ReadTimeout = timeoutMs;
        try
        {
            while (true)
            {
                int n;
                // Only a socket timeout is absorbed, returning what was read so far; other I/O
                // errors reach the catch in the caller's Connect.
                try   { n = stream.Read(buf, 0, buf.Length); }
                catch (System.IO.IOException ioEx)
                    when (ioEx.InnerException is System.Net.Sockets.SocketException se
                          && se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
                    { break; }   // deadline reached → return whatever we have

                // Zero bytes means the peer closed the connection.
                if (n == 0) break;

                sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                // The third test below ends a short reply, such as a lone status line, once
                // nothing more is buffered, instead of waiting out the timeout.
                string current = sb.ToString();

                // End of HTTP response headers — stop reading immediately so the
                // subsequent MP3 data stays in the socket buffer
                if (current.Contains("\r\n\r\n") ||
                    current.Contains("\n\n") ||
                    // Some servers only send \r\n at the end
                    (!stream.DataAvailable && current.Contains('\n')))
                    break;
            }
        }
        finally { stream.ReadTimeout = saved; }
        return sb.ToString();
    }
}
