/*
 * Holds the outcome of a readiness check as per-file and per-port results plus an overall error,
 * and derives one Ready flag from them.
 */
using System.Linq;
namespace FenroRio
{
public sealed class FileCheck
{
    public string Path { get; set; }
    public string Hash { get; set; }
    public bool Ready { get; set; }
    public bool WaitingForGame { get; set; }
    public string Error { get; set; }
}
public sealed class PortCheck
{
    public int Port { get; set; }
    public string Name { get; set; }
    public bool Ready { get; set; }
}
public sealed class CheckResult
{
    public FileCheck[] Files { get; set; }
    public PortCheck[] Services { get; set; }
    public string Error { get; set; }
    /// <summary>
    /// Null arrays or a non-empty Error make this false, but empty arrays pass because All on an
    /// empty sequence is true.
    /// </summary>
    public bool Ready { get { return string.IsNullOrEmpty(Error) && Files != null && Files.All(f => f.Ready) && Services != null && Services.All(p => p.Ready); } }
}
}
