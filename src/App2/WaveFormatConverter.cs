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
				// Stereo aimed at mono is downmixed and mono aimed at stereo doubled; 48 kHz mono
				// aimed at 44.1 kHz stereo is resampled, then doubled to stereo. Any other count is
				// mapped channel by channel, output n taking source channel n modulo the source
				// count, so 5.1 aimed at stereo keeps its front pair.
				source = ((source.WaveFormat.Channels == 2 && targetFormat.Channels == 1) ? new StereoToMonoSampleProvider(source)
					: (source.WaveFormat.Channels == 1 && targetFormat.Channels == 2) ? new MonoToStereoSampleProvider(source)
					: new MultiplexingSampleProvider(new[] { source }, targetFormat.Channels));
			}
			return source;
		}
	}
}
