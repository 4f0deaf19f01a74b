/*
 * Owns four independent AudioInputBus instances and one LoopbackBus and exposes each one so
 * callers can start it with its own devices. It stops all of them whenever the settings service
 * reports that the set of audio devices changed.
 */
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;
using NAudio.Dsp;
using EvreRia.Core;

namespace EvreRia.Core.AudioEngine
{
    public sealed class AudioInputService : IDisposable
    {
        private readonly AppSettingsService? _settingsService;

        // Buses de entrada independientes
        private readonly AudioInputBus _mic    = new();
        private readonly AudioInputBus _micCue = new();
        private readonly AudioInputBus _aux    = new();
        private readonly AudioInputBus _auxCue = new();
        private readonly LoopbackBus   _master = new();

        public AudioInputBus   Mic          => _mic;
        public AudioInputBus   MicCue       => _micCue;
        public AudioInputBus   Aux          => _aux;
        public AudioInputBus   AuxCue       => _auxCue;
        public LoopbackBus     MasterLoopback => _master;

        public AudioInputService(AppSettingsService? settingsService = null)
        {
            _settingsService = settingsService;
            if (_settingsService != null)
            {
                // Without a settings service, device changes are not handled and the buses keep
                // running until they are stopped or disposed.
                _settingsService.AllAudioDevicesChanged += OnAllAudioDevicesChanged;
            }
        }

        private void OnAllAudioDevicesChanged()
        {
            // Detenemos todas las entradas cuando cambian los dispositivos de audio
            _mic.Stop();
            // Buses are only stopped, not restarted, so callers must call Start again with the new
            // device ids.
            _micCue.Stop();
            _aux.Stop();
            _auxCue.Stop();
            _master.Stop();
        }

        public void Dispose()
        {
            // Unsubscribing first keeps a late device-change event from reaching buses that are
            // being disposed.
            if (_settingsService != null)
                _settingsService.AllAudioDevicesChanged -= OnAllAudioDevicesChanged;

            _mic.Dispose();
            _micCue.Dispose();
            _aux.Dispose();
            _auxCue.Dispose();
            _master.Dispose();
        }
    }
}
