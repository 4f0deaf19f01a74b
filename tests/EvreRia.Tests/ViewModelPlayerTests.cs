/*
 * Wires the playback view models to their mixers the way the app does, and proves audio is
 * produced by pulling samples from each mixer's WindowOutput, since no audio device is opened.
 * Tone writes short 440 Hz float WAVs into a per-test folder, and ReadUntil pulls 0.1 s blocks
 * until a condition holds, returning the peak. Setup supplies an initialized database, a settings
 * service and a fresh audio folder path. Each test starts playback or fires a trigger, reads
 * output with ReadUntil, and then checks the state the view models and repositories end in.
 */
using EvreRia.Core;
using EvreRia.Core.AudioEngine;
using EvreRia.Data;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;
using EvreRia.ViewModels;
using NAudio.Wave;
using Xunit;

namespace EvreRia.Tests;

/// <summary>
/// Los view models de reproducción unidos como en App.xaml.cs; sin dispositivo de audio, la salida
/// de cada mixer se lee a mano.
/// </summary>
public class ViewModelPlayerTests
{
    /// <summary>
    /// This one rate serves the generated files, the mixers and the reading buffer.
    /// </summary>
    private const int Rate = 44100;

    /// <summary>
    /// With an amplitude of 0.5, the peak is about 0.5, comfortably above the 0.1 that the tests
    /// require.
    /// </summary>
    private static string Tone(string path, double seconds = 0.2)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        // n is the frame count, for example 0.2 s gives 8820 frames. Each frame writes the same
        // sample to the left and right channels.
        int n = (int)(Rate * seconds);
        for (int i = 0; i < n; i++)
        {
            float s = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / Rate);
            w.WriteSample(s); w.WriteSample(s);
        }
        return path;
    }

    /// <summary>Lee bloques de la salida hasta que la condición se cumple; devuelve el pico leído.</summary>
    private static float ReadUntil(ISampleProvider output, Func<bool> done, int maxBlocks = 400)
    {
        // Rate / 10 × 2 = 8820 floats, which is 0.1 s of stereo.
        var buf = new float[Rate / 10 * 2];
        float peak = 0;
        // The condition is checked before each read, with at most 400 blocks by default (40 s of
        // audio).
        for (int b = 0; b < maxBlocks && !done(); b++)
        {
            int n = output.Read(buf, 0, buf.Length);
            for (int i = 0; i < n; i++) peak = Math.Max(peak, Math.Abs(buf[i]));
            Thread.Sleep(5);
        }
        return peak;
    }

    private static (DatabaseContext db, AppSettingsService settings, string dir) Setup()
    {
        var root = TestEnvironment.UseTempAppData();
        var db = new DatabaseContext();
        db.Initialize();
        // The audio folder is only named here; Tone creates it when the first file is written.
        return (db, new AppSettingsService(), Path.Combine(root, "audio-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public async Task Playlist_SendToPlayer_Play_SuenaEnElPlayerMixerYAvanzaAlTerminar()
    {
        var (db, settings, dir) = Setup();
        var audioRepo = new AudioFileRepository(db);
        var playlistRepo = new PlaylistRepository(db);
        var mixer = new PlayerMixer(new App2.AudioFormat(Rate, 2), settings, sampleRate: Rate);
        var player = new PlayerViewModel(mixer, settings, audioRepo);
        var playlists = new PlaylistViewModel(playlistRepo, audioRepo);
        // Linking the two view models lets SendToPlayer queue the playlist's tracks in this
        // player.
        playlists.SetPlayer(player);

        var path = Tone(Path.Combine(dir, "tema.wav"));
        var file = new AudioFile { FilePath = path, FileName = "tema.wav", Title = "Tema", Duration = 0.2 };
        // The returned id is stored on the file so that the playlist item refers to the saved row.
        file.Id = await audioRepo.UpsertAsync(file);
        await playlists.LoadAsync();
        playlists.NewPlaylistName = "Mañana";
        await playlists.NewPlaylistAsync();
        await playlists.AddTrackAsync(file);
        playlists.SendToPlayer();

        int ended = 0;
        // The counter is written from the event and read in the ReadUntil condition, hence
        // Interlocked here and Volatile.Read there.
        player.TrackEnded += () => Interlocked.Increment(ref ended);
        player.Play();

        Assert.True(player.IsPlaying);
        Assert.Equal("Tema", player.CurrentEntry?.Title);
        // Reading continues until the track has ended and the player has stopped.
        float peak = ReadUntil(mixer.WindowOutput, () => Volatile.Read(ref ended) > 0 && !player.IsPlaying);
        Assert.True(peak > 0.1f, $"pico {peak}");
        Assert.Equal(1, ended);
        Assert.True(player.Playlist[0].IsPlayed);
        // Finishing the track must both flag the queue entry as played and raise the stored play
        // count to 1.
        Assert.Equal(1, (await audioRepo.GetByPathAsync(path))!.PlayCount);
    }

    [Fact]
    public async Task Shots_DispararBotonDeLaGrilla_SuenaEnElShotsMixerYSeApagaAlTerminar()
    {
        var (db, settings, dir) = Setup();
        var repo = new ShotRepository(db);
        var mixer = new ShotsMixer(new App2.AudioFormat(Rate, 2), settings, sampleRate: Rate);
        var shots = new ShotsViewModel(repo, settings, mixer);
        // Como la pestaña Shots: programa nuevo, archivo del explorador al botón 2 y su atajo (F4).
        shots.NewProgramName = "Jingles " + Guid.NewGuid().ToString("N")[..6];
        await shots.NewProgramAsync();
        // Assigning the file to slot 2 must save it in the repository, which the next lines read
        // back.
        await shots.AssignFileAsync(2, new AudioFile { FilePath = Tone(Path.Combine(dir, "jingle.wav")), Title = "Jingle" });
        var saved = await repo.GetItemsAsync(shots.SelectedProgram!.Id);
        Assert.Equal((2, "Jingle"), (saved.Single().Slot, saved.Single().Name));

        var button = shots.Shots[2];
        Assert.Equal("Jingle", button.Name);
        shots.FireSlot(2);

        Assert.True(button.IsPlaying);
        // The test reads until the button reports it has stopped.
        float peak = ReadUntil(mixer.WindowOutput, () => !button.IsPlaying);
        Assert.True(peak > 0.1f, $"pico {peak}");
        // Once the shot ends, the view model as a whole must report nothing playing.
        Assert.False(shots.IsPlaying);
    }

    [Fact]
    public async Task Pautas_CatalogoDelAdmin_SuenaASuHoraYQuedaReproducidoEnLaBitacora()
    {
        var (db, settings, dir) = Setup();
        var repo = new PautasRepository(db);
        var mixer = new PautasMixer(new App2.AudioFormat(Rate, 2), settings, sampleRate: Rate);
        var pautas = new PautasPlayerViewModel(settings, mixer) { IsAutomatic = true };
        var admin = new PautasAdminViewModel(repo);
        admin.SetPlayer(pautas);
        // Como MainViewModel: cada audio transmitido se marca en la bitácora.
        pautas.AudioCompleted += (a, played) => _ = played ? repo.MarkPlayedAsync(a.HoraId, a.FilePath, DateTime.Now) : repo.MarkOmitidoAsync(a.HoraId, a.FilePath);

        // Using the current date and minute makes the new block the one that is due now.
        var hora = DateTime.Now;
        await admin.AddFechaAsync(hora.ToString("yyyy-MM-dd"));
        await admin.AddHoraAsync(hora.ToString("HH:mm"));
        await admin.AddAudioAsync(Tone(Path.Combine(dir, "spot1.wav")));
        await admin.AddAudioAsync(Tone(Path.Combine(dir, "spot2.wav")));

        // Lo que hace el Reloj al cambiar de minuto: bloque pendiente más antiguo → bitácora → en turno.
        var block = await repo.GetOldestPendingBlockAsync();
        // The freshly added block must be found as pending, with its audios in the order they were
        // added.
        Assert.NotNull(block);
        Assert.Equal(new[] { "spot1", "spot2" }, block.Audios.Select(a => a.Title));
        await repo.UpsertBitacoraBlockAsync(block);
        int interrupted = 0, finished = 0;
        // La columna Estado de PautasWindow se refresca con el aviso de cambio.
        var estados = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // A ConcurrentQueue is used because the Estado change may be raised from another thread
        // than the test's.
        block.Audios[0].PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PautaAudio.Estado)) estados.Enqueue(block.Audios[0].Estado); };
        pautas.AboutToInterruptPlayer += () => interrupted++;
        pautas.AllBlocksFinished += () => Interlocked.Increment(ref finished);

        // TryLoadIfEmpty loads only into an empty player, so the second call with another block
        // must return false.
        Assert.True(pautas.TryLoadIfEmpty(block));
        Assert.False(pautas.TryLoadIfEmpty(new PautaBlock { HoraId = 8 }));
        Assert.Equal(block.HoraId, pautas.ActiveHoraId);
        // While its hora is active in the player, the admin may not edit it.
        Assert.False(admin.CanEditSelectedHora);
        pautas.PlayAutomatic();

        // Starting automatic playback must raise AboutToInterruptPlayer exactly once.
        Assert.Equal(1, interrupted);
        Assert.True(pautas.IsPlaying);
        float peak = ReadUntil(mixer.WindowOutput, () => Volatile.Read(ref finished) > 0);
        Assert.True(peak > 0.1f, $"pico {peak}");
        Assert.All(block.Audios, a => Assert.Equal("Transmitido", a.Estado));
        Assert.Equal("Transmitido", estados.Last());
        Assert.False(pautas.HasItems);
        Assert.False(pautas.IsPlaying);
        // After the block finishes, nothing is loaded and no hora is active.
        Assert.Null(pautas.ActiveHoraId);

        // Ya transmitido, el mismo bloque no vuelve a cargarse en el minuto siguiente.
        for (int i = 0; i < 50 && (await repo.GetOldestPendingBlockAsync())?.HoraId == block.HoraId; i++) await Task.Delay(100);
        Assert.NotEqual(block.HoraId, (await repo.GetOldestPendingBlockAsync())?.HoraId);
        // Revisión a mano (◀): el bloque ya transmitido vuelve a turno con su estado de la bitácora.
        var previous = await repo.GetAdjacentBlockAsync(DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm"), -1);
        Assert.Equal(block.HoraId, previous?.HoraId);
        // Audios loaded this way carry their state from the log, Reproducido.
        Assert.All(previous!.Audios, a => Assert.Equal("Reproducido", a.Estado));
        pautas.BrowseTo(previous);
        Assert.True(pautas.IsManualBrowsing && pautas.HasItems);
        // Leaving manual browsing must unload the browsed block.
        pautas.IsManualBrowsing = false;
        Assert.False(pautas.HasItems);

        var bitacora = new PautasBitacoraViewModel(repo, "Reproducido");
        // The log view model loads in the background, so the test waits until IsLoading is false.
        Assert.True(SpinWait.SpinUntil(() => !bitacora.IsLoading, 5000));
        // The titles are sorted before comparing, so their order in the log does not matter.
        Assert.Equal(new[] { "spot1", "spot2" }, bitacora.Items.Select(b => b.Title).OrderBy(t => t));
    }

    [Fact]
    public void DecirHora_ComandoEnLaCola_LlegaAlSequencerYSuenaLaLocucion()
    {
        var (db, settings, _) = Setup();
        // A unique announcer name gives this test its own folder of hour files.
        settings.Settings.SelectedLocutor = "Locutor" + Guid.NewGuid().ToString("N")[..6];
        var folder = Path.Combine(AppSettingsService.DecirHoraDir, settings.Settings.SelectedLocutor);
        // The files run h01 to h12, so every hour on a 12-hour clock has a file.
        for (int h = 1; h <= 12; h++) Tone(Path.Combine(folder, $"h{h:D2}.wav"), 0.1);
        var mixer = new PlayerMixer(new App2.AudioFormat(Rate, 2), settings, sampleRate: Rate);
        var player = new PlayerViewModel(mixer, settings, new AudioFileRepository(db));
        // The queue holds two command entries: announce the time, then pause.
        player.Playlist.Add(PlaylistEntry.CreateCommand(PlaylistEntryType.DecirHora));
        player.Playlist.Add(PlaylistEntry.CreateCommand(PlaylistEntryType.Pause));

        player.Play();

        Assert.True(player.IsPlaying);
        Assert.Equal(PlaylistEntryType.DecirHora, player.CurrentEntry?.Type);
        // Reading continues until the Pause entry is marked played, which means the announcement
        // has finished.
        float peak = ReadUntil(mixer.WindowOutput, () => player.Playlist[1].IsPlayed);
        Assert.True(peak > 0.1f, $"pico {peak}");
        // La pausa que sigue detiene la cola.
        Assert.True(player.Playlist[0].IsPlayed);
        // The pause leaves the player stopped.
        Assert.False(player.IsPlaying);
    }

    [Fact]
    public void DecirHora_EligeLosArchivosDeLaHoraConRelojDe12Horas()
    {
        var (_, settings, _) = Setup();
        settings.Settings.SelectedLocutor = "Locutor" + Guid.NewGuid().ToString("N")[..6];
        var folder = Path.Combine(AppSettingsService.DecirHoraDir, settings.Settings.SelectedLocutor);
        // Only the files h12, m05 and h03 exist.
        foreach (var name in new[] { "h12", "m05", "h03" }) Tone(Path.Combine(folder, name + ".wav"), 0.05);

        // 00:05 falls on hour 0 of a 12-hour clock, so it uses h12, and minute 5 uses m05.
        Assert.Equal((Path.Combine(folder, "h12.wav"), Path.Combine(folder, "m05.wav")),
            PlayerViewModel.DecirHoraFiles(settings, new DateTime(2026, 1, 1, 0, 5, 0)));
        // Sin archivo del minuto suena sólo la hora; sin archivo de la hora no suena nada.
        Assert.Equal((Path.Combine(folder, "h03.wav"), (string?)null),
            PlayerViewModel.DecirHoraFiles(settings, new DateTime(2026, 1, 1, 15, 30, 0)));
        // 07:05 has no h07, so the whole result is null even though m05 exists.
        Assert.Null(PlayerViewModel.DecirHoraFiles(settings, new DateTime(2026, 1, 1, 7, 5, 0)));
    }

    [Fact]
    public void Mixer_ElFaderDeLaTiraPlayer_BajaElNivelDelBus()
    {
        var (db, settings, _) = Setup();
        var mixer = new PlayerMixer(new App2.AudioFormat(Rate, 2), settings, sampleRate: Rate);
        var player = new PlayerViewModel(mixer, settings, new AudioFileRepository(db));
        // La tira tal como la arma MixerViewModel para la columna Player.
        var strip = new MixerChannel("Player", () => player.Volume, v => player.Volume = v,
            () => (player.LevelL, player.LevelR, player.PeakL, player.PeakR));
        // The source is a sine at gain 0.5, so its RMS is 0.5/√2.
        mixer.AddSource(new NAudio.Wave.SampleProviders.SignalGenerator(Rate, 2) { Gain = 0.5, Frequency = 441 });

        // One block of output is read so that the mixer measures a level before Refresh copies it.
        ReadUntil(mixer.WindowOutput, () => false, maxBlocks: 1);
        strip.Refresh();
        float full = strip.LevelL;
        // Setting the strip's fader to 0.5 writes player.Volume, and the next block must show half
        // the level.
        strip.Volume = 0.5f;
        ReadUntil(mixer.WindowOutput, () => false, maxBlocks: 1);
        strip.Refresh();

        // The expected full level is the sine's RMS scaled by 0.95, about 0.336, compared to two
        // decimal places.
        Assert.Equal(0.5f * 0.95f / MathF.Sqrt(2), full, 2);
        Assert.Equal(full / 2, strip.LevelL, 2);
        Assert.Equal(0.5f, player.Volume);
    }
}
