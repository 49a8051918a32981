// Stand-in for the services the program calls, as one loopback server: start it, then run the
// program with HTTP_PROXY and HTTPS_PROXY pointing at the address it prints.
using Servers;

string url = args.Length > 0 ? args[0] : "http://127.0.0.1:8790";
WebApplication app = StandInServers.Create(url, ServerSettings.Load());
await app.StartAsync();
Console.WriteLine($"Stand-in services listening on {app.Urls.First()}; set HTTP_PROXY and HTTPS_PROXY to it.");
await app.WaitForShutdownAsync();
