/*
 * Connects the mod to LabFusion. FusionBridge registers AotModule once and translates between
 * scene transforms and network entity ids, and between rigs and player small ids. It also relays
 * each payload type to the other clients. AotModule, on registration, installs the six handlers
 * that turn received messages back into calls on Main.
 */
using System;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;

namespace AOTPack
{
    internal static class FusionBridge
    {
        static bool _registered;

        public static bool TryRegister()
        {
            // Guards against registering the module twice; the method returns true on every path.
            if (_registered) return true;
            LabFusion.SDK.Modules.ModuleManager.RegisterModule<AotModule>();
            _registered = true;
            return true;
        }

        public static byte LocalId
            => PlayerIDManager.LocalSmallID;

        /// <summary>
        /// Returns 0 when there is no transform, no MarrowEntity above it, or no network entity
        /// cached for it, matching TransformOf, which maps 0 back to null.
        /// </summary>
        public static ushort EntityIdOf(Transform t)
        {
            MarrowEntity me = t != null ? t.GetComponentInParent<MarrowEntity>() : null;
            if (me == null) return 0;
            if (!IMarrowEntityExtender.Cache.TryGet(me, out NetworkEntity ne) || ne == null) return 0;
            return ne.ID;
        }

        public static Transform TransformOf(ushort id)
        {
            if (id == 0) return null;
            // Only entities that carry a NetworkProp extender with a MarrowEntity resolve;
            // anything else yields null.
            NetworkEntity ne = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(id);
            if (ne?.GetExtender<NetworkProp>() is NetworkProp np && np.MarrowEntity != null)
                return np.MarrowEntity.transform;
            return null;
        }

        public static RigManager RigOf(byte smallId)
        {
            // Null for an unknown player or one whose rig is not present.
            if (!NetworkPlayerManager.TryGetPlayer(smallId, out NetworkPlayer p) || p == null) return null;
            return p.HasRig ? p.RigRefs.RigManager : null;
        }

        public static bool TryGetRemotePlayerId(RigManager rig, out byte smallId)
        {
            smallId = 0;
            if (rig == null) return false;
            if (!NetworkPlayerManager.TryGetPlayer(rig, out NetworkPlayer p) || p == null) return false;
            // The local player is rejected, so true means the rig belongs to another player;
            // smallId stays 0 on every false path.
            if (p.PlayerID == null || p.PlayerID.IsMe) return false;
            smallId = p.PlayerID.SmallID;
            return true;
        }

        /// <summary>
        /// Each payload is wrapped in its data class and sent reliably to the other clients only;
        /// the handler type parameter picks which handler reads it on arrival.
        /// </summary>
        public static void Send(NetSword d) => MessageRelay.RelayModule<SwordHandler, SwordData>(new SwordData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
        public static void Send(NetWire d) => MessageRelay.RelayModule<WireHandler, WireData>(new WireData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
        public static void Send(NetGun d) => MessageRelay.RelayModule<GunHandler, GunData>(new GunData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
        public static void Send(NetShot d) => MessageRelay.RelayModule<ShotHandler, ShotData>(new ShotData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
        public static void Send(NetBlast d) => MessageRelay.RelayModule<BlastHandler, BlastData>(new BlastData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
        public static void Send(NetDamage d) => MessageRelay.RelayModule<DamageHandler, DamageData>(new DamageData { V = d }, CommonMessageRoutes.ReliableToOtherClients);
    }

    internal sealed class AotModule : Module
    {
        public override string Name => "AOTPack";
        public override string Author => "Bravavan";
        public override Version Version => new(1, 0, 0);
        public override ConsoleColor Color => ConsoleColor.Cyan;
        protected override void OnModuleRegistered()
        {
            ModuleMessageManager.RegisterHandler<SwordHandler>();
            ModuleMessageManager.RegisterHandler<WireHandler>();
            ModuleMessageManager.RegisterHandler<GunHandler>();
            ModuleMessageManager.RegisterHandler<ShotHandler>();
            ModuleMessageManager.RegisterHandler<BlastHandler>();
            ModuleMessageManager.RegisterHandler<DamageHandler>();
        }
    }
}
