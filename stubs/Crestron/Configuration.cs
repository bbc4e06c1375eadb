// Stand-in for the Crestron SDK (the host, not rebuilt): data-driven configuration. It reads the
// driver's embedded configuration definition, keeps the form's values (including those the driver
// pushes with NotifyValuesChanged) and hands apply-all, apply-step and clear to the driver.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json.Linq;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class ConfigurationItem
    {
        internal ConfigurationItem(string stepId, JObject definition)
        {
            StepId = stepId;
            Id = (string)definition["id"];
            Type = (DriverEntityValueType)Enum.Parse(typeof(DriverEntityValueType), (string)definition["type"]);
            ReadOnly = (bool?)definition["readOnly"] ?? false;
            Default = definition["default"] == null ? (DriverEntityValue?)null : Parse(definition["default"].ToString());
        }

        public string StepId { get; }
        public string Id { get; }
        public DriverEntityValueType Type { get; }
        public bool ReadOnly { get; }
        internal DriverEntityValue? Default { get; }

        /// <summary>Turns typed text into a value of this item's type (integers arrive as long).</summary>
        public DriverEntityValue Parse(string text)
        {
            switch (Type)
            {
                case DriverEntityValueType.Integer: return new DriverEntityValue(long.Parse(text, CultureInfo.InvariantCulture));
                case DriverEntityValueType.Boolean: return new DriverEntityValue(bool.Parse(text));
                default: return new DriverEntityValue(text);
            }
        }
    }

    public sealed class DataDrivenConfigurationControllerArgs
    {
        private const string DefinitionResourceSuffix = "Configuration.json";

        private DataDrivenConfigurationControllerArgs(IReadOnlyList<ConfigurationItem> items) { Items = items; }

        internal IReadOnlyList<ConfigurationItem> Items { get; }

        /// <summary>Reads the steps and items of the driver's embedded configuration definition.</summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args,
            DriverImplementationResources resources, string controllerId)
        {
            var assembly = resources.Assembly;
            var name = assembly.GetManifestResourceNames().Single(n => n.EndsWith(DefinitionResourceSuffix));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(name)))
            {
                var steps = (JArray)JObject.Parse(reader.ReadToEnd())["steps"];
                return new DataDrivenConfigurationControllerArgs(steps.SelectMany(step =>
                    step["items"].Select(item => new ConfigurationItem((string)step["id"], (JObject)item))).ToList());
            }
        }
    }

    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(IDictionary<string, string> errors) { Errors = errors; }

        public IDictionary<string, string> Errors { get; }

        public override string ToString() => string.Join(", ", Errors.Select(e => e.Key + ": " + e.Value));
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { ApplyAll, ApplyStep, ClearValues }

        private readonly object _lock = new object();
        private readonly Dictionary<string, DriverEntityValue?> _values;

        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            Items = args.Items;
            _values = Items.ToDictionary(i => i.Id, i => i.Default);
        }

        public IReadOnlyList<ConfigurationItem> Items { get; }

        public IDictionary<string, DriverEntityValue?> Values
        {
            get { lock (_lock) return new Dictionary<string, DriverEntityValue?>(_values); }
        }

        public void NotifyValuesChanged(IEnumerable<KeyValuePair<string, DriverEntityValue?>> updates)
        {
            lock (_lock)
                foreach (var update in updates) _values[update.Key] = update.Value;
        }

        /// <summary>Stores the given values and hands every item's value to the driver; null means no errors.</summary>
        public ConfigurationItemErrors ApplyAll(IDictionary<string, DriverEntityValue?> values)
            => Apply(ApplyConfigurationAction.ApplyAll, null, values, Items);

        /// <summary>Stores the given values and hands the step's items' values to the driver.</summary>
        public ConfigurationItemErrors ApplyStep(string stepId, IDictionary<string, DriverEntityValue?> values)
            => Apply(ApplyConfigurationAction.ApplyStep, stepId, values, Items.Where(i => i.StepId == stepId));

        public ConfigurationItemErrors ClearValues(IEnumerable<string> itemIds)
        {
            var cleared = itemIds.ToDictionary(id => id, id => (DriverEntityValue?)null);
            return Apply(ApplyConfigurationAction.ClearValues, null, cleared, Items.Where(i => cleared.ContainsKey(i.Id)));
        }

        protected abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values);

        private ConfigurationItemErrors Apply(ApplyConfigurationAction action, string stepId,
            IDictionary<string, DriverEntityValue?> values, IEnumerable<ConfigurationItem> items)
        {
            Dictionary<string, DriverEntityValue?> handed;
            lock (_lock)
            {
                foreach (var value in values) _values[value.Key] = value.Value;
                handed = items.ToDictionary(i => i.Id, i => _values[i.Id]);
            }
            return ApplyConfigurationItemValues(action, stepId, handed);
        }
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc _apply;

        /// <summary>The two further delegates of the SDK are not used by this driver and are not kept.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            ApplyConfigurationItemValuesFunc apply, Delegate unusedA, Delegate unusedB) : base(args)
        {
            _apply = apply;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action,
            string stepId, IDictionary<string, DriverEntityValue?> values) => _apply(action, stepId, values);
    }
}
