// Stand-in for the Crestron SDK (the host, not rebuilt): entry point, controllers, creation args,
// resources and loggers, with the members the driver calls and the host-facing part that example/
// and tests/ drive (a line logger, the data directory, the root entity, entities by controller id).
using System;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public abstract class DriverController : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(ConfigurableDriverEntity rootEntity, DriverControllerCreationArgs args,
            NoLocalization localization)
        {
            RootEntity = rootEntity;
        }

        public ConfigurableDriverEntity RootEntity { get; }

        /// <summary>The root entity or one of its registered sub-controllers; null when unknown.</summary>
        public ReflectedAttributeDriverEntity FindEntity(string controllerId)
        {
            if (controllerId == RootEntity.ControllerId) return RootEntity.Entity;
            return RootEntity.Entity.SubControllers.TryGetValue(controllerId, out var child) ? child.Entity : null;
        }
    }

    public sealed class NoLocalization
    {
        public static readonly NoLocalization Instance = new NoLocalization();
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(DriverControllerLogger logger, string driverDataDirectoryPath)
        {
            Logger = logger;
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }

        public DriverControllerLogger Logger { get; }
        public string DriverDataDirectoryPath { get; }
    }

    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(IDriverLogger logger, Assembly assembly)
        {
            Logger = logger;
            Assembly = assembly;
        }

        public IDriverLogger Logger { get; }

        /// <summary>The driver assembly whose embedded resources are read.</summary>
        internal Assembly Assembly { get; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type type)
            => new DriverImplementationResources(args.Logger, type.Assembly);
    }

    public interface IDriverLogger
    {
        IDriverLogger GetComponentLogger(string component, string name);
    }

    /// <summary>Writes each log entry as one line.</summary>
    public sealed class DriverControllerLogger : IDriverLogger
    {
        private readonly Action<string> _writeLine;

        public DriverControllerLogger(Action<string> writeLine) { _writeLine = writeLine; }

        public void Log(string controllerId, LogEntryLevel level, string message)
            => _writeLine($"{DateTime.Now:HH:mm:ss} {level} [{controllerId}] {message}");

        public IDriverLogger GetComponentLogger(string component, string name) => this;
    }
}
