using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace Nordaren;

/// <summary>
/// nordaren:// links, as in the purchase email: <c>nordaren://activate?key=LIC1.…</c>. Windows starts Nordaren.exe
/// with the link; a copy already running gets it from that later copy over a named pipe.
/// </summary>
static class ActivationLink
{
    const string Scheme = "nordaren";

    /// <summary>
    /// One pipe per Windows session, like the Local\ single-instance mutex, so two people signed in to one PC each
    /// reach their own copy.
    /// </summary>
    static readonly string PipeName = "Nordaren.Links." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>The link among the command-line arguments, or null.</summary>
    public static string? In(string[] args) =>
        args.FirstOrDefault(a => a.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>The link's <c>key</c> value, decoded, or null when it is not a nordaren:// link or holds no key.</summary>
    public static string? KeyIn(string link) =>
        Uri.TryCreate(link, UriKind.Absolute, out var uri) && uri.Scheme == Scheme
            && System.Web.HttpUtility.ParseQueryString(uri.Query)["key"] is { Length: > 0 } key
            ? key
            : null;

    /// <summary>
    /// Makes the exe the handler of nordaren:// links for this Windows user; no administrator rights needed.
    /// </summary>
    public static void Register(string executablePath)
    {
        using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
        scheme.SetValue("", "URL:Nordaren");
        // This empty value is what marks the key as a link protocol.
        scheme.SetValue("URL Protocol", "");
        using var command = scheme.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{executablePath}\" \"%1\"");
    }

    /// <summary>Hands the link to the running copy; false when none answered.</summary>
    public static bool SendToRunning(string link)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // The running copy may have only just started: it listens once its tray exists, a second or two after
            // it took the mutex.
            pipe.Connect(3000);
            using var writer = new StreamWriter(pipe);
            writer.Write(link);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Receives links from later copies on a background thread, one connection at a time.</summary>
    public static void Listen(Action<string> onLink)
    {
        new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                        try
                        {
                            pipe.WaitForConnection();
                            var link = new StreamReader(pipe).ReadToEnd();
                            if (link.Length > 0)
                            {
                                onLink(link);
                            }
                        }
                        catch (IOException ex)
                        {
                            // A copy that closed the pipe early loses only its own link; the next pipe still listens.
                            Log.Error("activation link", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception left on this thread would end the process; losing the links is the lesser harm.
                    Log.Error("activation links", ex);
                }
            })
        { IsBackground = true, Name = "Nordaren links" }.Start();
    }
}
