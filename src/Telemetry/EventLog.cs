namespace rpGUARD.Telemetry;

/// <summary>An immutable snapshot of one noteworthy thing the proxy did.</summary>
public sealed class ProxyEvent
{
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    public LogLevel Level { get; init; }
    public string Category { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// Formatted in local time for display, while the stored timestamp stays in UTC.
    /// </summary>
    public string Time => TimestampUtc.ToLocalTime().ToString("HH:mm:ss");
    public override string ToString() => $"{Time}  [{Level}] {Category}: {Message}";
}

/// <summary>
/// The proxy's event sink: structured, append-only, and free of any UI dependency so the
/// network path can publish without knowing who is listening.
/// </summary>
public sealed class EventLog
{
    /// <summary>
    /// Handlers run synchronously on the emitting thread, which is usually a request thread, so a
    /// UI subscriber has to marshal to its own dispatcher.
    /// </summary>
    public event Action<ProxyEvent>? Logged;

    public void Info(string category, string message) => Emit(LogLevel.Info, category, message);
    public void Warn(string category, string message) => Emit(LogLevel.Warn, category, message);
    public void Block(string category, string message) => Emit(LogLevel.Block, category, message);
    public void Error(string category, string message) => Emit(LogLevel.Error, category, message);

    private void Emit(LogLevel level, string category, string message) =>
        Logged?.Invoke(new ProxyEvent { Level = level, Category = category, Message = message });
}
