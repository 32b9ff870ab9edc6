// Stand-in for the MonoTorrent package's client over aria2c: see MonoTorrent.cs.
namespace MonoTorrent.Client;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using static MonoTorrent.TorrentState;

public class EngineSettingsBuilder
{
    public bool AutoSaveLoadDhtCache, AutoSaveLoadFastResume;

    /// <summary>
    /// ToSettings returns the builder itself here, whereas MonoTorrent builds a separate
    /// EngineSettings object; neither flag is read anywhere in this stub.
    /// </summary>
    public EngineSettingsBuilder ToSettings() => this;
}

public class TorrentSettingsBuilder
{
    public bool CreateContainingDirectory;

    public TorrentSettingsBuilder ToSettings() => this;
}

public class ClientEngine
{
    private static readonly HttpClient Http = new();
    private Task<int> _port;

    /// <summary>
    /// The settings argument is ignored in this stub, unlike MonoTorrent, where the engine is
    /// configured from it.
    /// </summary>
    public ClientEngine(EngineSettingsBuilder settings)
    {
    }

    /// <summary>
    /// Neither AddAsync overload reads its settings argument in this stub, while MonoTorrent
    /// applies those settings to the new manager.
    /// </summary>
    public Task<TorrentManager> AddAsync(MagnetLink magnetLink, string path, TorrentSettingsBuilder settings) =>
        Task.FromResult(new TorrentManager(this, "aria2.addUri", path, [new[] { magnetLink.Uri }]));

    public Task<TorrentManager> AddAsync(Torrent torrent, string path, TorrentSettingsBuilder settings) =>
        Task.FromResult(new TorrentManager(this, "aria2.addTorrent", path, [Convert.ToBase64String(torrent.Data), Array.Empty<string>()]));

    internal async Task<JsonElement> Call(string method, params object[] parameters)
    {
        var port = await (_port ??= StartAria2());
        var request = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = "1", method, @params = parameters });
        var response = await Http.PostAsync($"http://localhost:{port}/jsonrpc", new StringContent(request));
        var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        return answer.TryGetProperty("error", out var error)
            ? throw new Exception(error.GetProperty("message").GetString())
            : answer.GetProperty("result");
    }

    private static async Task<int> StartAria2()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Process.Start("aria2c", $"--enable-rpc --rpc-listen-port={port} --stop-with-process={Environment.ProcessId} --quiet=true --rpc-save-upload-metadata=false");
        for (var tries = 0; ; tries++)
        {
            try
            {
                using var client = new TcpClient("localhost", port);
                return port;
            }
            catch (SocketException) when (tries < 100)
            {
                await Task.Delay(100);
            }
        }
    }
}

public class TorrentManager(ClientEngine engine, string addMethod, string path, object[] source)
{
    private string _gid;
    private bool _metadata, _hashCheckOnly;

    public TorrentState State { get; private set; }

    public double Progress { get; private set; }

    public event EventHandler TorrentStateChanged, PieceHashed;

    // Returns once the data already in the folder is checked; State and Progress go on being updated.
    public async Task StartAsync()
    {
        await Add("seed-ratio", "0.0");
        await Watch(() => State == Hashing);
        _ = Watch(() => State is not (Stopped or Error));
    }

    // aria2 always rechecks the files, so autoStart asks for nothing more.
    public async Task HashCheckAsync(bool autoStart)
    {
        await Add("hash-check-only", "true");
        await Watch(() => State != Stopped);
    }

    private async Task Add(string option, string value)
    {
        var options = new Dictionary<string, string> { ["dir"] = path, ["check-integrity"] = "true", [option] = value };
        _gid = (await engine.Call(addMethod, [.. source, options])).GetString();
        _metadata = addMethod == "aria2.addUri";
        _hashCheckOnly = option == "hash-check-only";
        await Update();
    }

    private async Task Watch(Func<bool> going)
    {
        while (going())
        {
            await Task.Delay(500);
            await Update();
        }
    }

    private async Task Update()
    {
        var status = await engine.Call("aria2.tellStatus", _gid);
        if (status.TryGetProperty("followedBy", out var next))
        {
            // A magnet link's metadata is in: the torrent itself goes on under a new gid.
            _gid = next[0].GetString();
            _metadata = false;
            await Update();
            return;
        }

        long Length(string name) => long.Parse(status.GetProperty(name).GetString());
        var progress = _metadata || Length("totalLength") == 0 ? 0 : 100.0 * Length("completedLength") / Length("totalLength");
        var grew = progress > Progress;
        Progress = progress;
        if (grew)
        {
            PieceHashed?.Invoke(this, EventArgs.Empty);
        }

        var aria2Status = status.GetProperty("status").GetString();
        var state = aria2Status is not ("active" or "waiting") ? (aria2Status == "error" && !_hashCheckOnly ? Error : Stopped)
            : status.TryGetProperty("verifiedLength", out _) || status.TryGetProperty("verifyIntegrityPending", out _) ? Hashing
            : _metadata ? Metadata
            : status.GetProperty("seeder").GetString() == "true" ? Seeding : Downloading;
        if (state != State)
        {
            State = state;
            TorrentStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
