/*
 * Severities of event-log entries; Block marks a refused connection or request.
 */
namespace rpGUARD.Telemetry;

public enum LogLevel { Info, Warn, Block, Error }
