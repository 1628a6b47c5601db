// Stand-in for LabFusion's networking: a lobby over UDP between processes, message relay and dispatch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LabFusion.Entities;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network
{
    // The one route the mod uses: reliable, to every other player (loopback UDP stands in for reliable).
    public sealed class MessageRoute
    {
        internal MessageRoute() { }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new();
    }

    public sealed class ReceivedMessage
    {
        readonly byte[] _bytes;
        readonly int _payload;
        internal ReceivedMessage(byte sender, string handler, byte[] bytes, int payload)
        {
            Sender = sender; Handler = handler; _bytes = bytes; _payload = payload;
        }

        public byte? Sender { get; }
        /// Full type name of the handler the packet is for.
        public string Handler { get; }

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            using var r = new BinaryReader(new MemoryStream(_bytes, _payload, _bytes.Length - _payload));
            data.Serialize(new NetReader(r));
            return data;
        }
    }

    /// Packet: [sender id: byte][handler full type name: BinaryWriter string, i.e. 7-bit length + UTF-8]
    /// [payload: the fields in Serialize order, little-endian]. Public so a test can be another player.
    public static class FusionPacket
    {
        public static byte[] Encode(byte sender, string handler, INetSerializable data)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(sender);
                w.Write(handler);
                data.Serialize(new NetWriter(w));
            }
            return ms.ToArray();
        }

        public static ReceivedMessage Decode(byte[] packet)
        {
            using var r = new BinaryReader(new MemoryStream(packet), Encoding.UTF8);
            byte sender = r.ReadByte();
            string handler = r.ReadString();
            return new ReceivedMessage(sender, handler, packet, (int)r.BaseStream.Position);
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable
        {
            if (!ModuleMessageManager.IsRegistered(typeof(THandler)))
                throw new InvalidOperationException("Handler " + typeof(THandler).Name + " is not registered");
            if (!NetworkLayerManager.LoggedIn) return;
            byte[] packet = FusionPacket.Encode(NetworkLayerManager.LocalId, typeof(THandler).FullName, data);
            NetworkLayerManager.SendToPeers(packet);
        }
    }

    /// The lobby: this player's socket and the other players' endpoints.
    public static class NetworkLayerManager
    {
        public const string IdVar = "FUSION_ID", PortVar = "FUSION_PORT", HostVar = "FUSION_HOST", PeersVar = "FUSION_PEERS";

        static UdpClient _udp;
        static readonly List<IPEndPoint> _peers = new();

        public static bool LoggedIn => _udp != null;
        internal static byte LocalId { get; private set; }

        /// Starts the lobby from FUSION_ID, FUSION_PORT, FUSION_HOST and FUSION_PEERS ("id:port,id:port");
        /// without the first three it stays down. Returns LoggedIn.
        public static bool StartFromEnvironment()
        {
            Stop();
            string id = Environment.GetEnvironmentVariable(IdVar), port = Environment.GetEnvironmentVariable(PortVar);
            string host = Environment.GetEnvironmentVariable(HostVar), peers = Environment.GetEnvironmentVariable(PeersVar);
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(port) || string.IsNullOrEmpty(host)) return false;
            var list = new List<(byte, int)>();
            foreach (string p in (peers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] kv = p.Split(':');
                list.Add((byte.Parse(kv[0]), int.Parse(kv[1])));
            }
            Start(byte.Parse(id), int.Parse(port), host, list);
            return true;
        }

        /// Binds this player's UDP port on host; every peer is reached on the same host.
        public static void Start(byte localId, int port, string host, IEnumerable<(byte id, int port)> peers)
        {
            Stop();
            IPAddress addr = IPAddress.Parse(host);
            _udp = new UdpClient(new IPEndPoint(addr, port));
            LocalId = localId;
            NetworkPlayerManager.AddPlayer(localId, null);
            foreach (var (id, p) in peers)
            {
                _peers.Add(new IPEndPoint(addr, p));
                NetworkPlayerManager.AddPlayer(id, null);
            }
        }

        /// Closes the socket and forgets the players and props; LoggedIn is false after.
        public static void Stop()
        {
            _udp?.Dispose();
            _udp = null;
            _peers.Clear();
            LocalId = 0;
            NetworkPlayerManager.Clear();
            NetworkEntityManager.Clear();
        }

        internal static void SendToPeers(byte[] packet)
        {
            foreach (var ep in _peers) _udp.Send(packet, packet.Length, ep);
        }

        internal static bool TryReceive(out ReceivedMessage message)
        {
            message = null;
            if (_udp == null || _udp.Available == 0) return false;
            IPEndPoint from = null;
            message = FusionPacket.Decode(_udp.Receive(ref from));
            return true;
        }
    }
}
