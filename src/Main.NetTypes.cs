/*
 * Defines the wire format for six kinds of gameplay sync messages and the handlers that receive
 * them. Each data class wraps one payload in its V field and serializes that payload's fields in a
 * fixed order. FusionBridge.Send wraps a payload and relays it. On the receiving side, the
 * matching handler reads the same class back and passes the payload and the sender id to the
 * running Main instance. Vectors go through Ser.Vec as three floats.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace AOTPack
{
    internal static class Ser
    {
        /// <summary>
        /// Serializes a vector as x, y, z through locals, so one method serves both directions:
        /// when writing, the locals carry the current values and the vector is rebuilt unchanged;
        /// when reading, the locals are filled and v is replaced.
        /// </summary>
        public static void Vec(INetSerializer s, ref Vector3 v)
        {
            float x = v.x, y = v.y, z = v.z;
            s.SerializeValue(ref x); s.SerializeValue(ref y); s.SerializeValue(ref z);
            v = new Vector3(x, y, z);
        }
    }

    internal sealed class SwordData : INetSerializable
    {
        public NetSword V;
        /// <summary>
        /// Field order here is the layout on the wire, and sender and receiver must run the same
        /// sequence. Adding, removing or reordering a line breaks the exchange with peers that use
        /// the other order. Every other data class here follows the same rule.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref V.Entity);
            s.SerializeValue(ref V.Blades);
            s.SerializeValue(ref V.Flipped);
            Ser.Vec(s, ref V.Pivot);
            Ser.Vec(s, ref V.Axis);
            s.SerializeValue(ref V.Spears);
        }
    }

    internal sealed class WireData : INetSerializable
    {
        public NetWire V;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref V.Hand);
            s.SerializeValue(ref V.Active);
            s.SerializeValue(ref V.Locked);
            s.SerializeValue(ref V.GunEntity);
            Ser.Vec(s, ref V.Anchor);
        }
    }

    internal sealed class GunData : INetSerializable
    {
        public NetGun V;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref V.Entity);
            s.SerializeValue(ref V.HasBarrel);
            s.SerializeValue(ref V.Fired);
            s.SerializeValue(ref V.Ammo);
        }
    }

    internal sealed class ShotData : INetSerializable
    {
        public NetShot V;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref V.Entity);
            Ser.Vec(s, ref V.Origin);
            Ser.Vec(s, ref V.Dir);
        }
    }

    internal sealed class BlastData : INetSerializable
    {
        public NetBlast V;
        public void Serialize(INetSerializer s)
        {
            Ser.Vec(s, ref V.Pos);
            s.SerializeValue(ref V.Radius);
        }
    }

    internal sealed class DamageData : INetSerializable
    {
        public NetDamage V;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref V.Target);
            s.SerializeValue(ref V.Fraction);
            Ser.Vec(s, ref V.Point);
            Ser.Vec(s, ref V.Normal);
            Ser.Vec(s, ref V.Dir);
        }
    }

    internal sealed class SwordHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // The null-conditional skips the whole call, including ReadData, when no Main instance
            // exists; a missing sender is passed on as the type's default value.
            Main.Instance?.OnNetSword(received.Sender ?? default, received.ReadData<SwordData>().V);
        }
    }

    internal sealed class WireHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            Main.Instance?.OnNetWire(received.Sender ?? default, received.ReadData<WireData>().V);
        }
    }

    internal sealed class GunHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            Main.Instance?.OnNetGun(received.Sender ?? default, received.ReadData<GunData>().V);
        }
    }

    internal sealed class ShotHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            Main.Instance?.OnNetShot(received.Sender ?? default, received.ReadData<ShotData>().V);
        }
    }

    internal sealed class BlastHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            Main.Instance?.OnNetBlast(received.Sender ?? default, received.ReadData<BlastData>().V);
        }
    }

    internal sealed class DamageHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            Main.Instance?.OnNetDamage(received.Sender ?? default, received.ReadData<DamageData>().V);
        }
    }
}
