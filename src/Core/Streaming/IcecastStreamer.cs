/*
 * Sends MP3 to an Icecast mount over a raw TCP socket. Connect writes an HTTP/1.0 PUT with Basic
 * credentials and ice-* headers, judges the reply text from ResponseReader, and leaves the socket
 * open for Send to write audio bytes directly. A failed write marks the streamer down and
 * schedules one new Connect after 3 s, dropping audio in the meantime. Title changes go out
 * separately as fire-and-forget HTTP GETs to the admin metadata endpoint. ConnectError holds the
 * reason whenever Connect returns false.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App2;
using EvreRia.Core.Streaming;

namespace EvreRia.Core.Streaming;

/// <summary>
/// Streams MP3 data to an Icecast server using HTTP PUT.
///
/// Protocol (source client → Icecast 2.x):
///   Request : PUT /mount HTTP/1.0
///             Authorization: Basic &lt;base64(user:pass)&gt;
///             Host: host:port
///             User-Agent: EvreRia
///             Content-Type: audio/mpeg
///             ice-name / ice-genre / ice-public / ice-audio-info
///   Response: HTTP/1.0 200 OK   ← server accepts the stream
/// </summary>
public class IcecastStreamer : IDisposable
{
    private readonly StreamConfig _cfg;
    private TcpClient?     _client;
    private NetworkStream? _stream;
    private bool           _connected;
    public string? ConnectError { get; private set; }

    public IcecastStreamer(StreamConfig cfg) { _cfg = cfg; }

    public bool Connect()
    {
        ConnectError = null;
        try
        {
            // The constructor resolves and connects synchronously; a failure throws and ends up in
            // ConnectError. SendTimeout makes a stalled write throw after 8 s, which Send turns
            // into a reconnect.
            _client = new TcpClient(_cfg.Host, _cfg.Port) { SendTimeout = 8000 };
            _stream = _client.GetStream();

            // Build Basic auth header
            string auth = Convert.ToBase64String(
                Encoding.ASCII.GetBytes(_cfg.Username + ":" + _cfg.Password));

            string request =
                $"PUT {_cfg.MountPoint} HTTP/1.0\r\n" +
                $"Authorization: Basic {auth}\r\n" +
                $"Host: {_cfg.Host}:{_cfg.Port}\r\n" +
                $"User-Agent: EvreRia\r\n" +
                $"Content-Type: audio/mpeg\r\n" +
                $"ice-name: {_cfg.Name}\r\n" +
                $"ice-genre: {_cfg.Genre}\r\n" +
                $"ice-public: {(_cfg.IsPublic ? 1 : 0)}\r\n" +
                $"ice-audio-info: ice-samplerate={_cfg.SampleRate};ice-bitrate={_cfg.BitRate};ice-channels=2\r\n" +
                $"icy-metaint: 0\r\n" +
                "\r\n";

            _stream.Write(Encoding.ASCII.GetBytes(request));
            _stream.Flush();

            // Read response with 3-second timeout.
            // Icecast may complete the HTTP exchange and then immediately start
            // receiving MP3 data. Use DataAvailable to avoid reading MP3 bytes
            // into the HTTP response buffer and mistaking them for an error.
            string response = ResponseReader.ReadHttpResponse(_stream);
            // On rejection the first line, e.g. "HTTP/1.0 401 Unauthorized", becomes ConnectError.
            string firstLine = response.Split('\n')[0].Trim();

            // No response → treat as connected.
            if (response.Length == 0)
            {
                _connected = true;
                return true;
            }

            // Any reply text containing "200" anywhere counts as accepted, not only a 200 status
            // code.
            if (!response.Contains("200"))
            {
                ConnectError = firstLine.Length > 0 ? firstLine : "Servidor rechazó la conexión";
                _connected   = false;
                // Closes the socket of the rejected attempt.
                Disconnect();
                return false;
            }

            _connected = true;
            return true;
        }
        catch (Exception ex)
        {
            // Covers DNS failures, refused connections and handshake write errors.
            ConnectError = ex.Message;
            _connected   = false;
            return false;
        }
    }

    public void Send(byte[] data)
    {
        // Bytes sent while disconnected, including during the reconnect delay, are dropped.
        if (!_connected || _stream == null) return;
        // Any write failure, including the 8 s send timeout, marks the stream down and schedules a
        // new Connect.
        try   { _stream.Write(data, 0, data.Length); }
        catch { _connected = false; Reconnect(); }
    }

    /// <summary>
    /// Update metadata without reconnecting — uses Icecast admin HTTP API.
    /// </summary>
    public void UpdateTitle(string title)
    {
        if (!_connected) return;
        // Mount and title are both percent-encoded, e.g. "/stream" → "%2Fstream" and "A & B" →
        // "A%20%26%20B".
        string url = $"http://{_cfg.Host}:{_cfg.Port}/admin/metadata" +
                     $"?mode=updinfo&mount={Uri.EscapeDataString(_cfg.MountPoint)}&song={Uri.EscapeDataString(title)}";
        // Authenticates as user "source" with the configured password, not with Username.
        string auth = Convert.ToBase64String(
            Encoding.ASCII.GetBytes("source:" + _cfg.Password));
        // Runs on the thread pool so the caller never waits; the response status and any error are
        // ignored.
        _ = Task.Run(async () =>
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Basic", auth);
            try { await http.GetAsync(url).ConfigureAwait(false); }
            catch { /* fire-and-forget */ }
        });
    }

    private void Reconnect()
    {
        // Connect runs on a thread-pool thread after 3 s and its result is discarded. If it fails,
        // the streamer stays disconnected, and because Send then returns early, nothing here tries
        // again.
        Task.Delay(3000).ContinueWith(_ => Connect());
    }

    public void Disconnect()
    {
        // Cleared first so Send and UpdateTitle stop before the socket is closed.
        _connected = false;
        _stream?.Close();
        _client?.Close();
    }

    public void Dispose() => Disconnect();
}
