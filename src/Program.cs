/*
 * Downloads one torrent using two command-line arguments: args[0] is the target directory and
 * args[1] is a .torrent path or magnet link. Main blocks until the download ends, prints a tagged
 * error line on any failure, always prints "logs@close", then waits 1.5 seconds before exiting.
 */
namespace IxsaZo.ClientTorrent;

using System;
using System.Threading.Tasks;

internal class Program
{
    private static TorrentClient _torrentClient = new();

    internal static void Main(string[] args)
    {
        try
        {
            var downloadTask = Task.Run(() => _torrentClient.DownloadClientAsync(args[0], args[1]));
            downloadTask.Wait();
            if (downloadTask.IsFaulted)
            {
                throw downloadTask.Exception!;
            }
        }
        catch (Exception ex)
        {
            OutputError(ex, "Start error");
        }
        finally
        {
            OutputLog("close");
        }

        Task.Delay(1500).Wait();
    }

    private static void OutputLog(string text)
    {
        Console.WriteLine("logs@" + text);
    }

    private static void OutputError(Exception exception, string error)
    {
        // Only the label is printed here, not the exception's details.
        Console.WriteLine("error@" + error);
    }
}
