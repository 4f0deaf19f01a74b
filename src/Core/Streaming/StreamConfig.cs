/*
 * Holds one server's settings: where to connect, the credentials and mount point, and station
 * details the streamers put into their handshake headers. Defaults apply to any property left
 * unset.
 */
namespace EvreRia.Core.Streaming;

public class StreamConfig
{
    public string Host       { get; set; } = "localhost";
    public int    Port       { get; set; } = 8000;
    public string Username   { get; set; } = "source";
    public string Password   { get; set; } = "hackme";
    public string MountPoint { get; set; } = "/stream";
    public string Name       { get; set; } = "EvreRia";
    public string Genre      { get; set; } = "Music";
    public bool   IsPublic   { get; set; } = true;
    public int    BitRate    { get; set; } = 128;   // kbps  (Shoutcast bitrate metadata)
    public int    SampleRate { get; set; } = 44100; // Hz    (audio-info ice-samplerate)
    public int    StreamId   { get; set; } = 1;
}
