// Stand-in for the game: the game log of Brutal.Logging as the mod calls it. Each line is kept in
// order (Entries) so a run or a test can read what was logged.
namespace Brutal.Logging;

public sealed class Logger
{
    private readonly List<string> _entries = new();

    /// <summary>Every line logged so far, prefixed with its level.</summary>
    public IReadOnlyList<string> Entries => _entries;

    public void Debug(string message) => Add("DEBUG", message);
    public void Info(string message) => Add("INFO", message);
    public void Warning(string message) => Add("WARN", message);
    public void Error(string message) => Add("ERROR", message);

    public void Clear()
    {
        lock (_entries) _entries.Clear();
    }

    private void Add(string level, string message)
    {
        lock (_entries) _entries.Add(level + " " + message);
    }
}

public static class DefaultCategory
{
    public static Logger Log { get; } = new();
}
