// Runs all stand-ins (TVs, GitHub, catalog, Samsung sign-in and CA, licence server) until Ctrl+C.
// Options: --no-email (the sign-in gives no email), --ahead-minutes N (certificates valid from N minutes on), --data DIR.
using System.Runtime.InteropServices;
using TorvoTor.Stubs;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var options = new StandInOptions { NoEmail = args.Contains("--no-email"), AheadMinutes = int.Parse(Option("--ahead-minutes") ?? "0") };
options.DataDir = Option("--data") ?? options.DataDir;

var stop = new TaskCompletionSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await using (await StandIns.StartAsync(options)) {
    Console.WriteLine($"stand-ins running (services on 127.0.0.1:{options.ServicesPort}, data {options.DataDir}); Ctrl+C stops them");
    await stop.Task;
}
