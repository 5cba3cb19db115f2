// Uploads a fresh set of recovery codes for one device to Privafen ID and reads the state back.
using TorviRo.Common.PrivafenId;
using TorviRo.Common.Security;

// With fewer than three arguments, the program prints the usage and exits with code 2.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: <endpoint-url> <access-token> <device-record-id> [set-version]");
    return 2;
}

var (endpoint, token, deviceRecordId) = (new Uri(args[0]), args[1], args[2]);
// The optional fourth argument defaults to set version 1. int.Parse throws on any value that is
// not a whole number.
var setVersion = args.Length > 3 ? int.Parse(args[3]) : 1;

using var handler = new SocketsHttpHandler();
// Using declarations dispose in reverse order, so the client is disposed before the handler it was
// given.
using var client = new PrivafenIdGraphQlClient(handler, endpoint);

var codes = new RecoveryCodeGenerator().Generate();
var set = await client.SetCodesAsync(token, deviceRecordId, null, setVersion, codes);
Console.WriteLine($"SetCodesAsync: {set.Outcome}, accepted {set.Accepted}, error code {set.ErrorCode ?? "-"}, message {set.ServerMessage ?? "-"}");

var state = await client.GetStateAsync(token, deviceRecordId, null);
Console.WriteLine($"GetStateAsync: {state.Outcome}, message {state.ServerMessage ?? "-"}");
if (state.State is { } s)
    Console.WriteLine($"  shown set {s.ShownSetVersion}, pending set {s.PendingSetVersion?.ToString() ?? "-"}, unused codes {s.UnusedCount}, regenerate requested {s.RegenerateRequested}");

// Exits with 0 only when both calls succeeded, otherwise 1.
return set.Outcome == PrivafenIdGraphQlOutcome.Success && state.Outcome == PrivafenIdGraphQlOutcome.Success ? 0 : 1;
