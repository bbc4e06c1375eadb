/*
 * Builds the driver when the platform asks for a controller: shared resources feed a platform
 * entity, whose id and configuration controller form the root entity, and the controller gets
 * both.
 */
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace LevitonDecoraDriver
{
    public sealed class EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(EntryPoint));

            var platformEntity = new LevitonPlatformEntity(args, resources);

            var rootEntity = new ConfigurableDriverEntity(
                platformEntity.ControllerId,
                platformEntity,
                platformEntity.ConfigurationController);

            // The platform entity is also passed on its own so the controller can dispose it.
            return new LevitonDriverController(rootEntity, args, platformEntity);
        }
    }
}
