/*
 * Exercises the repositories and several view models against SQLite databases kept in the
 * process-wide temporary data folder. Main, Operators and AuditRepo each call UseTempAppData
 * before building and initializing a context, so every test reads and writes the same files, which
 * persist from one test to the next. For that reason tests use their own names, paths and far-off
 * dates to keep their rows apart from other tests' rows. Where a view model saves without the test
 * awaiting it, the test polls the repository with SpinWait or Task.Delay and does not assume the
 * write has already landed.
 */
using EvreRia.Core;
using EvreRia.Data;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;
using EvreRia.ViewModels;
using Xunit;

namespace EvreRia.Tests;

/// <summary>Repositorios sobre las bases SQLite de una carpeta de datos temporal.</summary>
public class DataTests
{
    /// <summary>
    /// UseTempAppData must run before the context is constructed so that the data folder already
    /// points at the temporary location.
    /// </summary>
    private static DatabaseContext Main()
    {
        TestEnvironment.UseTempAppData();
        var db = new DatabaseContext();
        db.Initialize();
        return db;
    }

    /// <summary>
    /// Operators live in their own security database, separate from the main one, so the repository
    /// is built over a freshly initialized SecurityDatabaseContext.
    /// </summary>
    private static OperatorsRepository Operators()
    {
        TestEnvironment.UseTempAppData();
        var security = new SecurityDatabaseContext();
        security.Initialize();
        return new OperatorsRepository(security);
    }

    /// <summary>
    /// Audit rows also have a database of their own, initialized here before the repository wraps
    /// it.
    /// </summary>
    private static AuditLogRepository AuditRepo()
    {
        TestEnvironment.UseTempAppData();
        var audit = new AuditDatabaseContext();
        audit.Initialize();
        return new AuditLogRepository(audit);
    }

    [Fact]
    public async Task PrimerInicio_CreaAdmin_YElLoginCompruebaLaContrasena()
    {
        var repo = Operators();
        // Lo que hace FirstRunSetupDialog: crear el SuperAdmin y autenticarlo.
        await repo.CreateAsync("admin-dt", "admin-dt", "secreta1", OperatorRole.SuperAdmin);
        // After a single create, AnyAsync must report that operators exist.
        Assert.True(await repo.AnyAsync());

        var op = await repo.AuthenticateAsync("admin-dt", "secreta1");
        Assert.NotNull(op);
        Assert.Equal(OperatorRole.SuperAdmin, op!.Role);
        // A wrong password yields null rather than an exception.
        Assert.Null(await repo.AuthenticateAsync("admin-dt", "otra"));
        // The stored hash must not contain the plain password as a substring.
        Assert.DoesNotContain("secreta1", op.PasswordHash);
    }

    [Fact]
    public async Task OperadorDesactivado_NoEntra_YElCambioDeContrasenaVale()
    {
        var repo = Operators();
        // CreateAsync returns the new operator's id, which the later change, update and delete
        // calls all use.
        var id = await repo.CreateAsync("op-dt", "Op", "clave123", OperatorRole.Operator);
        await repo.ChangePasswordAsync(id, "nueva456");
        // After the change, the old password must no longer authenticate.
        Assert.Null(await repo.AuthenticateAsync("op-dt", "clave123"));
        Assert.NotNull(await repo.AuthenticateAsync("op-dt", "nueva456"));

        // Passing false as the last argument is what the test treats as deactivating the operator:
        // the correct password then fails to authenticate.
        await repo.UpdateAsync(id, "Op", OperatorRole.Operator, false);
        Assert.Null(await repo.AuthenticateAsync("op-dt", "nueva456"));
        await repo.DeleteAsync(id);
        Assert.DoesNotContain(await repo.GetAllAsync(), o => o.Id == id);
    }

    [Fact]
    public async Task Login_PorLoginViewModel_FijaSesionYRol_YQuedaEnLaAuditoria()
    {
        var repo = Operators();
        await repo.CreateAsync("basico-dt", "Básico", "clave123", OperatorRole.Basic);
        await repo.CreateAsync("jefe-dt", "Jefe", "clave123", OperatorRole.Admin);
        var audit = AuditRepo();
        var session = new OperatorSession();

        // The username comes from the view model's property, while the password is passed straight
        // to LoginAsync.
        var login = new LoginViewModel(repo, session) { Username = "basico-dt" };
        // A failed login must leave the session logged out and set a non-empty ErrorMessage.
        await login.LoginAsync("mala");
        Assert.False(session.IsLoggedIn);
        Assert.NotEmpty(login.ErrorMessage);

        await login.LoginAsync("clave123");
        Assert.True(session.IsLoggedIn);
        // A Basic operator may log in but may not manage operators.
        Assert.False(session.CanManageOperators);

        // Logging in again on the same view model with another user replaces the session's
        // operator. The Admin role then grants CanManageOperators.
        login.Username = "jefe-dt";
        await login.LoginAsync("clave123");
        Assert.True(session.CanManageOperators);

        // Como en App: la auditoría se adjunta a la sesión al resolver MainViewModel, después del login.
        session.AttachAuditService(new AuditService(audit, session));
        // The login happened before the audit service was attached, so the row the query finds has
        // to come from attaching. The fixed delay gives that write time to reach the database.
        await Task.Delay(200);
        // The search text is the operator's display name, not the username.
        var rows = await audit.QueryAsync(new AuditFilter { Category = AuditCategory.Operator, SearchText = "Jefe" });
        Assert.Contains(rows, r => r.Event == AuditEvent.OperatorLogin && r.OperatorName == "Jefe");
    }

    [Fact]
    public async Task Auditoria_FiltraPorCategoriaYRangoDeFechas()
    {
        var repo = AuditRepo();
        // Two Streaming rows go in, on this day and five days later, plus one Playback row on the
        // same day as the first.
        var day = new DateTime(2020, 3, 10, 12, 0, 0);
        await repo.InsertAsync(new AuditLog { Timestamp = day, Category = AuditCategory.Streaming, Event = AuditEvent.StreamConnected, Details = "rango-a" });
        await repo.InsertAsync(new AuditLog { Timestamp = day.AddDays(5), Category = AuditCategory.Streaming, Event = AuditEvent.StreamError, Details = "rango-b" });
        await repo.InsertAsync(new AuditLog { Timestamp = day, Category = AuditCategory.Playback, Event = AuditEvent.SongPlayed, Details = "rango-c" });

        // The window runs from the day before to the day after. The row five days later falls
        // outside it by date, and the Playback row is excluded by category, so only rango-a is
        // left.
        var f = new AuditFilter { Category = AuditCategory.Streaming, From = day.AddDays(-1), To = day.AddDays(1) };
        var rows = await repo.QueryAsync(f);
        Assert.Equal(["rango-a"], rows.Select(r => r.Details));
        // CountAsync with the same filter must agree with QueryAsync.
        Assert.Equal(1, await repo.CountAsync(f));
    }

    [Fact]
    public async Task Playlist_GuardaYLeeSusItemsEnOrden()
    {
        var db = Main();
        var files = new AudioFileRepository(db);
        var playlists = new PlaylistRepository(db);
        var ids = new List<long>();
        // UpsertAsync returns each file's id, and these ids are collected in insertion order.
        foreach (var n in new[] { "uno", "dos", "tres" })
            ids.Add(await files.UpsertAsync(new AudioFile { FilePath = $"/musica/pl-{n}.mp3", FileName = $"pl-{n}.mp3", Title = n }));

        var pl = await playlists.CreateAsync(new Playlist { Name = "Mañana" });
        // Positions 0, 1 and 2 follow insertion order, giving the order uno, dos, tres.
        for (int i = 0; i < ids.Count; i++)
            await playlists.AddItemAsync(new PlaylistItem { PlaylistId = pl, AudioFileId = ids[i], Position = i });
        // Como la pestaña Playlist: elegir la lista y llevar la última pista al comienzo.
        var vm = new PlaylistViewModel(playlists, files);
        await vm.LoadAsync();
        // Selecting a playlist loads its tracks asynchronously, so the next line waits for all
        // three to appear.
        vm.SelectedPlaylist = vm.Playlists.Single(p => p.Id == pl);
        Assert.True(SpinWait.SpinUntil(() => vm.Tracks.Count == 3, 5000));
        // This moves index 2 to index 0, turning [uno, dos, tres] into [tres, uno, dos].
        vm.ReorderTracks(2, 0);

        string[] order = [];
        // The save is not awaited, so the test polls the repository until tres reads first. The
        // assignment inside the lambda keeps the last read for the full comparison that follows.
        Assert.True(SpinWait.SpinUntil(() =>
            (order = playlists.GetItemsAsync(pl).Result.Select(i => i.AudioFile!.Title!).ToArray())[0] == "tres", 5000));
        Assert.Equal(["tres", "uno", "dos"], order);
        Assert.Contains(await playlists.GetAllAsync(), p => p.Id == pl && p.Name == "Mañana");

        // Vaciar la lista la deja vacía también al volver a leerla.
        vm.ClearTracks();
        // ClearTracks also persists, and the test waits until a fresh read returns no items.
        Assert.True(SpinWait.SpinUntil(() => playlists.GetItemsAsync(pl).Result.Count == 0, 5000));
    }

    [Fact]
    public async Task ProgramaProgramado_DesdeSuAdministracion_ConSegmentosMarcasYEventoSemanal()
    {
        // The repository and the admin view model share one initialized main database.
        var repo = new ScheduledProgramRepository(Main());
        var admin = new ScheduleAdminViewModel(repo);
        int changed = 0;
        admin.Changed += () => changed++;
        admin.NewProgramName = "Noticias";
        await admin.NewProgramAsync();
        var pid = admin.SelectedProgram!.Id;
        // A unique temporary folder holds the segment WAVs so their real lengths can be measured.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evreria-" + Guid.NewGuid().ToString("N"))).FullName;
        // The segments are 1.0 s and 0.5 s of silence. The test expects each title to be the file
        // name without its extension.
        await admin.AddSegmentAsync(Silence(Path.Combine(dir, "Apertura.wav"), 1.0));
        await admin.AddSegmentAsync(Silence(Path.Combine(dir, "Cierre.wav"), 0.5));
        // The marker is added through the repository directly, at 250 ms into the first segment.
        await repo.AddMarkerAsync(admin.Segments[0].Id, 250, "Pausa");

        // Una hora que no se entiende no crea evento.
        admin.NewEventTime = "ocho";
        // An unparseable time must leave Events empty.
        await admin.AddEventAsync();
        Assert.Empty(admin.Events);
        // Lunes y miércoles desde el lunes 2 de marzo de 2026.
        admin.NewEventDate = new DateTime(2026, 3, 2);
        admin.NewEventTime = "08:00";
        admin.NewEventRecurrence = RecurrenceType.Weekly;
        // Only Monday and Wednesday are left checked, and every other day is cleared.
        foreach (var d in admin.NewEventDays) d.IsChecked = d.Day is DayOfWeek.Monday or DayOfWeek.Wednesday;
        await admin.AddEventAsync();
        Assert.Equal(3, changed);

        var segs = await repo.GetSegmentsWithMarkersAsync(pid);
        Assert.Equal(["Apertura", "Cierre"], segs.Select(s => s.Title));
        Assert.Equal(250, Assert.Single(segs[0].Markers).PositionMs);
        // 1.0 s + 0.5 s = 1500 ms, with ±10 ms allowed for rounding of the WAV lengths.
        Assert.InRange((await repo.GetProgramDurationAsync(pid)).TotalMilliseconds, 1490, 1510);

        // The Wednesday of the week after the start date must hold exactly one occurrence of this
        // program, at 08:00.
        var wed = await repo.GetEventsForDateAsync(new DateOnly(2026, 3, 11));
        var ev = Assert.Single(wed, e => e.ProgramId == pid);
        Assert.Equal(new DateTime(2026, 3, 11, 8, 0, 0), ev.StartDateTime);
        // The Tuesday just before that Wednesday is not a selected day, so the program has no
        // event on it.
        Assert.DoesNotContain(await repo.GetEventsForDateAsync(new DateOnly(2026, 3, 10)), e => e.ProgramId == pid);

        // Lo que escribe el Schedule al poner el programa al aire se ve en la bitácora de esa fecha.
        await repo.UpsertBitacoraEventAsync(ev.Id, pid, "Noticias", "2026-03-11 08:00");
        // The program is marked as transmitted 5 s after its slot. The log row must show that
        // instant to the second, with Estado set to Transmitido.
        await repo.MarkEventTransmitidoAsync(ev.Id, "2026-03-11 08:00", new DateTime(2026, 3, 11, 8, 0, 5));
        admin.BitacoraFecha = "2026-03-11";
        await admin.LoadBitacoraAsync();
        var row = Assert.Single(admin.Bitacora, b => b.ProgramId == pid);
        Assert.Equal(("Transmitido", "2026-03-11 08:00:05"), (row.Estado, row.FechaHoraTransmitida));
    }

    /// <summary>
    /// The format is 8000 Hz, 16-bit mono, which is 2 bytes per sample, so 8000 × 2 × seconds zero
    /// bytes are written. For example, 1.0 s gives 16000 bytes and 0.5 s gives 8000.
    /// </summary>
    private static string Silence(string path, double seconds)
    {
        // The using declaration disposes the writer before the path is returned, which finalizes
        // the WAV header before anything reads the file.
        using var w = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(8000, 16, 1));
        w.Write(new byte[(int)(8000 * 2 * seconds)], 0, (int)(8000 * 2 * seconds));
        return path;
    }

    [Fact]
    public async Task Shots_ProgramasEItemsSeGuardanYLeen()
    {
        var repo = new ShotRepository(Main());
        var pid = await repo.SaveProgramAsync(new ShotProgram { Name = "Jingles", Category = "Estación" });
        // The items go in at slot 3 first and then slot 0.
        await repo.AddItemAsync(new ShotItem { ProgramId = pid, Slot = 3, FilePath = "/s/id.wav", Name = "ID" });
        await repo.AddItemAsync(new ShotItem { ProgramId = pid, Slot = 0, FilePath = "/s/hora.wav", Name = "Hora" });

        Assert.Contains(await repo.GetProgramsAsync(), p => p.Id == pid && p.Name == "Jingles");
        var items = await repo.GetItemsAsync(pid);
        // Items are sorted by slot before the comparison, so the check does not depend on the
        // order the repository returns them.
        Assert.Equal([(0, "Hora"), (3, "ID")], items.OrderBy(i => i.Slot).Select(i => (i.Slot, i.Name)));
    }

    [Fact]
    public async Task AsistenteDeHorarios_EnRotacionReparteLosAudiosPorFechaYHora()
    {
        var repo = new PautasRepository(Main());
        // These three audios are rotated across the generated slots.
        var audios = new[] { "A", "B", "C" }.Select(t => new AudioFile { FilePath = $"/pautas/{t}.mp3", Title = t }).ToList();
        var wizard = new HorariosWizardViewModel(repo, audios);
        int saved = 0;
        wizard.Saved += () => saved++;
        // Fechas lejanas, para no cruzarse con el bloque pendiente de hoy de la prueba de pautas.
        wizard.DateFrom = new DateTime(2040, 3, 10);
        wizard.DateTo = new DateTime(2040, 3, 11);
        wizard.SelectAllDays();
        // A start of 08:00, a 30-minute interval and two slots give 08:00 and 08:30 on each of the
        // two days.
        wizard.StartHourText = "08:00";
        wizard.IntervalMinutes = 30;
        wizard.SlotCount = 2;
        // In rotation mode the audios are assigned round-robin across all slots in date and time
        // order. Over four slots that gives A, B, C, A.
        wizard.IsModeRotacion = true;

        await wizard.SaveAsync();

        Assert.Equal(1, saved);
        var slots = new List<string>();
        // Only dates with this prefix are read, so hours and audios that other tests saved are
        // ignored.
        foreach (var f in (await repo.GetFechasAsync()).Where(f => f.Fecha.StartsWith("2040-03-1")).OrderBy(f => f.Fecha))
            foreach (var h in (await repo.GetHorasAsync(f.Id)).OrderBy(h => h.Hora))
                slots.Add($"{f.Fecha} {h.Hora} " + string.Join(",", (await repo.GetAudiosAsync(h.Id)).Select(a => a.Title)));
        Assert.Equal(new[] { "2040-03-10 08:00 A", "2040-03-10 08:30 B", "2040-03-11 08:00 C", "2040-03-11 08:30 A" }, slots);

        // Una hora escrita sin minutos es la hora en punto.
        wizard.NewManualHour = "9";
        // The manual hour is appended after the generated preview hours.
        wizard.AddHourToPreview();
        Assert.Equal(["08:00", "08:30", "09:00"], wizard.PreviewHours);
    }

    [Fact]
    public async Task CarpetasVigiladas_SeAgreganActualizanYBorran()
    {
        var repo = new FolderRepository(Main());
        await repo.AddOrUpdateAsync(new WatchedFolder { FolderPath = "/musica/vigilada", FileCount = 2 });
        // A second call with the same path updates the existing row instead of adding one.
        // Assert.Single then finds a single row holding FileCount 5.
        await repo.AddOrUpdateAsync(new WatchedFolder { FolderPath = "/musica/vigilada", FileCount = 5 });
        Assert.Equal(5, Assert.Single(await repo.GetAllAsync(), f => f.FolderPath == "/musica/vigilada").FileCount);

        // Watched folders are deleted by path.
        await repo.DeleteAsync("/musica/vigilada");
        Assert.DoesNotContain(await repo.GetAllAsync(), f => f.FolderPath == "/musica/vigilada");
    }
}
