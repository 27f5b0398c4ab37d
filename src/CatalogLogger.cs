namespace Catalog.Dashboard;

/// <summary>
/// Plain logger shared by the module IPC classes: each call writes one line to standard error,
/// prefixed with its level.
/// </summary>
public sealed class CatalogLogger
{
    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    private static void Write(string level, string message) => Console.Error.WriteLine($"{level} {message}");
}
