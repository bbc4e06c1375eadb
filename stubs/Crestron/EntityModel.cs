// Stand-in for the Crestron SDK (the host, not rebuilt): reflected entities, sub-controllers,
// managed devices and the extension UI, with the members the driver calls and the host-facing part
// that example/ and tests/ drive (property values by id, commands by id, property change events).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly object _lock = new object();
        private readonly Dictionary<string, DriverEntityValue> _notified = new Dictionary<string, DriverEntityValue>();
        private readonly Dictionary<string, object> _addedProperties = new Dictionary<string, object>();
        private readonly Dictionary<string, ExtensionCommandExecutor> _addedCommands = new Dictionary<string, ExtensionCommandExecutor>();
        private readonly Dictionary<string, ConfigurableDriverEntity> _subControllers = new Dictionary<string, ConfigurableDriverEntity>();

        protected ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; }

        /// <summary>Raised with (controller id, property id, value) for this entity and its sub-controllers.</summary>
        public event Action<string, string, DriverEntityValue> PropertyChanged;

        protected PropertyChangeTracker PropertyChangeTracker { get; } = new PropertyChangeTracker();

        public IReadOnlyDictionary<string, ConfigurableDriverEntity> SubControllers
        {
            get { lock (_lock) return new Dictionary<string, ConfigurableDriverEntity>(_subControllers); }
        }

        /// <summary>Every property id: attribute members, added properties and notified ones.</summary>
        public IEnumerable<string> PropertyIds
        {
            get
            {
                var ids = GetType().GetMembers(Members).Select(m => PropertyId(m)).Where(id => id != null);
                lock (_lock) return ids.Concat(_addedProperties.Keys).Concat(_notified.Keys).Distinct().ToList();
            }
        }

        /// <summary>The last notified value, else the member's or added property's value.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            lock (_lock)
            {
                if (_notified.TryGetValue(id, out var value)) return value;
                if (_addedProperties.TryGetValue(id, out var added)) return DriverEntityValue.FromObject(added);
            }
            var member = GetType().GetMembers(Members).FirstOrDefault(m => PropertyId(m) == id);
            if (member is FieldInfo field) return DriverEntityValue.FromObject(field.GetValue(this));
            if (member is PropertyInfo property) return DriverEntityValue.FromObject(property.GetValue(this));
            return null;
        }

        public void RunCommand(string id, params object[] args)
        {
            var command = GetCommand(id) ?? throw new ArgumentException($"Unknown command '{id}' on {ControllerId}.");
            command(args);
        }

        /// <summary>An added command, else the method whose EntityCommand id (or camelCase name) matches.</summary>
        public Action<object[]> GetCommand(string id)
        {
            lock (_lock)
                if (_addedCommands.TryGetValue(id, out var executor)) return executor.Execute;
            var method = GetType().GetMethods(Members).FirstOrDefault(m =>
                m.GetCustomAttribute<EntityCommandAttribute>() is EntityCommandAttribute a && (a.Id ?? CamelCase(m.Name)) == id);
            if (method == null) return null;
            return args =>
            {
                var parameters = method.GetParameters();
                var converted = parameters.Select((p, i) =>
                    Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                try { method.Invoke(this, converted); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
            };
        }

        protected void NotifyPropertyChanged(string propertyId, DriverEntityValue value)
        {
            lock (_lock) _notified[propertyId] = value;
            PropertyChanged?.Invoke(ControllerId, propertyId, value);
        }

        /// <summary>Registers or replaces sub-controllers by controller id, and drops removed ids.</summary>
        protected void UpdateSubControllers(IEnumerable<ConfigurableDriverEntity> added, IEnumerable<string> removedIds)
        {
            lock (_lock)
            {
                foreach (var id in removedIds ?? Enumerable.Empty<string>())
                {
                    if (_subControllers.TryGetValue(id, out var old)) old.Entity.PropertyChanged -= RaiseChildChanged;
                    _subControllers.Remove(id);
                }
                foreach (var child in added ?? Enumerable.Empty<ConfigurableDriverEntity>())
                {
                    if (_subControllers.TryGetValue(child.ControllerId, out var old)) old.Entity.PropertyChanged -= RaiseChildChanged;
                    _subControllers[child.ControllerId] = child;
                    child.Entity.PropertyChanged += RaiseChildChanged;
                }
            }
        }

        protected DriverEntityValue CreateValueForEntries<T>(IDictionary<string, T> entries)
            => new DriverEntityValue(entries.ToDictionary(e => e.Key, e => (object)e.Value));

        protected void AddProperty(object source, string id, object value)
        {
            lock (_lock) _addedProperties[id] = value;
        }

        protected void AddCommand(object target, string id, ExtensionCommandExecutor executor)
        {
            lock (_lock) _addedCommands[id] = executor;
        }

        public virtual void Dispose() { }

        private void RaiseChildChanged(string controllerId, string propertyId, DriverEntityValue value)
            => PropertyChanged?.Invoke(controllerId, propertyId, value);

        private static string PropertyId(MemberInfo member)
        {
            var attribute = member.GetCustomAttribute<EntityPropertyAttribute>();
            return attribute == null ? null : attribute.Id ?? CamelCase(member.Name);
        }

        private static string CamelCase(string name) => char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    /// <summary>The host applies batched notifications as they come; the batch only marks the span.</summary>
    public sealed class PropertyChangeTracker
    {
        public IDisposable StartBatchedUpdate(bool notifyAll) => new Batch();

        private sealed class Batch : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configurationController = null)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; }
        public ReflectedAttributeDriverEntity Entity { get; }
        public DataDrivenConfigurationController ConfigurationController { get; }
    }

    public enum DeviceUxCategory { Light, Outlet, Fan, Other }

    public sealed class PlatformManagedDevice
    {
        public PlatformManagedDevice(DeviceUxCategory category, string name, string manufacturer, string model,
            string serialNumber)
        {
            Category = category;
            Name = name;
            Manufacturer = manufacturer;
            Model = model;
            SerialNumber = serialNumber;
        }

        public DeviceUxCategory Category { get; }
        public string Name { get; }
        public string Manufacturer { get; }
        public string Model { get; }
        public string SerialNumber { get; }

        public override string ToString() => $"{Name} [{Category}, {Manufacturer} {Model}, serial {SerialNumber ?? "-"}]";
    }

    /// <summary>An entity's extension UI definition, read from a file in the driver data directory.</summary>
    public sealed class UiDefinitionProperty
    {
        public const string FileName = "ExtensionUiDefinition.json";

        private readonly JToken _definition;

        private UiDefinitionProperty(JToken definition) { _definition = definition; }

        /// <summary>Null when the directory holds no definition; a malformed file throws.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, IDriverLogger logger)
        {
            var path = Path.Combine(directory ?? string.Empty, FileName);
            return File.Exists(path) ? new UiDefinitionProperty(JToken.Parse(File.ReadAllText(path))) : null;
        }

        public override string ToString() => _definition.ToString(Newtonsoft.Json.Formatting.None);
    }

    public abstract class ExtensionCommandExecutor
    {
        private readonly Func<string, Action<object[]>> _getCommand;

        protected ExtensionCommandExecutor(Func<string, Action<object[]>> getCommand) { _getCommand = getCommand; }

        public abstract void Execute(object[] args);

        protected Action<object[]> Find(string id)
            => _getCommand(id) ?? throw new ArgumentException($"Unknown extension command '{id}'.");
    }

    /// <summary>extension:doCommand — arguments: command id, then that command's arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, Action<object[]>> getCommand, IDriverLogger logger) : base(getCommand) { }

        public override void Execute(object[] args) => Find((string)args[0])(args.Skip(1).ToArray());
    }

    /// <summary>extension:setPropertyValue — arguments: property id and value, run as set&lt;Property&gt;.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, Action<object[]>> getCommand, IDriverLogger logger) : base(getCommand) { }

        public override void Execute(object[] args)
        {
            var property = (string)args[0];
            Find("set" + char.ToUpperInvariant(property[0]) + property.Substring(1))(new[] { args[1] });
        }
    }
}
