/*
 * Scales a sample stream by a gain that ramps linearly from 0 to 1 or from 1 to 0. FadeEffect
 * wraps each input in a new FadeSampleProvider and keeps only the latest one. StartFadeIn and
 * StartFadeOut act on that provider and do nothing before Process is called. Each Begin call
 * resets the gain and computes a per-sample step, and Read applies the gain and then advances it
 * sample by sample.
 */
using System;
using NAudio.Wave;
using App2;

namespace EvreRia.Core.DSP.Effects
{
    public class FadeEffect : IDspEffect
    {
        public bool IsEnabled { get; set; } = false;
        public float FadeInSeconds { get; set; } = 1.0f;
        public float FadeOutSeconds { get; set; } = 2.0f;

        /// <summary>
        /// Replaced on every Process call, so only the newest provider receives fade commands.
        /// </summary>
        private FadeSampleProvider? _fader;

        public ISampleProvider Process(ISampleProvider input)
        {
            _fader = new FadeSampleProvider(input, FadeInSeconds, FadeOutSeconds);
            return _fader;
        }

        public void StartFadeIn() => _fader?.BeginFadeIn();
        public void StartFadeOut() => _fader?.BeginFadeOut();
    }
}

namespace App2
{
    internal class FadeSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private FadeState _state;
        /// <summary>
        /// Before any Begin call, _multiplierStep is 0 and this stays 1.0, so samples pass through
        /// unchanged whatever the state.
        /// </summary>
        private double _multiplier = 1.0;
        private readonly float _fadeInSeconds;
        private readonly float _fadeOutSeconds;

        public WaveFormat WaveFormat => _source.WaveFormat;

        public FadeSampleProvider(ISampleProvider source, float fadeInSec, float fadeOutSec)
        {
            _source = source;
            // These store the fade durations in seconds; the per-sample step is derived from them
            // in the Begin methods.
            _fadeInSeconds = fadeInSec;
            _fadeOutSeconds = fadeOutSec;
        }

        public void BeginFadeIn()
        {
            _state = FadeState.FadingIn;
            _multiplier = 0.0;
            // The step counts every interleaved sample; for example, 44100 Hz stereo over 1 s
            // gives 1/88200 per sample. A duration of 0 gives an infinite step, so the gain jumps
            // to 1 after the first sample.
            _multiplierStep = 1.0 / (_source.WaveFormat.SampleRate * _source.WaveFormat.Channels * _fadeInSeconds);
        }

        public void BeginFadeOut()
        {
            _state = FadeState.FadingOut;
            _multiplier = 1.0;
            _multiplierStep = 1.0 / (_source.WaveFormat.SampleRate * _source.WaveFormat.Channels * _fadeOutSeconds);
        }

        private double _multiplierStep;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);

            for (int i = 0; i < read; i++)
            {
                // The gain is applied before it is advanced, so the first sample after BeginFadeIn
                // is silent.
                buffer[offset + i] *= (float)_multiplier;

                switch (_state)
                {
                    case FadeState.FadingIn:
                        _multiplier = Math.Min(1.0, _multiplier + _multiplierStep);
                        if (_multiplier >= 1.0) _state = FadeState.Normal;
                        break;
                    case FadeState.FadingOut:
                        // Fade-out has no end state, so the gain holds at 0 and output stays
                        // silent until the next Begin call.
                        _multiplier = Math.Max(0.0, _multiplier - _multiplierStep);
                        break;
                }
            }
            return read;
        }
    }
}
