// Stand-in for the Crestron SDK (the host, not rebuilt): the entity attributes the driver uses. An
// EntityProperty or EntityCommand without an id takes its member's camelCase name.
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public EntityPropertyAttribute() { }
        public EntityPropertyAttribute(string id) { Id = id; }

        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
        public string ItemTypeRef { get; set; }
        public string FriendlyName { get; set; }
        public string RelativeRangeProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public EntityCommandAttribute() { }
        public EntityCommandAttribute(string id) { Id = id; }

        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string RelativeRangeProperty { get; set; }
    }
}
