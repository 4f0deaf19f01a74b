/*
 * Adapts a sample provider toward a target sample rate and channel count; a source whose format
 * already equals the target is returned as is. Resampling comes before channel changes.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace App2
{
	internal static class WaveFormatConverter
	{
		public static ISampleProvider ConvertTo(this ISampleProvider source, WaveFormat targetFormat)
		{
			if (source.WaveFormat.Equals(targetFormat))
			{
				return source;
			}
			if (source.WaveFormat.SampleRate != targetFormat.SampleRate)
			{
				source = new WdlResamplingSampleProvider(source, targetFormat.SampleRate);
			}
			if (source.WaveFormat.Channels != targetFormat.Channels)
			{
				// Any source with more than one channel is downmixed to mono, and mono becomes
				// stereo; 48 kHz mono aimed at 44.1 kHz stereo is resampled, then doubled to
				// stereo.
				source = ((source.WaveFormat.Channels != 1) ? new StereoToMonoSampleProvider(source) : new MonoToStereoSampleProvider(source));
			}
			return source;
		}
	}
}
