// Stand-in for the dashboard's hub, which is another program: routes module frames between the
// connections on 127.0.0.1:PORT/hub until stopped (Ctrl+C). See HubServer.
using DashboardHub;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/DashboardHub -- PORT");
    return 2;
}
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await using (HubServer.Start(port, Console.WriteLine))
{
    Console.WriteLine($"dashboard hub stand-in listening on ws://127.0.0.1:{port}/hub (Ctrl+C stops it)");
    await stopped.Task;
}
return 0;
