/*
 * Wires the audio engine the way the app does, then checks it by pulling samples from mixer, chain
 * and effect outputs directly. Small helpers give endless constant sources, write 441 Hz stereo
 * sine WAV files and read 100 ms blocks. The tests cover several paths: deck playback through a
 * player mixer and its meters, the broadcast sum with master volume and output DSP, replacing a 48
 * kHz voice, a bus limiter preset with fade and ducking, and folder indexing with a watcher.
 */
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Core.DSP;
using EvreRia.Core.Indexer;
using EvreRia.Core.Streaming;
using EvreRia.Data;
using EvreRia.Data.Repositories;
using NAudio.Wave;
using Xunit;

namespace EvreRia.Tests;

/// <summary>
/// El motor de audio unido como en App.xaml.cs; sin dispositivo, las salidas se leen a mano.
/// Cada mixer de ventana aplica 0,95 de margen a la suma.
/// </summary>
public class AudioTests
{
    /// <summary>
    /// Every test source and mixer runs at this rate, so only the 48 kHz voice test needs
    /// conversion.
    /// </summary>
    private const int Rate = 44100;
    private const float Headroom = 0.95f;

    /// <summary>
    /// Always returns the full count and never ends, so each mixed sample is an exact constant that
    /// can be asserted sample by sample.
    /// </summary>
    private sealed class Constant(float value) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
        public int Read(float[] buffer, int offset, int count) { Array.Fill(buffer, value, offset, count); return count; }
    }

    /// <summary>
    /// Writes a stereo float sine wave with amplitude 0.5. At 44100 Hz one period is 100 frames,
    /// and 0.5 s gives 22050 frames. The path is returned so the caller can pass it on.
    /// </summary>
    private static string Tone(string path, double seconds, int rate = Rate)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, 2));
        for (int i = 0; i < (int)(rate * seconds); i++)
        {
            float s = 0.5f * MathF.Sin(2 * MathF.PI * 441 * i / rate);
            w.WriteSample(s); w.WriteSample(s);
        }
        return path;
    }

    private static float[] ReadBlock(ISampleProvider output)
    {
        // Rate / 10 * 2 = 8820 floats, which is 4410 stereo frames or 100 ms. If the provider
        // returns fewer samples, the test fails.
        var buf = new float[Rate / 10 * 2];
        Assert.Equal(buf.Length, output.Read(buf, 0, buf.Length));
        return buf;
    }

    private static AppSettingsService Settings()
    {
        TestEnvironment.UseTempAppData();
        return new AppSettingsService();
    }

    [Fact]
    public async Task Deck_ReproduceUnWav_EnElPlayerMixer_LosMedidoresLeenElTonoYTermina()
    {
        var wav = Tone(Path.Combine(TestEnvironment.UseTempAppData(), "deck-" + Guid.NewGuid().ToString("N") + ".wav"), 0.5);
        using var deck = new DeckPlayer("A");
        var ended = new TaskCompletionSource();
        deck.PlaybackEnded += _ => ended.TrySetResult();
        deck.Load(wav);
        deck.Play();
        using var mixer = new PlayerMixer(new App2.AudioFormat(Rate, 2), sampleRate: Rate);
        mixer.AddSource(deck.Output!);

        var block = ReadBlock(mixer.WindowOutput);
        // The block spans 44 whole periods and frame 25 lands exactly on the crest, so the maximum
        // is 0.5 × 0.95 = 0.475.
        Assert.Equal(0.5f * Headroom, block.Max(), 2);
        // Tono senoidal de amplitud A: RMS = A/√2, pico = A.
        Assert.Equal(0.5f * Headroom / MathF.Sqrt(2), mixer.LevelL, 2);
        // The peak meter reads the same 0.475 as the block maximum.
        Assert.Equal(0.5f * Headroom, mixer.PeakR, 2);

        // The 0.5 s file lasts about five blocks. Reads keep driving the deck, and the delays give
        // PlaybackEnded up to 50 rounds to arrive.
        for (int i = 0; i < 50 && !ended.Task.IsCompleted; i++) { ReadBlock(mixer.WindowOutput); await Task.Delay(20); }
        Assert.True(ended.Task.IsCompleted);
    }

    [Fact]
    public void BroadcastMixer_SumaDosMixersDeVentana_ConElVolumenMaster()
    {
        var settings = Settings();
        settings.Settings.MasterVolume = 0.5f;
        using var player = new PlayerMixer(new App2.AudioFormat(Rate, 2), settings, Rate);
        using var pautas = new PautasMixer(new App2.AudioFormat(Rate, 2), settings, Rate);
        using var shots = new ShotsMixer(new App2.AudioFormat(Rate, 2), settings, Rate);
        using var schedule = new ScheduleMixer(new App2.AudioFormat(Rate, 2), settings, Rate);
        player.AddSource(new Constant(0.2f));
        pautas.AddSource(new Constant(0.3f));
        using var engine = new MixerEngine(settings);
        using var broadcast = new BroadcastMixer(new StreamEncoder(), shots, player, pautas, schedule, settings, Rate, engine.OutputDsp);

        var block = ReadBlock(broadcast.Output);
        // Shots and schedule have no sources, so only 0.2 and 0.3 are summed: 0.5 × 0.95 × 0.5 =
        // 0.2375.
        Assert.All(block, s => Assert.Equal((0.2f + 0.3f) * Headroom * 0.5f, s, 3));
        Assert.Equal((0.2f + 0.3f) * Headroom * 0.5f, broadcast.LevelL, 3);

        // DSP de salida (Preferencias): MixerEngine aplica el preset del bus "OutputBus" a la cadena que procesa la mezcla al aire.
        settings.Settings.DspPresets.Add(new DspPreset { Name = "Salida", Limiter = { IsEnabled = true, Threshold = -20f } });
        settings.Settings.OutputDspEnabled = true;
        settings.NotifyDspPresetChanged("OutputBus", "Salida");
        // A −20 dB threshold is 10^(−1) = 0.1, so the constant 0.2375 is held at 0.1.
        Assert.All(ReadBlock(broadcast.Output), s => Assert.Equal(0.1f, s, 3));
    }

    [Fact]
    public void MixerEngine_OtraVozA48kHz_ReemplazaEnElMixerALaConvertida()
    {
        var folder = TestEnvironment.UseTempAppData();
        using var engine = new MixerEngine();
        // A 48 kHz la voz entra al mixer de 44,1 kHz por el conversor; la segunda debe sacar esa entrada.
        engine.LoadVoice(Tone(Path.Combine(folder, "voz1-" + Guid.NewGuid().ToString("N") + ".wav"), 0.2, 48000));
        engine.LoadVoice(Tone(Path.Combine(folder, "voz2-" + Guid.NewGuid().ToString("N") + ".wav"), 0.2, 48000));
        // Reads the private field named "mixer" by reflection, so renaming that field breaks this
        // test.
        var mixer = (NAudio.Wave.SampleProviders.MixingSampleProvider)typeof(MixerEngine)
            .GetField("mixer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(engine)!;
        // One input left means the second voice's converted input replaced the first one.
        Assert.Single(mixer.MixerInputs);
    }

    [Fact]
    public void PresetDelBus_ConLimitador_TopeaLaSalida_YElFadeBajaANada()
    {
        var settings = Settings();
        settings.Settings.DspPresets.Add(new DspPreset { Name = "Limitador", Limiter = { IsEnabled = true, Threshold = -6f } });
        using var mixer = new PlayerMixer(new App2.AudioFormat(Rate, 2), settings, Rate);
        mixer.AddSource(new Constant(0.9f));
        // Como la pestaña DSP de Preferencias: el preset elegido para el bus llega al mixer.
        var buses = new BusPresetManager(settings);
        buses.PresetChanged += settings.NotifyDspPresetChanged;
        buses["PlayerBus"] = "Limitador";
        // 10^(−6/20) ≈ 0.501, so the 0.9 source comes out capped at that value.
        float limit = MathF.Pow(10, -6f / 20);
        Assert.All(ReadBlock(mixer.WindowOutput), s => Assert.Equal(limit, s, 3));

        var chain = new DspChain("PlayerBus");
        chain.ApplyPreset(new DspPreset { Fade = { IsEnabled = true, FadeDurationMs = 100 } });
        chain.AddEffect(chain.Fade);
        chain.SetInput(new Constant(0.5f));
        chain.Fade.StartFadeOut();
        // The 100 ms fade fills exactly one block: it starts at 0.5 and reaches 0.25 halfway
        // through.
        var fading = ReadBlock(chain.Output!);
        Assert.Equal(0.5f, fading[0], 3);
        Assert.Equal(0.25f, fading[fading.Length / 2], 2);
        // Once the fade ends, the next block is silent.
        Assert.All(ReadBlock(chain.Output!), s => Assert.Equal(0f, s, 3));

        // Ducking pedido antes de armar la cadena: el procesador nuevo baja igual al nivel (sin fundido).
        var duck = new EvreRia.Core.DSP.Effects.DuckingEffect { FadeSeconds = 0 };
        duck.StartDucking();
        // With FadeSeconds 0 the level drops at once, so every sample is 0.5 × DuckLevel.
        Assert.All(ReadBlock(duck.Process(new Constant(0.5f))), s => Assert.Equal(0.5f * duck.DuckLevel, s, 3));
    }

    [Fact]
    public async Task Indexador_IndexaLaCarpeta_YElVigilanteTomaUnArchivoNuevo()
    {
        var root = TestEnvironment.UseTempAppData();
        var db = new DatabaseContext();
        db.Initialize();
        var repo = new AudioFileRepository(db);
        var indexer = new FileIndexer(repo);
        var folder = Path.Combine(root, "musica-" + Guid.NewGuid().ToString("N"));
        Tone(Path.Combine(folder, "uno.wav"), 0.3);
        Tone(Path.Combine(folder, "dos.wav"), 0.6);
        // The text file must stay out of the index; only the two WAV files are expected.
        File.WriteAllText(Path.Combine(folder, "notas.txt"), "no es audio");

        // GetByFolderAsync busca con separador de Windows; aquí se filtran las rutas a mano.
        async Task<List<string>> Indexed() =>
            [.. (await repo.GetAllPathsAsync()).Where(p => p.StartsWith(folder)).Select(Path.GetFileName).Order()!];

        await indexer.IndexFolderAsync(folder);
        Assert.Equal(["dos.wav", "uno.wav"], await Indexed());
        // The 0.6 s file must get a duration read from the audio, not zero.
        Assert.True((await repo.GetByPathAsync(Path.Combine(folder, "dos.wav")))!.Duration > 0.5);

        using var watcher = new FolderWatcher(indexer);
        watcher.WatchAll([folder]);
        Tone(Path.Combine(folder, "tres.wav"), 0.3);
        // Polls for up to 10 s (100 × 100 ms) while the watcher picks up the new file.
        for (int i = 0; i < 100 && (await Indexed()).Count < 3; i++) await Task.Delay(100);
        Assert.Equal(["dos.wav", "tres.wav", "uno.wav"], await Indexed());
    }
}
