/*
 * Endless IEEE-float silence at the given sample rate and channel count. The mixers add it as
 * their first input, so their bus always has a source in the mixing format.
 */
using NAudio.Wave;

namespace App2;

internal sealed class AudioFormat : ISampleProvider
{
	public WaveFormat WaveFormat { get; }

	public AudioFormat(int sampleRate, int channels)
	{
		WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
	}

	public int Read(float[] buffer, int offset, int count)
	{
		Array.Clear(buffer, offset, count);
		return count;
	}
}
