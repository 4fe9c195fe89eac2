using System.Diagnostics;

namespace TorvoTor.Services;

/// <summary>What one sdb command printed and how it ended.</summary>
public sealed record SdbResult(int ExitCode, string Output)
{
    public bool Ok => ExitCode == 0;
}

/// <summary>Runs Tizen's <c>sdb</c> from PATH for what only SDB does, always naming the TV
/// (<c>-s IP:26101</c>) so that no command depends on a remembered target.</summary>
public sealed class SdbClient
{
    public const int Port = 26101;

    public static string Serial(string ip) => ip + ":" + Port;

    public Task<SdbResult> ConnectAsync(string ip) => RunRawAsync(new[] { "connect", Serial(ip) });

    /// <summary><c>sdb -s IP:26101 args...</c></summary>
    public Task<SdbResult> RunAsync(string ip, params string[] args) =>
        RunRawAsync(new[] { "-s", Serial(ip) }.Concat(args).ToArray());

    /// <summary>Starts a command that keeps printing (a service's log); the caller reads and ends it.</summary>
    public Process StartStreaming(string ip, params string[] args)
    {
        var info = Info(new[] { "-s", Serial(ip) }.Concat(args));
        return Process.Start(info) ?? throw new InvalidOperationException("sdb did not start");
    }

    private static ProcessStartInfo Info(IEnumerable<string> args)
    {
        var info = new ProcessStartInfo("sdb") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    private static async Task<SdbResult> RunRawAsync(string[] args)
    {
        Trace.WriteLine("[sdb] " + string.Join(' ', args));
        try
        {
            using var process = Process.Start(Info(args))!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var text = (await output + await error).Trim();
            if (process.ExitCode != 0) Trace.TraceWarning("[sdb] " + args.LastOrDefault() + ": " + text);
            return new SdbResult(process.ExitCode, text);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Trace.TraceError("[sdb] sdb could not be run: " + ex.Message);
            return new SdbResult(-1, "sdb could not be run: " + ex.Message);
        }
    }
}
