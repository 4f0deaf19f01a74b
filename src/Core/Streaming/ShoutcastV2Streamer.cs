/*
 * Pushes an MP3 stream to a Shoutcast v2 server over one raw TCP connection and updates the song
 * title through a separate HTTP request. Connect sends a hand-built HTTP/1.0 PUT header with Basic
 * credentials and icy- metadata, then reads the reply to decide whether the server accepted it.
 * Send writes audio bytes onto that same stream. The _connected flag gates Send and UpdateTitle,
 * so both do nothing until Connect succeeds; a failed write clears the flag and schedules a new
 * Connect three seconds later.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EvreRia.Core.Streaming;

/// <summary>
/// Envía audio MP3 a un servidor Shoutcast V2 mediante PUT HTTP.
/// </summary>
public class ShoutcastV2Streamer : IDisposable
{
    private readonly StreamConfig _cfg;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private bool _connected;
    /// <summary>
    /// Holds the last failure reason: the server's status line, a fixed rejection text or an
    /// exception message. Connect resets it to null when it starts.
    /// </summary>
    private string? _connectError;

    public ShoutcastV2Streamer(StreamConfig cfg)
    {
        _cfg = cfg;
    }

    public string? ConnectError
    {
        get => _connectError;
        private set => _connectError = value;
    }

    /// <summary>
    /// Intenta conectar. Lee la respuesta del servidor — si hay una respuesta
    /// inmediata que NO sea 200 OK, la conexión se considera fallida.
    /// </summary>
    public bool Connect()
    {
        ConnectError = null;
        try
        {
            // This TcpClient constructor connects synchronously and throws on failure, which lands
            // in the catch below. SendTimeout bounds each later blocking write, including the ones
            // in Send.
            _tcp = new TcpClient(_cfg.Host, _cfg.Port) { SendTimeout = 8_000 };
            _stream = _tcp.GetStream();

            var credentials = Convert.ToBase64String(
                Encoding.ASCII.GetBytes($"{_cfg.Username}:{_cfg.Password}"));

            // The double CRLF closes the header block, so the bytes that Send writes afterwards
            // follow directly as the body.
            var request =
                $"PUT /;stream/{_cfg.StreamId} HTTP/1.0\r\n" +
                $"Authorization: Basic {credentials}\r\n" +
                $"Host: {_cfg.Host}:{_cfg.Port}\r\n" +
                $"User-Agent: EvreRia\r\n" +
                $"Content-Type: audio/mpeg\r\n" +
                $"icy-name: {_cfg.Name}\r\n" +
                $"icy-genre: {_cfg.Genre}\r\n" +
                $"icy-pub: {(_cfg.IsPublic ? 1 : 0)}\r\n" +
                $"icy-br: {_cfg.BitRate}\r\n\r\n";

            var bytes = Encoding.ASCII.GetBytes(request);
            _stream.Write(bytes);
            _stream.Flush();

            // Espera hasta 3s a que llegue la respuesta del servidor.
            var response = App2.ResponseReader.ReadHttpResponse(_stream, 3000);
            // La línea de respuesta en sí (ej "HTTP/1.0 200 OK") — el resto son
            // cabeceras que solo sirven para decidir acceptado/rechazado.
            var statusLine = response.Split('\n')[0].Trim();

            // Si no hay respuesta en el plazo del timeout → asumir que ha aceptado.
            if (response.Length == 0)
            {
                _connected = true;
                return true;
            }

            // This is a substring test over the whole reply, headers included. On failure the
            // first line, e.g. 'HTTP/1.0 401 Unauthorized', becomes ConnectError and the socket is
            // closed.
            if (!response.Contains("200"))
            {
                ConnectError = statusLine.Length > 0
                    ? statusLine
                    : "Servidor rechazó la conexión";
                _connected = false;
                Disconnect();
                return false;
            }

            _connected = true;
            return true;
        }
        catch (Exception ex)
        {
            ConnectError = ex.Message;
            _connected = false;
            return false;
        }
    }

    public void Send(byte[] data)
    {
        if (!_connected || _stream == null) return;
        try
        {
            _stream.Write(data, 0, data.Length);
        }
        catch
        {
            _connected = false;
            // Intentar reconectar en background
            _ = Task.Delay(3000).ContinueWith(_ => Connect());
        }
    }

    public void UpdateTitle(string title)
    {
        if (!_connected) return;

        // Uri.EscapeDataString turns 'A & B' into song=A%20%26%20B. The call authenticates as user
        // admin with the stream password, runs in the background and ignores any error or
        // response.
        var url = $"http://{_cfg.Host}:{_cfg.Port}/admin.cgi" +
                  $"?sid={_cfg.StreamId}&mode=updinfo&song={Uri.EscapeDataString(title)}";

        var authHeader = "Basic " + Convert.ToBase64String(
            Encoding.ASCII.GetBytes($"admin:{_cfg.Password}"));

        _ = Task.Run(async () =>
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                client.DefaultRequestHeaders.Add("Authorization", authHeader);
                await client.GetAsync(url).ConfigureAwait(false);
            }
            catch { }
        });
    }

    public void Disconnect()
    {
        _connected = false;
        _stream?.Close();
        _tcp?.Close();
    }

    public void Dispose() => Disconnect();
}
