// Replacement for the My Leviton cloud API, as its own console program:
//   LevitonCloud [port (8085)] [data file (account.json beside the program)]
// It listens on 127.0.0.1 only; the driver reaches it through LEVITON_API_URL=http://127.0.0.1:<port>/api.
using LevitonCloud;

var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "account.json");

using var server = new CloudServer(port, dataFile, Console.WriteLine);
server.Start();
Console.WriteLine($"My Leviton cloud replacement on http://127.0.0.1:{port}/api (account: {dataFile})");
Thread.Sleep(Timeout.Infinite);
