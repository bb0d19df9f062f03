namespace CyroTo.Server.Dsl;

/// <summary>One journal line: when, how serious, the text key (<c>ev.…</c>) and its arguments.</summary>
public sealed record JournalEntry(DateTime Time, JournalLevel Level, string Key, IReadOnlyList<string> Args);

/// <summary>The service's journal: the last <see cref="Capacity"/> entries, with live events for the window.</summary>
public sealed class OperationJournal(int capacity)
{
    private readonly LinkedList<JournalEntry> _entries = new();

    public int Capacity { get; } = capacity;

    public event Action<JournalEntry>? Added;
    public event Action? Cleared;

    public void Add(JournalLevel level, string key, params string[] args)
    {
        // Local time, not UTC.
        var entry = new JournalEntry(DateTime.Now, level, key, args);
        lock (_entries)
        {
            // The oldest entries drop once Count exceeds Capacity; a capacity of zero or less
            // keeps nothing.
            _entries.AddLast(entry);
            while (_entries.Count > Capacity) _entries.RemoveFirst();
        }
        // Raised outside the lock on the caller's thread, which may be the background detection
        // task.
        Added?.Invoke(entry);
    }

    public void Clear()
    {
        lock (_entries) _entries.Clear();
        Cleared?.Invoke();
    }

    public IReadOnlyList<JournalEntry> Snapshot()
    {
        // A copy: later adds and clears do not change it.
        lock (_entries) return _entries.ToArray();
    }
}
