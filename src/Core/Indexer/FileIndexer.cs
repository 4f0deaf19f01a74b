/*
 * Brings the stored entries for one folder in line with the audio files found on disk. A scan
 * first lists the files and deletes stored paths that are no longer present. It then reads
 * metadata for new files, or files whose stored duration is not positive, and upserts them in
 * parallel on a background task. A counter updated with Interlocked drives ProgressChanged, and
 * most reports are raised on worker threads. Cancel works through a linked token shared by the
 * scan and the parallel loop.
 */
using System.IO;
using EvreRia.Data.Models;
using EvreRia.Data.Repositories;

namespace EvreRia.Core.Indexer
{
    /// <summary>
    /// Indexa archivos de audio leyendo sus metadatos e insertándolos en la base de datos.
    ///
    /// IndexFolderAsync:
    /// - procesa los archivos en paralelo con Parallel.ForEach
    /// - IsIndexing evita reentradas
    /// - ProgressChanged solo se emite cada 5 archivos
    /// </summary>
    public class FileIndexer
    {
        private readonly AudioFileRepository _repo;

        public event Action<IndexProgress>? ProgressChanged;

        private bool _isIndexing;
        public bool IsIndexing
        {
            get => _isIndexing;
            private set => _isIndexing = value;
        }
        /// <summary>
        /// Replaced at the start of each scan, so Cancel targets the most recent one.
        /// </summary>
        private CancellationTokenSource? _cts;

        public FileIndexer(AudioFileRepository repo) => _repo = repo;

        /// <summary>
        /// Indexa una carpeta completa en la base de datos.
        /// </summary>
        public async Task IndexFolderAsync(
            string folderPath,
            bool recursive = false,
            bool forceRescan = false,
            CancellationToken cancellationToken = default)
        {
            // A call made while a scan is running returns at once without scanning.
            if (IsIndexing) return;
            IsIndexing = true;
            // Linking lets either the caller's token or Cancel stop the scan. The previous scan's
            // source is disposed first, releasing its registration on that caller's token.
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try
            {
                // The listing is fully materialized first, so the total is known before the first
                // progress report.
                var files = MetadataReader.GetAudioFiles(folderPath, recursive).ToList();
                int total = files.Count;
                int processed = 0;

                ReportProgress(new IndexProgress { Total = total, Processed = 0, Phase = "Escaneando archivos..." });

                // Cargar estado actual de la BD para poder omitir los archivos ya indexados
                // y eliminar las pistas que ya no existen en disco
                var existingList = await _repo.GetByFolderAsync(folderPath);
                // Paths that differ only in case share one key. Two stored entries differing only
                // in case would make ToDictionary throw and end the scan.
                var existingByPath = existingList.ToDictionary(f => f.FilePath, StringComparer.OrdinalIgnoreCase);

                var currentPaths = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
                // Example: the store holds a.mp3 and b.mp3 and the disk has only a.mp3, so b.mp3
                // is deleted before any file is read. The stored entries reach into subfolders, so
                // a scan that is not recursive judges only those directly in the folder.
                var missingPaths = existingByPath.Keys.Where(p => !currentPaths.Contains(p)
                    && (recursive || string.Equals(Path.GetDirectoryName(p), Path.TrimEndingDirectorySeparator(folderPath), StringComparison.OrdinalIgnoreCase))).ToList();
                if (missingPaths.Count > 0)
                    await _repo.DeleteMissingAsync(missingPaths);

                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Environment.ProcessorCount,
                    CancellationToken = _cts.Token
                };

                // Task.Run keeps the blocking Parallel.ForEach off the caller's thread. Priority
                // is lowered here and again inside each iteration, because the loop also runs on
                // other pool threads.
                await Task.Run(() =>
                {
                    Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                    // After cancellation ForEach throws OperationCanceledException, which leaves
                    // this method through the finally, so the completion report is not sent.
                    Parallel.ForEach(files, options, filePath =>
                    {
                        // An exception for one file is caught and ignored, so that file is neither
                        // counted nor reported, and the loop goes on; the final report shows it
                        // missing from the count.
                        try
                        {
                            if (_cts.Token.IsCancellationRequested) return;

                            // Omitir si ya esta indexado
                            if (!forceRescan
                                && existingByPath.TryGetValue(filePath, out var existing)
                                && existing.Duration > 0)
                            {
                                // Skipped files still count as processed, so the shared counter
                                // can reach the total.
                                int skipped = Interlocked.Increment(ref processed);
                                // Reports only on multiples of 5 or on the last file. With 12
                                // files that gives 5, 10 and 12, and concurrent reports may arrive
                                // out of order.
                                if (skipped % 5 == 0 || skipped == total)
                                    ReportProgress(new IndexProgress
                                    {
                                        Total = total,
                                        Processed = skipped,
                                        CurrentFile = Path.GetFileName(filePath),
                                        Phase = "Verificando..."
                                    });
                                return;
                            }

                            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                            var file = MetadataReader.ReadMetadata(filePath);

                            // The async upsert is waited on synchronously because the loop body is
                            // a synchronous delegate, so the worker is held until the write ends.
                            _repo.UpsertAsync(file).GetAwaiter().GetResult();

                            int current = Interlocked.Increment(ref processed);
                            if (current % 5 == 0 || current == total)
                            {
                                ReportProgress(new IndexProgress
                                {
                                    Total = total,
                                    Processed = current,
                                    CurrentFile = Path.GetFileName(filePath),
                                    Phase = "Indexando..."
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    });
                }, _cts.Token);

                // Processed counts only the files that were skipped or indexed, so files whose read
                // or write failed leave the final report short of 100%.
                ReportProgress(new IndexProgress
                {
                    Total = total,
                    Processed = processed,
                    Phase = $"Completado: {processed} archivos.",
                    IsComplete = true
                });
            }
            finally
            {
                // Reset even when the scan throws or is cancelled, so later calls are accepted.
                IsIndexing = false;
            }
        }

        /// <summary>
        /// Does nothing before the first scan has created a token source.
        /// </summary>
        public void Cancel() => _cts?.Cancel();

        private void ReportProgress(IndexProgress p) => ProgressChanged?.Invoke(p);
    }

    /// <summary>
    /// Snapshot passed to ProgressChanged. Each report is a new instance.
    /// </summary>
    public class IndexProgress
    {
        public int Total { get; set; }
        public int Processed { get; set; }
        public string CurrentFile { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public bool IsComplete { get; set; }
        /// <summary>
        /// A zero total gives 0 instead of NaN. For 5 of 12 the result is about 41.67.
        /// </summary>
        public double Percentage => Total != 0 ? (double)Processed / Total * 100 : 0;
    }
}
