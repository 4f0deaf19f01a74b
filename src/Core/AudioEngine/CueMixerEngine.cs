/*
 * Sums any number of track sources into one stereo float bus, applies a clamped bus volume,
 * measures peaks, and plays the result through a PhysicalChannelRouter on the cue device chosen in
 * settings. The chain mixer → volume → metering stays the same for the engine's whole life. The
 * router and WASAPI output are rebuilt whenever the settings service reports a device change,
 * while channel or mono changes only retarget the existing router. Tracks are added and removed by
 * the converted provider that AddSource returns.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;

namespace EvreRia.Core.AudioEngine
{
    /// <summary>
    /// Mezclador central del Bus de Cue. Recibe N fuentes (cada track),
    /// las suma con MixingSampleProvider y aplica un VolumeSampleProvider final.
    /// El resultado se reproduce en la salida configurada del bus de Cue.
    /// </summary>

    public sealed class CueMixerEngine : IDisposable
    {
        /// <summary>
        /// ReadFully makes the mixer return full blocks, padded with zeros when inputs are short or
        /// absent, so the bus output keeps running.
        /// </summary>
        private readonly MixingSampleProvider _mixer;
        private readonly WaveFormat _waveFormat;
        private readonly VolumeSampleProvider _volumeControl;
        private readonly MeteringSampleProvider _metering;
        private readonly AppSettingsService _settingsService;
        
        /// <summary>
        /// Forwards the mixer's input-ended notification with the provider that ended, which is the
        /// converted one returned by AddSource.
        /// </summary>
        public event EventHandler<ISampleProvider>? SourceEnded;

        // Router del bus fijo a hardware físico (ej. canales 3/4 en interfaces multicanal)
        private PhysicalChannelRouter?   _busRouter;
        private WasapiOut?               _busOutput;
        private readonly object          _busLock = new object();

        /// <summary>Nivel del bus (0.0 – 2.0).</summary>
        public float Volume { get => _volumeControl.Volume; set => _volumeControl.Volume = Math.Clamp(value, 0f, 2f); }
        public float PeakL => _metering.PeakL;
        public float PeakR => _metering.PeakR;
        
        public CueMixerEngine(AppSettingsService settings, int sampleRate = 44100)
        {
            _settingsService = settings;
            _waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);
            _mixer = new MixingSampleProvider(_waveFormat) { ReadFully = true };
            _mixer.MixerInputEnded += (_, e) => SourceEnded?.Invoke(this, e.SampleProvider);
            
            // Added before any track and never removed by this class.
            var silence = new global::App2.AudioFormat(sampleRate, 2);
            _mixer.AddMixerInput(silence);
            
            _volumeControl = new VolumeSampleProvider(_mixer) { Volume = 1.0f };
            // Metering sits after the volume stage, so PeakL and PeakR reflect the bus level.
            _metering = new MeteringSampleProvider(_volumeControl);

            // Suscribirse a cambios de Hardware/Config
            _settingsService.BusPreviewChanged += OnBusPreviewChanged;
            // Device changes rebuild the whole output, whereas BusPreviewChanged only updates the
            // channel mapping.
            _settingsService.AllAudioDevicesChanged += RebuildBusOutput;

            // Arrancar el dispositivo de salida para el bus
            RebuildBusOutput();
        }

        /// <summary>Añade un track al mezclador. Devuelve el ISampleProvider interno (para poder removerlo luego).</summary>
        public ISampleProvider AddSource(ISampleProvider source)
        {
            // Every track is converted to the bus format. RemoveSource needs this converted
            // instance; passing the original source will not match.
            var converted = global::App2.WaveFormatConverter.ConvertTo(source, _waveFormat);
            _mixer.AddMixerInput(converted);
            return converted;
        }

        /// <summary>Remueve un track del mezclador por referencia.</summary>
        public void RemoveSource(ISampleProvider converted)
        {
            _mixer.RemoveMixerInput(converted);
        }

        private void OnBusPreviewChanged()
        {
            var b = _settingsService.Settings.CueBus;
            // Does nothing when no router exists, for example after a failed rebuild.
            _busRouter?.SetChannels(b.IsMono, b.ChannelL, b.ChannelR);
        }

        private void RebuildBusOutput()
        {
            // The lock keeps a rebuild and Dispose from working on _busOutput at the same time.
            lock (_busLock)
            {
                try { _busOutput?.Stop(); } catch { }
                _busOutput?.Dispose();
                _busOutput = null;
                _busRouter = null;

                var b = _settingsService.Settings.CueBus;
                // The new router wraps the same metering stage, so tracks and volume carry over
                // across device changes. If the device can't be opened, the output and router are
                // cleared and the bus stays silent until the next device change.
                try
                {
                    // Necesitamos saber los canales físicos del bus
                    int totalChannels = WasapiHelper.GetOutputChannelCount(b.DeviceId);
                    
                    // Como el CueMixerEngine genera 2 canales (stereo), usamos el PhysicalChannelRouter 
                    _busRouter = new PhysicalChannelRouter(_metering, totalChannels, b.ChannelL, b.ChannelR, b.IsMono);
                    _busOutput = WasapiHelper.CreateOutput(b.DeviceId, 200);
                    _busOutput.Init(_busRouter);
                    _busOutput.Play();
                }
                catch { _busOutput?.Dispose(); _busOutput = null; _busRouter = null; }
            }
        }

        public void Dispose()
        {
            // Handlers are removed first so no rebuild starts during teardown.
            _settingsService.BusPreviewChanged -= OnBusPreviewChanged;
            _settingsService.AllAudioDevicesChanged -= RebuildBusOutput;
            
            lock (_busLock)
            {
                try { _busOutput?.Stop(); } catch { }
                _busOutput?.Dispose();
                _busOutput = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
