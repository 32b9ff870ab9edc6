// Stand-in for the MonoTorrent package, which no registry here serves: only the members that src/ calls.
// The BitTorrent work is handed to aria2c (Debian package aria2) over its JSON-RPC, one aria2c per
// ClientEngine (Client.cs), started on first use and ended with our process. aria2 has no switch for
// CreateContainingDirectory = false: a multi-file torrent keeps the folder of its name.
namespace MonoTorrent;

using System.IO;
using System.Threading.Tasks;

public enum TorrentState
{
    Stopped,
    Starting,
    Hashing,
    Metadata,
    Downloading,
    Seeding,
    Error
}

public class Torrent
{
    internal byte[] Data;

    public static async Task<Torrent> LoadAsync(string path) => new() { Data = await File.ReadAllBytesAsync(path) };
}

public class MagnetLink
{
    internal string Uri;

    public static MagnetLink Parse(string uri) => new() { Uri = uri };
}
