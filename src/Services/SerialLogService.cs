/*
 * Keeps a bounded log of serial lines and info messages and lets views read the newest ones. Each
 * write builds a new immutable list under _sync and raises LogChanged after the lock is released.
 * Readers take the current list without locking. Both flag setters raise LogChanged too.
 */
using System.Collections.Immutable;

namespace ZalmeVan.MauiConfigurator.Services;

public enum SerialDirection
{
    Info,
    Transmit,
    Receive,
}

public sealed record SerialLogEntry(DateTime Timestamp, SerialDirection Direction, string Message)
{
    public string DirectionLabel => Direction switch
    {
        SerialDirection.Transmit => "TX",
        SerialDirection.Receive => "RX",
        _ => "INFO",
    };
}

/// <summary>
/// Keeps the serial traffic and the services' info lines. While logging is off, TX and RX lines
/// are not recorded; ShowOnlySent limits GetRecentEntries to TX lines.
/// </summary>
public sealed class SerialLogService
{
    /// <summary>
    /// Once the cap is passed, each add removes the single oldest entry, so the list never holds
    /// more than 5000.
    /// </summary>
    private const int MaxEntries = 5000;
    private readonly object _sync = new();
    private ImmutableList<SerialLogEntry> _entries = ImmutableList<SerialLogEntry>.Empty;
    private bool _loggingEnabled = true;
    private bool _showOnlySent;

    public event EventHandler? LogChanged;

    public bool LoggingEnabled
    {
        get => _loggingEnabled;
        set { _loggingEnabled = value; LogChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool ShowOnlySent
    {
        get => _showOnlySent;
        set { _showOnlySent = value; LogChanged?.Invoke(this, EventArgs.Empty); }
    }

    public void AddInfo(string message) => Add(SerialDirection.Info, message);
    public void AddTransmit(string message) => Add(SerialDirection.Transmit, message);
    public void AddReceive(string message) => Add(SerialDirection.Receive, message);

    public ImmutableArray<SerialLogEntry> GetRecentEntries(int count)
    {
        // The filter runs when entries are read, not when they are stored, so turning ShowOnlySent
        // off brings RX and info lines back.
        var entries = _entries.Where(e => !ShowOnlySent || e.Direction == SerialDirection.Transmit).ToList();
        // This takes the last count entries. With 10 entries and count 3 it skips 7; when count
        // exceeds the total, Math.Max gives 0 and every entry is returned.
        return entries.Skip(Math.Max(0, entries.Count - count)).ToImmutableArray();
    }

    public void Clear()
    {
        lock (_sync)
        {
            _entries = ImmutableList<SerialLogEntry>.Empty;
        }
        LogChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Add(SerialDirection direction, string message)
    {
        // Info lines are still recorded while logging is off.
        if (!LoggingEnabled && direction != SerialDirection.Info)
            return;

        lock (_sync)
        {
            // The timestamp uses local time from DateTime.Now.
            _entries = _entries.Add(new SerialLogEntry(DateTime.Now, direction, message));
            if (_entries.Count > MaxEntries)
                _entries = _entries.RemoveAt(0);
        }
        LogChanged?.Invoke(this, EventArgs.Empty);
    }
}
