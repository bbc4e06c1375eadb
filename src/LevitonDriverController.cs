/*
 * Passes the root entity and creation arguments to the dispatching base controller, and keeps the
 * platform entity so it is disposed with the controller.
 */
#nullable enable
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace LevitonDecoraDriver
{
    internal sealed class LevitonDriverController : DispatchingDeviceController
    {
        private readonly LevitonPlatformEntity _platformEntity;

        public LevitonDriverController(
            ConfigurableDriverEntity rootEntity,
            DriverControllerCreationArgs args,
            LevitonPlatformEntity platformEntity)
            : base(rootEntity, args, NoLocalization.Instance)
        {
            _platformEntity = platformEntity;
        }

        public override void Dispose()
        {
            // The finally block runs the base disposal even if disposing the platform entity
            // throws.
            try { _platformEntity?.Dispose(); }
            finally { base.Dispose(); }
        }
    }
}
