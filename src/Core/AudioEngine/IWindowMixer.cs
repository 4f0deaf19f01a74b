/*
 * What the window mixers (Player, Pautas, Schedule, Shots) have in common: sources are added and
 * removed as wrappers, SourceEnded reports the wrapper whose input ran out, and the bus is read
 * from WindowOutput with its fader, gain and meters.
 */
using NAudio.Wave;
using EvreRia.Core.DSP;

namespace EvreRia.Core.AudioEngine;

public interface IWindowMixer
{
    DspChain DspChain { get; }
    float Fader { get; set; }
    float InputGain { get; set; }
    float LevelL { get; }
    float LevelR { get; }
    float PeakL { get; }
    float PeakR { get; }
    ISampleProvider WindowOutput { get; }
    event EventHandler<ISampleProvider>? SourceEnded;
    void SetEq(int bassDb, int midDb, int trebleDb);
    ISampleProvider AddSource(ISampleProvider source);
    void RemoveSource(ISampleProvider converted);
    void ReAddSource(ISampleProvider source);
}
