/*
 * Wraps one MonoTorrent ClientEngine to download, hash-check or seed a torrent given as a file
 * path or magnet link, and reports on stdout through lines prefixed "logs@", "progress@" or
 * "error@". Each public method gets a manager from GetTorrentManager and then runs or polls it
 * until an end state. All managers are added to the same engine. Failures print an error line and
 * are rethrown to the caller.
 */
namespace IxsaZo.ClientTorrent;

using MonoTorrent.Client;
using MonoTorrent;

using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Members are printed through ToString in progress lines, so renaming one changes the output text.
/// </summary>
public enum ETorrentStatus
{
    Start,
    IntegrityCheck,
    Downloading,
    Seeding,
    Completed,
    Error
}

public class TorrentClient
{
    private readonly ClientEngine _engine;

    public TorrentClient()
    {
        // These settings make the engine save and reload its DHT cache and fast-resume data, so a
        // later run can reuse what it already knows about the torrent.
        var settings = new EngineSettingsBuilder
        {
            AutoSaveLoadDhtCache = true,
            AutoSaveLoadFastResume = true
        }.ToSettings();

        _engine = new ClientEngine(settings);
    }

    public async Task DownloadClientAsync(string path, string torrentFileOrMagnetLink)
    {
        try
        {
            // A percentage of 0 is dropped by OnStatusChanged, so this call prints nothing.
            await OnStatusChanged(ETorrentStatus.Start, 0);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var manager = await GetTorrentManager(path, torrentFileOrMagnetLink);

            // The handlers are attached before StartAsync, so the first state changes and piece
            // hashes are already reported.
            manager.TorrentStateChanged += async (sender, args) => await OnTorrentStateChanged(manager);
            manager.PieceHashed += async (sender, args) => await OnPieceHashed(manager);

            await manager.StartAsync();
            await OutputLog("Started downloading torrent");

            // Reaching Seeding means every piece is present and verified; the loop reports
            // progress every two seconds until then, and fails if the torrent stops or errs.
            while (manager.State != TorrentState.Seeding)
            {
                if (manager.State is TorrentState.Error or TorrentState.Stopped)
                {
                    // The exception message carries the state, for example "Torrent Stopped", and
                    // goes to the catch below.
                    throw new Exception($"Torrent {manager.State}");
                }

                await OnStatusChanged(ETorrentStatus.Downloading, manager.Progress);
                await Task.Delay(2000);
            }

            await OutputLog("Downloaded torrent");
            // The loop exits as soon as the state is Seeding, without reporting that round's
            // progress, so 100 is sent explicitly.
            await OnStatusChanged(ETorrentStatus.Downloading, 100);
            await OnStatusChanged(ETorrentStatus.Completed, 100);
        }
        catch (Exception ex)
        {
            // With 0 this prints nothing, so a failure shows only as the error line.
            await OnStatusChanged(ETorrentStatus.Error, 0);
            await OutputError(ex, $"Download client async: {ex}");

            throw;
        }
    }

    public async Task CheckIntegrityAsync(string path, string torrentFileOrMagnetLink)
    {
        try
        {
            await OnStatusChanged(ETorrentStatus.Start, 0);
            // Both calls pass 0 and print nothing; progress appears through the PieceHashed
            // handler.
            await OnStatusChanged(ETorrentStatus.IntegrityCheck, 0);

            var manager = await GetTorrentManager(path, torrentFileOrMagnetLink);

            manager.TorrentStateChanged += async (sender, args) => await OnTorrentStateChanged(manager);
            manager.PieceHashed += async (sender, args) => await OnPieceHashed(manager);

            await manager.HashCheckAsync(true);
            await OnStatusChanged(ETorrentStatus.Completed, 100);
        }
        catch (Exception ex)
        {
            await OnStatusChanged(ETorrentStatus.Error, 0);
            await OutputError(ex, "Error: " + ex.Message);

            throw;
        }
    }

    /// <summary>
    /// Reports no progress lines; only failures are printed.
    /// </summary>
    public async Task SeedClientAsync(string path, string torrentFileOrMagnetLink)
    {
        try
        {
            var manager = await GetTorrentManager(path, torrentFileOrMagnetLink);

            await manager.StartAsync();

            // Seeding continues while the state is Seeding or still starting up; any other state
            // ends the method.
            while (manager.State is TorrentState.Seeding or TorrentState.Starting or TorrentState.Hashing or TorrentState.Metadata)
            {
                await Task.Delay(5000);
            }
        }
        catch (Exception ex)
        {
            await OutputError(ex, "Error: " + ex.Message);

            throw;
        }
    }

    private async Task OnStatusChanged(ETorrentStatus status, double percentage, bool enableLog = true)
    {
        // Zero always suppresses output, whatever the status, including Error.
        if (percentage == 0)
        {
            return;
        }

        // Rounds to two places, for example 37.4567 becomes 37.46.
        percentage = Math.Round(percentage, 2);

        if (enableLog)
        {
            await OutputLog($"State[{percentage}%]: " + status.ToString());
        }

        Console.WriteLine("progress@" + status.ToString() + "@" + percentage.ToString());
    }

    private async Task OnTorrentStateChanged(TorrentManager manager)
    {
        await OutputLog($"State: {manager.State}");
    }

    private async Task OnPieceHashed(TorrentManager manager)
    {
        // Every hashed piece is reported as IntegrityCheck, also during a download, because both
        // DownloadClientAsync and CheckIntegrityAsync attach this handler.
        await OnStatusChanged(ETorrentStatus.IntegrityCheck, manager.Progress);
    }

    private async Task<TorrentManager> GetTorrentManager(string path, string torrentFileOrMagnetLink)
    {
        // CreateContainingDirectory set to false makes the torrent's files go straight under path,
        // with no extra folder named after the torrent.
        var torrentSettings = new TorrentSettingsBuilder
        {
            CreateContainingDirectory = false
        }.ToSettings();

        TorrentManager manager;

        // The "magnet:" prefix is matched case-insensitively; any other input is treated as a file
        // path and must exist.
        if (torrentFileOrMagnetLink.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            var magnetLink = MagnetLink.Parse(torrentFileOrMagnetLink);
            manager = await _engine.AddAsync(magnetLink, path, torrentSettings);
        }
        else if (File.Exists(torrentFileOrMagnetLink))
        {
            var torrent = await Torrent.LoadAsync(torrentFileOrMagnetLink);
            manager = await _engine.AddAsync(torrent, path, torrentSettings);
        }
        else
        {
            var exception = new Exception("Failure parse torrent.");
            // The error is printed here and again by the calling method's catch, since it
            // rethrows.
            await OutputError(exception, "Failure parse torrent: " + torrentFileOrMagnetLink);

            throw exception;
        }

        return manager;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task.
    /// </summary>
    private async Task OutputLog(string text)
    {
        Console.WriteLine("logs@" + text);
    }

    private async Task OutputError(Exception exception, string error)
    {
        Console.WriteLine("error@" + error + "@" + exception);
    }
}
