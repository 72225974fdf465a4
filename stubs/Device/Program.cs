// Stands in for the device's own console: starts it from the command-line options and reads close, drop and quit.
using VisionExchangeDevice;

var o = new DeviceOptions();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    var v = args[i + 1];
    switch (args[i])
    {
        case "--address": o.Address = v; break;
        case "--name": o.Name = v; break;
        case "--passcode": o.Passcode = v; break;
        case "--user-token": o.UserToken = v; break;
        case "--permissions": o.Permissions = v.Split(',', StringSplitOptions.RemoveEmptyEntries); break;
        case "--token-permissions": o.TokenPermissions = v.Split(',', StringSplitOptions.RemoveEmptyEntries); break;
        case "--panels": o.Panels = int.Parse(v); break;
        case "--system-type": o.SystemType = v; break;
        case "--software-version": o.SoftwareVersion = v; break;
        case "--protocol-version": o.ProtocolVersion = int.Parse(v); break;
        case "--snapshots": o.Snapshots = Path.GetFullPath(v); break;
        default:
            Console.Error.WriteLine($"unknown option {args[i]}");
            return 2;
    }
}
var device = await Device.StartAsync(o);
device.Print($"{o.Name} ({o.SystemType} {o.SoftwareVersion}, protocol {o.ProtocolVersion}) on {o.Address}:{Device.Port}; commands: close, drop, quit");
_ = Task.Run(async () =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        if (line == "close") await device.CloseAsync();
        else if (line == "drop") device.Drop();
        else if (line == "quit") device.App.Lifetime.StopApplication();
    }
});
await device.App.WaitForShutdownAsync();
await device.StopAsync();
return 0;
