// Stand-in for LabFusion's message serialisation: one call order both writes and reads a message's fields.
using System.IO;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref short value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref float value);
    }

    // Little-endian: byte 1, ushort 2, short 2, bool 1 (0/1), float 4 (IEEE 754).
    internal sealed class NetWriter : INetSerializer
    {
        readonly BinaryWriter _w;
        public NetWriter(BinaryWriter w) { _w = w; }
        public void SerializeValue(ref byte value) => _w.Write(value);
        public void SerializeValue(ref ushort value) => _w.Write(value);
        public void SerializeValue(ref short value) => _w.Write(value);
        public void SerializeValue(ref bool value) => _w.Write(value);
        public void SerializeValue(ref float value) => _w.Write(value);
    }

    internal sealed class NetReader : INetSerializer
    {
        readonly BinaryReader _r;
        public NetReader(BinaryReader r) { _r = r; }
        public void SerializeValue(ref byte value) => value = _r.ReadByte();
        public void SerializeValue(ref ushort value) => value = _r.ReadUInt16();
        public void SerializeValue(ref short value) => value = _r.ReadInt16();
        public void SerializeValue(ref bool value) => value = _r.ReadBoolean();
        public void SerializeValue(ref float value) => value = _r.ReadSingle();
    }
}
