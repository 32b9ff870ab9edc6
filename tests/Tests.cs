/*
 * Runs the project's TorrentClient against a local swarm that xUnit builds once for the test
 * class. The Swarm fixture writes two random files into a share folder, starts the swarm script on
 * a free loopback port and seeds the share in-process. The tests drive the client as a separate
 * dotnet process and check its @-separated stdout lines, or call it in-process for integrity
 * checks. They also compare downloaded bytes with the originals, all under the fixture's temporary
 * Root.
 */
namespace IxsaZo.ClientTorrent.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// A two-file torrent seeded by the project's own SeedClientAsync through a tracker from stubs/swarm.
public class Swarm : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory().FullName;
    public readonly string Torrent, Magnet;
    private readonly Process _tracker;

    public Swarm()
    {
        var data = Directory.CreateDirectory(Path.Combine(Root, "share")).FullName;
        File.WriteAllBytes(Path.Combine(data, "a.bin"), RandomNumberGenerator.GetBytes(700000));
        File.WriteAllBytes(Path.Combine(data, "b.bin"), RandomNumberGenerator.GetBytes(500000));
        // Binding to port 0 makes the OS pick a free port, which is released at once and passed to
        // the script.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _tracker = Process.Start(new ProcessStartInfo("sh", ["swarm", port.ToString(), data]) { RedirectStandardOutput = true });
        // The script's first stdout line is used as the magnet link.
        Magnet = _tracker.StandardOutput.ReadLine();
        Torrent = data + ".torrent";
        // Polls for the tracker for up to 50 tries of 100 ms, about 5 s; after that the
        // constructor goes on regardless.
        for (var tries = 0; tries < 50; tries++)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Dispose();
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        // The seed is not awaited, so it keeps running for the fixture's lifetime, seeding from
        // Root, which holds share.
        _ = new TorrentClient().SeedClientAsync(Root, Torrent);
    }

    public void Dispose() => _tracker.Kill();
}

public class TorrentClientTests(Swarm swarm) : IClassFixture<Swarm>
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DownloadFetchesTheSeededFiles(bool magnetLink)
    {
        // The bool is concatenated as text, giving folders such as downloadFalse and downloadTrue,
        // so the two cases never share files.
        var folder = Path.Combine(swarm.Root, "download" + magnetLink);
        Assert.Contains("progress@Completed@100", Run(folder, magnetLink ? swarm.Magnet : swarm.Torrent));
        foreach (var name in new[] { "a.bin", "b.bin" })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(swarm.Root, "share", name)), File.ReadAllBytes(Path.Combine(folder, "share", name)));
        }
    }

    [Fact]
    public void StartErrorsAreReported()
    {
        Assert.Equal("error@Start error\nlogs@close\n", Run());
        Assert.Contains("error@Failure parse torrent: /no.torrent", Run(Path.Combine(swarm.Root, "new"), "/no.torrent"));
        var blocked = Directory.CreateDirectory(Path.Combine(swarm.Root, "blocked")).FullName;
        // A plain file named share takes the place of the folder the download needs, which makes
        // the client report an error.
        File.WriteAllText(Path.Combine(blocked, "share"), "");
        Assert.Contains("error@Download client async: System.Exception: Torrent Error", Run(blocked, swarm.Torrent));
    }

    [Fact]
    public void SeedGoesOnWhileTheMagnetLinkStartsUp()
    {
        // Wait returning false means the seed task is still running after 5 s.
        Assert.False(new TorrentClient().SeedClientAsync(swarm.Root, swarm.Magnet).Wait(5000));
    }

    [Fact]
    public async Task CheckIntegrityReportsTheVerifiedShare()
    {
        var damaged = Directory.CreateDirectory(Path.Combine(swarm.Root, "damaged", "share")).FullName;
        foreach (var name in new[] { "a.bin", "b.bin" })
        {
            File.Copy(Path.Combine(swarm.Root, "share", name), Path.Combine(damaged, name));
        }

        using (var file = File.OpenWrite(Path.Combine(damaged, "a.bin")))
        {
            // Overwrites the first 4 bytes of a.bin, so some but not all pieces fail, and the
            // result lands between 1 and 99.
            file.Write(new byte[4]);
        }

        Assert.Equal(100, await LastIntegrityCheck(swarm.Root));
        Assert.InRange(await LastIntegrityCheck(Path.GetDirectoryName(damaged)), 1, 99);
    }

    private async Task<double> LastIntegrityCheck(string folder)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        await new TorrentClient().CheckIntegrityAsync(folder, swarm.Torrent);
        Assert.EndsWith("progress@Completed@100\n", output.ToString());
        return double.Parse(output.ToString().Split('\n').Last(line => line.StartsWith("progress@IntegrityCheck@")).Split('@')[2]);
    }

    private static string Run(params string[] args)
    {
        using var program = Process.Start(new ProcessStartInfo("dotnet", ["ClientTorrent.dll", .. args]) { RedirectStandardOutput = true });
        // Reading starts before waiting, so a full output pipe cannot stall the child process.
        var output = program.StandardOutput.ReadToEndAsync();
        if (!program.WaitForExit(60000))
        {
            // After 60 s the whole process tree is killed, and the output read up to then is still
            // returned.
            program.Kill(true);
        }

        return output.Result;
    }
}
