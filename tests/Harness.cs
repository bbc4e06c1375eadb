/*
 * Test fixtures for the driver tests. Cloud starts the cloud replacement on a free loopback port,
 * points LEVITON_API_URL at it and records each request line in a queue. It also builds, on first
 * use, one connected Driver that every test in the "cloud" collection shares. Driver loads the
 * controller through EntryPoint and collects log lines and entity property changes into queues.
 * Tests read and edit the account's JSON through Server.Update callbacks, and Wait.Until polls a
 * condition until a deadline passes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using LevitonCloud;
using LevitonDecoraDriver;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LevitonDecoraDriver.Tests;

/// <summary>
/// Every test class marked [Collection("cloud")] gets this one Cloud instance, so they share one
/// server, one account file and one shared driver.
/// </summary>
[CollectionDefinition("cloud")]
public class CloudCollection : ICollectionFixture<Cloud> { }

/// <summary>
/// One cloud replacement for the whole run, on a free loopback port, with LEVITON_API_URL pointing at
/// it; and one driver connected to it that the device tests share (it never polls).
/// </summary>
public sealed class Cloud : IDisposable
{
    public const string Email = "demo@example.com";
    public const string Password = "decora-demo";
    public const string StoragePath = "/user/Data/ThirdParty/RenveNia/leviton-decora-driver";
    /// <summary>
    /// The Cloud constructor deletes this file, and tests write it to set the trial start.
    /// </summary>
    public static readonly string TrialFile = Path.Combine(StoragePath, "trial-start");

    private readonly Lazy<Driver> _shared;

    public Cloud()
    {
        // A new processor: no trial stored yet.
        if (File.Exists(TrialFile)) File.Delete(TrialFile);

        // Binding port 0 lets the operating system pick a free port; the probe is stopped so
        // CloudServer can bind that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new CloudServer(port, Path.Combine(AppContext.BaseDirectory, "account.json"), Requests.Enqueue);
        Server.Start();
        // This is set before the Lazy below can run, so the shared driver is created with this
        // address already in place.
        Environment.SetEnvironmentVariable("LEVITON_API_URL", $"http://127.0.0.1:{port}/api");
        // A 600-second interval keeps polls out of a test run, so shared-driver tests see only the
        // requests their own commands make.
        _shared = new Lazy<Driver>(() => new Driver().Connect(("PollingInterval", "600")));
    }

    public CloudServer Server { get; }
    public ConcurrentQueue<string> Requests { get; } = new();
    public Driver Shared => _shared.Value;

    /// <summary>
    /// DeepClone returns a snapshot, so later server edits don't change it and the caller can't
    /// alter the server's data through it.
    /// </summary>
    public JsonObject Device(string id) => Server.Update(data => Find(data, id).DeepClone().AsObject());

    /// <summary>The device's power and brightness in the cloud.</summary>
    public (string?, int) Power(string id)
    {
        var device = Device(id);
        return ((string?)device["power"], (int)device["brightness"]!);
    }

    /// <summary>
    /// Each top-level property in json overwrites the device's field. DeepClone is needed because a
    /// parsed node already has a parent and can't be attached to a second one.
    /// </summary>
    public void SetDevice(string id, string json) => Server.Update(data =>
    {
        var device = Find(data, id);
        foreach (var (name, value) in JsonNode.Parse(json)!.AsObject()) device[name] = value?.DeepClone();
        return device;
    });

    /// <summary>
    /// since is a position in the request queue, so only later requests count. Entries look like
    /// "PUT /api/IotSwitches/7002 -&gt; 200".
    /// </summary>
    public int CountRequests(string text, int since = 0) => Requests.Skip(since).Count(r => r.Contains(text));

    public void Dispose()
    {
        // Checking IsValueCreated stops Dispose from creating and connecting a shared driver that
        // no test used.
        if (_shared.IsValueCreated) _shared.Value.Dispose();
        Server.Dispose();
    }

    /// <summary>
    /// Ids are compared as text, so the numeric id 7001 matches "7001". Single throws if the id is
    /// missing or appears twice.
    /// </summary>
    private static JsonObject Find(JsonObject data, string id)
        => data["iotSwitches"]!.AsArray().Single(n => n!["id"]!.ToString() == id)!.AsObject();
}

/// <summary>The driver as Crestron Home loads it: through EntryPoint, with a line logger.</summary>
public sealed class Driver : IDisposable
{
    public Driver()
    {
        var args = new DriverControllerCreationArgs(new DriverControllerLogger(Log.Enqueue), AppContext.BaseDirectory);
        Controller = (DispatchingDeviceController)new EntryPoint().CreateDriverControllerInstance(args);
        // Changes are stored as "controllerId propertyId=value", such as "leviton-7003
        // light:isOn=true", which is the form the tests assert on.
        Controller.RootEntity.Entity.PropertyChanged += (controllerId, propertyId, value) =>
            Changes.Enqueue($"{controllerId} {propertyId}={value}");
    }

    public DispatchingDeviceController Controller { get; }
    public ConcurrentQueue<string> Log { get; } = new();
    public ConcurrentQueue<string> Changes { get; } = new();
    public DataDrivenConfigurationController Configuration => Controller.RootEntity.ConfigurationController;

    /// <summary>ApplyAll (step null) or ApplyStep with typed text values.</summary>
    public ConfigurationItemErrors? Apply(string? step, params (string Key, string Value)[] values)
    {
        // Each text value is parsed by its own configuration item into a typed value. An unknown
        // key makes Single throw, and a repeated key makes ToDictionary throw.
        var typed = values.ToDictionary(v => v.Key,
            v => (DriverEntityValue?)Configuration.Items.Single(i => i.Id == v.Key).Parse(v.Value));
        return step == null ? Configuration.ApplyAll(typed) : Configuration.ApplyStep(step, typed);
    }

    /// <summary>ApplyAll with the sample account, then waits for the connection.</summary>
    public Driver Connect(params (string Key, string Value)[] settings)
    {
        // Counting only lines after this point keeps an earlier "Connected" line from ending the
        // wait too soon.
        var since = Log.Count;
        // Settings follow the credentials in one ApplyAll. Passing Username or Password again in
        // settings would be a duplicate key and would throw.
        Apply(null, [("Username", Cloud.Email), ("Password", Cloud.Password), .. settings]);
        WaitForLog("Leviton: Connected —", since);
        return this;
    }

    public void Run(string controllerId, string command, params object[] args)
        => (Controller.FindEntity(controllerId) ?? throw new ArgumentException(controllerId)).RunCommand(command, args);

    public string? Value(string controllerId, string propertyId)
        => Controller.FindEntity(controllerId)?.GetPropertyValue(propertyId)?.ToString();

    public string? Setting(string itemId) => Configuration.Values[itemId]?.ToString();

    public int CountLog(string text, int since = 0) => Log.Skip(since).Count(l => l.Contains(text));

    public void WaitForLog(string text, int since = 0, int seconds = 15)
        => Wait.Until(() => CountLog(text, since) > 0, seconds, "log line: " + text);

    public void Dispose() => Controller.Dispose();
}

public static class Wait
{
    public static void Until(Func<bool> condition, int seconds, string what)
    {
        // The condition is checked before the deadline, so a condition that is already true passes
        // even if the deadline is zero. Otherwise it is checked again every 100 ms until the
        // deadline, then TimeoutException is thrown.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}
