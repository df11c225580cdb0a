/*
 * The write half of the registry: the user's custom targets, written whole to their file after
 * every ADD and DELETE. The text comes from CustomTargetFile.Write, so the file reads back through
 * the same parser. It goes to a temporary file beside the real one, which is then moved over it,
 * so a read never meets a half-written file. A failed write keeps the targets in memory and is
 * reported to the caller as text for the window.
 */
namespace AdvancedFlightComputer.Features.LandingSites;

using System.IO;
using Brutal.Logging;

internal static partial class LandingSiteRegistry
{
    /// <summary>Writes the user's targets to <paramref name="path"/>, returning what went wrong,
    /// or an empty text when the file was written.</summary>
    internal static string SaveCustomTo(string path)
    {
        // Custom is a copy taken under the lock, so the lines are made and written without it.
        var lines = CustomTargetFile.Write(Custom);
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllLines(temp, lines);
            File.Move(temp, path, overwrite: true);
            return "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DefaultCategory.Log.Warning($"[AFC] Custom targets: {path} could not be written: {ex.Message}");
            return "NOT SAVED: " + ex.Message;
        }
    }
}
