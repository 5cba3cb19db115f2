// STAND-IN for the Guard Windows service, not the service: it serves the service's pipe so the UI
// can be run and tried out. It holds the config, the PIN session, pauses and a pretend Privafen ID
// link in memory, enforces nothing and calls no cloud. Its console pushes the notifications the UI
// handles; type "help". The first argument, if given, replaces the pipe name.
using TorviRo.Common.Ipc;
using TorviRo.GuardServiceStandIn;

var pipeName = args.Length > 0 ? args[0] : IpcMethods.PipeName;
var stub = new GuardStub();
var server = stub.ServeAsync(pipeName, CancellationToken.None);
Console.WriteLine($"Stand-in Guard service on pipe '{pipeName}'. Type \"help\" for the commands.");
while (Console.ReadLine() is { } line)
{
    Console.WriteLine(await stub.RunCommandAsync(line));
}

await server;
