// The start: a short console host that does Crestron Home's part and no more. It loads the driver
// through EntryPoint with the creation args (log lines to the console, the driver data directory),
// then runs the commands typed on standard input and prints property changes as they are notified.
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

// The run command splits on spaces, so command arguments can't hold spaces; apply and step rejoin
// them through Values.
const string Help = """
    Commands:
      config                          list the configuration items and their values
      apply Key=Value ...             apply all (values may hold spaces: ResidenceName=Main House)
      step <StepId> Key=Value ...     apply one step (CloudAuth, Settings, License)
      clear Key ...                   clear items
      devices                         list the managed devices
      show <controllerId>             an entity's property values ($root is the platform)
      run <controllerId> <command> [args ...]
      wait <seconds>
      quit
    """;

// Log lines go straight to Console.WriteLine, and the data directory is the folder the host runs
// from.
var creationArgs = new DriverControllerCreationArgs(new DriverControllerLogger(Console.WriteLine), AppContext.BaseDirectory);
// The cast throws InvalidCastException if the entry point returns another controller type;
// FindEntity and RootEntity come from that type.
var controller = (DispatchingDeviceController)new LevitonDecoraDriver.EntryPoint().CreateDriverControllerInstance(creationArgs);
var root = controller.RootEntity;
var configuration = root.ConfigurationController;
// This is subscribed before any command is read, so the changes caused by config, apply and run
// commands print as they are notified.
root.Entity.PropertyChanged += (controllerId, propertyId, value) => Console.WriteLine($"  * {controllerId} {propertyId} = {value}");
Console.WriteLine(Help);

string? line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries folds runs of spaces, so "apply A=x   y" gives A="x y" with one space.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    // A missing word (IndexOutOfRangeException), an unknown item id or text that fails to parse is
    // reported below, and the loop goes on to the next line.
    try
    {
        switch (words[0])
        {
            case "config":
                var values = configuration.Values;
                foreach (var item in configuration.Items)
                    Console.WriteLine($"  {item.StepId}/{item.Id} ({item.Type}{(item.ReadOnly ? ", read-only" : "")}) = {values[item.Id]?.ToString() ?? "(none)"}");
                break;
            case "apply": Report(configuration.ApplyAll(Values(words.Skip(1)))); break;
            case "step": Report(configuration.ApplyStep(words[1], Values(words.Skip(2)))); break;
            case "clear": Report(configuration.ClearValues(words.Skip(1))); break;
            case "devices":
                // If the property is absent or null, the empty dictionary below makes the loop
                // print nothing.
                var devices = root.Entity.GetPropertyValue("platform:managedDevices")?.GetValue<IDictionary<string, object>>();
                foreach (var device in devices ?? new Dictionary<string, object>())
                    Console.WriteLine($"  {device.Key}: {device.Value}");
                break;
            case "show":
                var entity = controller.FindEntity(words[1]) ?? throw new ArgumentException($"No entity '{words[1]}'.");
                foreach (var id in entity.PropertyIds)
                    Console.WriteLine($"  {id} = {entity.GetPropertyValue(id)?.ToString() ?? "(none)"}");
                break;
            // Each extra word reaches RunCommand as a string; the entity is left to convert it.
            case "run":
                (controller.FindEntity(words[1]) ?? throw new ArgumentException($"No entity '{words[1]}'."))
                    .RunCommand(words[2], words.Skip(3).ToArray<object>());
                break;
            // double.Parse uses the current culture, so "wait 2.5" is 2.5 seconds only where '.'
            // is the decimal separator.
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1]))); break;
            default: Console.WriteLine(Help); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine("  error: " + ex.Message);
    }
}
// This is reached on quit or at end of input.
controller.Dispose();

// Key=Value words; a word without '=' continues the previous value.
Dictionary<string, DriverEntityValue?> Values(IEnumerable<string> words)
{
    // Example: ResidenceName=Main House Interval=30 gives ResidenceName "Main House" and Interval
    // "30". A word before any '=' is dropped, a repeated key keeps its last value, and the split
    // is at the first '=', so values may contain '='.
    var texts = new Dictionary<string, string>();
    string? key = null;
    foreach (var word in words)
    {
        if (word.Contains('=')) { key = word[..word.IndexOf('=')]; texts[key] = word[(key.Length + 1)..]; }
        else if (key != null) texts[key] += " " + word;
    }
    // Single throws for a key that is no item id, so one bad key fails the whole command. Each
    // text is parsed by its item's type.
    return texts.ToDictionary(t => t.Key, t => (DriverEntityValue?)configuration.Items.Single(i => i.Id == t.Key).Parse(t.Value));
}

// A null result means the host accepted the values.
void Report(ConfigurationItemErrors? errors) => Console.WriteLine(errors == null ? "  ok" : "  errors: " + errors);
