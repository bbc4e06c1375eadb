/*
 * Exposes the residence's scenes as a "scenes" dictionary property and an Activate Scene command.
 * SyncScenes replaces the list and notifies it. ActivateScene checks the licence, then checks that
 * the id is in the current list, then calls the cloud; every failure is logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using LevitonDecoraDriver.Models;

namespace LevitonDecoraDriver
{
    /// <summary>
    /// Lists the residence's scenes (id to name) and activates one by its id.
    /// </summary>
    public class LevitonSceneControllerEntity : ReflectedAttributeDriverEntity
    {
        private readonly string _residenceId;
        private readonly LevitonApiClient _api;
        private readonly Action<string> _log;
        /// <summary>
        /// Given a description of the operation, this returns false to block it; when null, no
        /// check is made.
        /// </summary>
        private readonly Func<string, bool> _requireLicense;

        public LevitonSceneControllerEntity(
            string controllerId,
            string residenceId,
            LevitonApiClient api,
            Action<string> log,
            Func<string, bool> requireLicense)
            : base(controllerId)
        {
            _residenceId = residenceId;
            _api = api;
            _log = log;
            _requireLicense = requireLicense;
        }

        /// <summary>Scene id to scene name.</summary>
        [EntityProperty(Type = DriverEntityValueType.Dictionary, FriendlyName = "Scenes")]
        public IDictionary<string, string> Scenes { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// An unknown id or a failed activation is logged, not thrown.
        /// </summary>
        [EntityCommand(FriendlyName = "Activate Scene")]
        [EntityCommandMetadata(Programmable = true)]
        public void ActivateScene(string sceneId)
        {
            _log?.Invoke($"Leviton: >>> COMMAND activateScene({sceneId})");
            // The licence check comes first, so a refused call returns before the id is even
            // looked at.
            if (_requireLicense != null && !_requireLicense("ActivateScene [" + sceneId + "]"))
                return;

            // A null id is tested before TryGetValue, which throws ArgumentNullException on a null
            // key. Only ids from the last SyncScenes pass.
            if (sceneId == null || !Scenes.TryGetValue(sceneId, out var name))
            {
                _log?.Invoke($"Leviton: Scene '{sceneId}' is not a scene of this residence — not activated.");
                return;
            }

            try
            {
                // The success line is logged only when this call returns without throwing.
                _api.ActivateScene(_residenceId, sceneId);
                _log?.Invoke($"Leviton: Scene '{name}' ({sceneId}) activated.");
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: Error activating scene '{name}' ({sceneId}): {ex.Message}");
            }
        }

        /// <summary>Replaces the scene list and notifies it.</summary>
        internal void SyncScenes(IEnumerable<LevitonScene> scenes)
        {
            // A duplicate or null scene id makes ToDictionary throw to the caller; Scenes then
            // keeps its old list and nothing is notified.
            Scenes = scenes.ToDictionary(s => s.Id, s => s.Name);
            NotifyInitialState();
        }

        internal void NotifyInitialState()
        {
            try
            {
                // A failed notification is logged and swallowed, so SyncScenes still returns
                // normally.
                NotifyPropertyChanged("scenes", CreateValueForEntries(Scenes));
            }
            catch (Exception ex)
            {
                _log?.Invoke($"Leviton: *** NotifyPropertyChanged FAILED for 'scenes': {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
