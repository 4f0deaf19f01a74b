/*
 * Scales each sample by a volume that ramps linearly toward a target, one step per sample, with
 * SetDucking switching the target between the duck level and 1.
 */
using System;
using NAudio.Wave;

namespace App2;

internal class DuckingProcessor : ISampleProvider
{
    private readonly ISampleProvider _source;
    private float _currentVolume = 1f;
    private float _targetVolume = 1f;
    private float _stepPerSample;
    private readonly float _duckLevel;
    private readonly float _fadeDurationSamples;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public DuckingProcessor(ISampleProvider source, float duckLevel, float fadeSeconds)
    {
        _source = source;
        _duckLevel = duckLevel;
        _fadeDurationSamples = source.WaveFormat.SampleRate * fadeSeconds;
    }

    /// <summary>Turn ducking on/off. Fades over the configured duration.</summary>
    public void SetDucking(bool ducking)
    {
        _targetVolume = ducking ? _duckLevel : 1f;
        // The step is sized from the current distance, so a fade lasts the configured time from
        // wherever it starts: 0.3 s at 48000 Hz is 14400 samples, and 1 to 0.15 gives about
        // 0.000059 per sample. A zero duration makes the step infinite, and the clamp then snaps
        // to the target.
        _stepPerSample = Math.Abs(_targetVolume - _currentVolume) / _fadeDurationSamples;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);

        for (int i = 0; i < samplesRead; i++)
        {
            if (Math.Abs(_currentVolume - _targetVolume) > 0.001f)
            {
                _currentVolume += _currentVolume < _targetVolume ? _stepPerSample : -_stepPerSample;
                _currentVolume = Math.Clamp(_currentVolume, Math.Min(_duckLevel, 1f), 1f);
            }

            buffer[offset + i] *= _currentVolume;
        }

        return samplesRead;
    }
}
