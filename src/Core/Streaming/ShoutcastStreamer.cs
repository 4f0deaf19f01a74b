/*
 * Sends MP3 to a Shoutcast v1 server over a raw TCP socket, following the same pattern as the
 * Icecast streamer. Connect writes a plain-text handshake, judges the reply from ResponseReader,
 * and keeps the socket open for Send. A failed write marks the streamer down and retries Connect
 * once after 3 s. Titles go out as fire-and-forget GETs to admin.cgi.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App2;
using EvreRia.Core.Streaming;

namespace EvreRia.Core.Streaming;

/// <summary>
/// Streams MP3 data to a Shoutcast v1 DNAS server.
///
/// Protocol (source client → Shoutcast v1):
///   Auth line    : password\r\n  (the server answers OK2 when it is right)
///   Metadata     : icy-name / icy-genre / icy-pub / icy-br
/// </summary>
public class ShoutcastStreamer : IDisposable
{
    private readonly StreamConfig _cfg;
    private TcpClient?     _client;
    private NetworkStream? _stream;
    private bool           _connected;
    public string? ConnectError { get; private set; }

    public ShoutcastStreamer(StreamConfig cfg) { _cfg = cfg; }

    public bool Connect()
    {
        ConnectError = null;
        try
        {
            _client = new TcpClient(_cfg.Host, _cfg.Port) { SendTimeout = 8000 };
            _stream = _client.GetStream();

            // Plain text lines rather than an HTTP request line: the password line first, then the
            // icy-* station fields, ended by a blank line.
            string header =
                $"{_cfg.Password}\r\n" +
                $"icy-name:{_cfg.Name}\r\n" +
                $"icy-genre:{_cfg.Genre}\r\n" +
                $"icy-pub:{(_cfg.IsPublic ? 1 : 0)}\r\n" +
                $"icy-br:{_cfg.BitRate}\r\n" +
                "\r\n";

            _stream.Write(Encoding.ASCII.GetBytes(header));
            _stream.Flush();

            // Read response with 3-second timeout
            string response = ResponseReader.ReadHttpResponse(_stream);
            string firstLine = response.Split('\n')[0].Trim();

            if (response.Length == 0)
            {
                _connected = true;
                return true;
            }

            // An empty reply counts as connected; otherwise the text must be the v1 server's "OK2"
            // or contain "200".
            if (!response.StartsWith("OK2") && !response.Contains("200"))
            {
                ConnectError = firstLine.Length > 0 ? firstLine : "Servidor rechazó la conexión";
                _connected   = false;
                Disconnect();
                return false;
            }

            _connected = true;
            return true;
        }
        catch (Exception ex)
        {
            ConnectError = ex.Message;
            _connected   = false;
            return false;
        }
    }

    public void Send(byte[] data)
    {
        if (!_connected || _stream == null) return;
        // On a write failure the stream is marked down and Connect is retried once after 3 s on
        // the thread pool, with its result discarded.
        try   { _stream.Write(data, 0, data.Length); }
        catch { _connected = false; Task.Delay(3000).ContinueWith(_ => Connect()); }
    }

    /// <summary>
    /// Update metadata dynamically via an HTTP GET to /admin.cgi?mode=updinfo&song=...
    /// </summary>
    public void UpdateTitle(string title)
    {
        if (!_connected) return;
        // No mount parameter is sent; only the song is percent-encoded.
        string url = $"http://{_cfg.Host}:{_cfg.Port}/admin.cgi?mode=updinfo&song={Uri.EscapeDataString(title)}";
        // Uses user "admin" with the configured password, sent as a raw Authorization header
        // value.
        string auth = "Basic " + Convert.ToBase64String(
            Encoding.ASCII.GetBytes("admin:" + _cfg.Password));
        // Fire-and-forget on the thread pool with a 5 s timeout; status and errors are ignored.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            http.DefaultRequestHeaders.Add("Authorization", auth);
            try { await http.GetAsync(url).ConfigureAwait(false); }
            catch { /* fire-and-forget, ignore errors */ }
        });
    }

    public void Disconnect()
    {
        // Once this is false, later Send and UpdateTitle calls return early.
        _connected = false;
        _stream?.Close();
        _client?.Close();
    }

    public void Dispose() => Disconnect();
}
