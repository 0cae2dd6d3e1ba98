using BackupManager.StandIns;

if (args.Length < 2 || !StandInServer.Hosts.ContainsKey(args[0]))
{
    Console.WriteLine("usage: dotnet run --project stubs/StandIns -- <" + string.Join("|", StandInServer.Hosts.Keys) + "> <port> [dataDir]");
    return 1;
}
// VMware hosts are only reached over HTTPS.
await using var server = StandInServer.Start(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : null,
    https: args[0].Equals("vmware", StringComparison.OrdinalIgnoreCase));
Console.WriteLine(args[0] + " stand-in on " + server.BaseUrl + ", data in " + server.DataDir + "; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
