// Stand-in for the outside web services (see ServicesHost.cs): runs them on 127.0.0.1 until stopped.
using NorraTor.Services;

var port = args.Length > 0 ? int.Parse(args[0]) : 8888;
using var host = new ServicesHost(Path.Combine(AppContext.BaseDirectory, "services.json"), port);
Console.WriteLine($"Servicios en {host.ProxyUri}: arranca la app con HTTPS_PROXY={host.ProxyUri}");
await Task.Delay(Timeout.Infinite);
