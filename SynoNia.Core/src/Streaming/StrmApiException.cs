namespace SynoNia.Core.Streaming;

/// <summary>
/// A call to the site's API that failed. Status is the HTTP status the site answered with, or 0
/// when no answer came (no connection, a timeout, an answer that could not be read).
/// </summary>
public sealed class StrmApiException(string message, int status = 0, Exception? inner = null) : Exception(message, inner)
{
    public int Status { get; } = status;
}
