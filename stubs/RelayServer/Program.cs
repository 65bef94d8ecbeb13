// Stand-in for the relay host, which cannot be had here: a small working replacement for its
// /files endpoint, written from what SlowLinkHttpTransport sends and reads. Not the real relay.
// Usage: dotnet run --project stubs/RelayServer -- --urls <url> --token <token> --root <folder>

string Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length
    ? args[i + 1]
    : throw new ArgumentException($"missing {name}; usage: --urls <url> --token <token> --root <folder>");

string root = Path.GetFullPath(Arg("--root"));
var (app, address) = await RelayServer.RelayHost.StartAsync(Arg("--urls"), root, Arg("--token"));
Console.WriteLine($"Relay stand-in serving {address}/files from {root}");
await app.WaitForShutdownAsync();
