// Stand-in for LabFusion's players: the local one and the lobby's others, each with the rig the host gives it.
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using LabFusion.Player;

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID => NetworkLayerManager.LocalId;
    }

    public sealed class PlayerID
    {
        internal PlayerID(byte smallId) { SmallID = smallId; }
        public byte SmallID { get; }
        public bool IsMe => NetworkLayerManager.LoggedIn && SmallID == PlayerIDManager.LocalSmallID;
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        public RigManager RigManager { get; internal set; }
    }

    public sealed class NetworkPlayer
    {
        internal NetworkPlayer(byte id) { PlayerID = new PlayerID(id); }
        public PlayerID PlayerID { get; }
        public RigRefs RigRefs { get; } = new();
        // A destroyed rig (level change) counts as none.
        public bool HasRig => RigRefs.RigManager != null;
    }

    public static class NetworkPlayerManager
    {
        static readonly Dictionary<byte, NetworkPlayer> _players = new();

        /// Host side: adds the player (or finds it) and gives it the rig; null leaves it without one.
        public static NetworkPlayer AddPlayer(byte id, RigManager rig)
        {
            if (!_players.TryGetValue(id, out var p)) _players[id] = p = new NetworkPlayer(id);
            if (rig != null) p.RigRefs.RigManager = rig;
            return p;
        }

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => _players.TryGetValue(smallId, out player);

        public static bool TryGetPlayer(RigManager rig, out NetworkPlayer player)
        {
            foreach (var p in _players.Values)
                if (rig != null && ReferenceEquals(p.RigRefs.RigManager, rig)) { player = p; return true; }
            player = null;
            return false;
        }

        internal static void Clear() => _players.Clear();
    }
}
