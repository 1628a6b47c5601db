using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace AOTPack.Tests;

// Player 2 of a lobby over loopback: this test's own socket, speaking the LabFusion stand-in's packets.
// Player 1 is the mod, loaded by the loader with LabFusion (FUSION_* settings), in a level with player
// 2's dressed rig and both players' props registered in order: 1 player 1's sword, 2 its AP gun,
// 3 player 2's sword, 4 player 2's AP gun.
sealed class Peer : IDisposable
{
    static readonly string[] Vars = { "FUSION_ID", "FUSION_PORT", "FUSION_HOST", "FUSION_PEERS" };
    readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    readonly IPEndPoint mod;
    public readonly Level Level;
    public RigManager Rig2;
    public GameObject Sword, Gun, Sword2, Gun2;

    public Peer(bool lobby = true)
    {
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) mod = (IPEndPoint)probe.Client.LocalEndPoint;
        string[] values = { "1", mod.Port.ToString(), "127.0.0.1", "2:" + ((IPEndPoint)udp.Client.LocalEndPoint).Port };
        for (int i = 0; i < 4; i++) Environment.SetEnvironmentVariable(Vars[i], lobby ? values[i] : null);
        try { Level = Level.Start(Build, "BoneLib", "LabFusion", "AOTPack"); }
        finally { foreach (string v in Vars) Environment.SetEnvironmentVariable(v, null); }
        Loader.Frames(2);
    }

    void Build(Level l)
    {
        GunKit.Zones(l.Rig.avatar.transform);
        Rig2 = RigManager.Build("Player 2", new Vector3(3f, 0f, 6f));
        Level.Dress(Rig2.avatar.transform);
        NetworkPlayerManager.AddPlayer(2, Rig2);
        Sword = Prop(SwordKit.Sword(), Vector3.zero);
        Gun = Prop(GunKit.Gun("AP Gun", "Test.APGun"), Vector3.zero);
        Sword2 = Prop(SwordKit.Sword("ODM Sword 2"), new Vector3(-3f, 0.5f, 3f));
        Gun2 = Prop(GunKit.Gun("AP Gun 2", "Test.APGun"), new Vector3(3f, 1.2f, 6.5f));
    }

    static GameObject Prop(GameObject go, Vector3 at)
    {
        go.transform.position = at;
        NetworkEntityManager.RegisterProp(go.AddComponent<MarrowEntity>());
        return go;
    }

    public Hand Right => Level.Rig.physicsRig.rightHand;
    public Hand Left => Level.Rig.physicsRig.leftHand;
    public Player_Health Health => Level.Rig.GetComponent<Player_Health>();

    // What the mod has sent to player 2 since the last call.
    public List<ReceivedMessage> Sent()
    {
        var got = new List<ReceivedMessage>();
        while (udp.Available > 0) { IPEndPoint from = null; got.Add(FusionPacket.Decode(udp.Receive(ref from))); }
        return got;
    }

    public static List<T> Of<T>(List<ReceivedMessage> msgs) where T : INetSerializable, new() =>
        msgs.Where(m => m.Handler == "AOTPack." + typeof(T).Name.Replace("Data", "Handler")).Select(m => m.ReadData<T>()).ToList();

    // Sends as player `from` (2 unless told) to the mod, then lets a frame go by.
    public void Send<T>(T data, byte from = 2) where T : INetSerializable
    {
        byte[] b = FusionPacket.Encode(from, "AOTPack." + typeof(T).Name.Replace("Data", "Handler"), data);
        udp.Send(b, b.Length, mod);
        Loader.Frame();
    }

    // Player 1: the sword's handle into the right blade box and back to the hand.
    public void DrawBlades()
    {
        Level.Hold(Right, Sword);
        Loader.Frames(2);
        Sword.transform.position = new Vector3(0.3f, 0.9f, -0.1f);
        Loader.Frames(6);
        Level.Hold(Right, Sword);
        Loader.Frames(12);
    }

    public void LoadSpears()
    {
        SwordKit.Spears(Left, Sword, "Test.ThunderSpearItemX3");
        Loader.Frames(12);
    }

    // Casts the right hand's hook at the wall 20 m ahead, lets it lock, lets go.
    public void Hook()
    {
        Level.Right.SetTrigger(true);
        Loader.Frames(60);
        Level.Right.SetTrigger(false);
        Loader.Frames(12);
    }

    // B fires the spears into the wall, B again sets them off.
    public void Blast()
    {
        Level.Press(Level.Right.SetB, 60);
        Level.Press(Level.Right.SetB, 90);
    }

    // The AP gun in the left hand: barrel mounted at the hip, aimed at player 2's chest, one tap.
    public void Shoot()
    {
        Level.Hold(Left, Gun);
        Loader.Frames(2);
        Gun.transform.position = new Vector3(0.25f, 1f, 0.1f);
        Loader.Frames(6);
        Level.Hold(Left, Gun);
        Gun.transform.rotation = Quaternion.LookRotation(Rig2.physicsRig.torso._chestRb.position - Muzzle(Gun));
        Level.Left.SetTrigger(true); Loader.Frames(3); Level.Left.SetTrigger(false);
        Loader.Frames(30);
    }

    public static Vector3 Muzzle(GameObject gun) => Level.Find(gun.transform, "Muzzle").position;

    public void Dispose()
    {
        NetworkLayerManager.Stop();
        udp.Dispose();
    }
}

// Job 15 and the rules it rests on.
public class LobbyTests
{
    static readonly Vector3 Far = new(3f, 4f, 19.5f);

    static bool Shown(GameObject root, string part) => Level.Find(root.transform, part).gameObject.activeSelf;
    static NetDamage Hit(byte target, float fraction) => new() { Target = target, Fraction = fraction, Point = new Vector3(0f, 1.3f, 0f), Normal = -Vector3.forward, Dir = Vector3.forward };
    static void NoWarnings() => Assert.DoesNotContain(Loader.Log, l => l.Contains("[Warning]") || l.Contains("[Error]"));

    [Fact]
    public void TwoPlayersInOneLobbySeeEachOthersBladesSpearsLinesShotsBlastsAndHits()
    {
        using var p = new Peer();
        // Player 1 acts; player 2 reads what arrives.
        p.DrawBlades();
        NetSword drawn = Assert.Single(Peer.Of<SwordData>(p.Sent())).V;
        Assert.Equal((1, 15, 0), (drawn.Entity, drawn.Blades, drawn.Spears));
        p.LoadSpears();
        Assert.Equal(7, Assert.Single(Peer.Of<SwordData>(p.Sent())).V.Spears);
        p.Hook();
        var lines = Peer.Of<WireData>(p.Sent()).Select(d => d.V).ToList();
        Assert.Equal(new[] { (true, false), (true, true), (false, false) }, lines.Select(l => (l.Active, l.Locked)));
        Assert.All(lines, l => Assert.Equal((1, 0, 20f), (l.Hand, l.GunEntity, l.Anchor.z)));
        p.Blast();
        var blasts = Peer.Of<BlastData>(p.Sent()).Select(d => d.V).ToList();
        Assert.NotEmpty(blasts);
        Assert.All(blasts, b => Assert.True(b.Pos.z > 19f && b.Pos.z < 20f && b.Radius == 6f));
        p.Shoot();
        var sent = p.Sent();
        NetShot shot = Assert.Single(Peer.Of<ShotData>(sent)).V;
        Assert.Equal(2, shot.Entity);
        Assert.Equal(Peer.Muzzle(p.Gun), shot.Origin);
        Assert.True(Vector3.Angle(shot.Dir, p.Gun.transform.forward) < 0.1f);
        NetDamage hit = Assert.Single(Peer.Of<DamageData>(sent)).V;
        Assert.Equal((2, 0.2f), (hit.Target, hit.Fraction));

        // Player 2 acts; player 1 shows it.
        p.Send(new SwordData { V = new NetSword { Entity = 3, Blades = 15, Spears = 7 } });
        Assert.All(new[] { "ODM_Blade_1", "ODM_Blade_2", "ODM_Blade_3", "Primary", "Secondary", "Third" }, n => Assert.True(Shown(p.Sword2, n)));
        p.Send(new WireData { V = new NetWire { Hand = 0, Active = true, Anchor = Far } });
        Loader.Frames(60);
        Transform hook = Level.Find(p.Rig2.avatar.transform, "ODM_Hook_L");
        Assert.True(hook.gameObject.activeInHierarchy);
        Assert.Equal(Far, hook.position);
        Vector3 from = Level.Find(p.Rig2.avatar.transform, "ODM_Origin_L").position;
        Assert.Contains(Level.Named("Piece(Clone)"), t => Vector3.Cross(Far - from, t.position - from).magnitude / (Far - from).magnitude < 1f);
        int shotsHeard = Level.Heard("AP_Shot").Count;
        Vector3 muzzle = Peer.Muzzle(p.Gun2);
        p.Send(new ShotData { V = new NetShot { Entity = 4, Origin = muzzle, Dir = Vector3.forward } });
        Transform pellet = Assert.Single(Level.Named("Bullet(Clone)"));
        Assert.True(pellet.position.z > muzzle.z && Mathf.Abs(pellet.position.x - muzzle.x) < 0.01f);
        float volume = 1f - Vector3.Distance(p.Level.Rig.physicsRig.m_head.position, muzzle) / 70f;
        Assert.Equal(shotsHeard + 1, Level.Heard("AP_Shot").Count);
        Assert.Equal(volume, Level.Heard("AP_Shot").Last(), 3);
        int blastsHeard = Level.Heard("Thunder_Blast").Count;
        Vector3 at = new(5f, 1f, 10f);
        p.Send(new BlastData { V = new NetBlast { Pos = at, Radius = 6f } });
        Assert.Contains(Level.Named("ODMGear_BlastFire"), t => t.position == at);
        Assert.Equal(blastsHeard + 1, Level.Heard("Thunder_Blast").Count);
        p.Send(new DamageData { V = Hit(1, 0.2f) });
        Assert.Equal(80f, p.Health.curr_Health);
        NoWarnings();
    }

    // Hook, blades, spears, blast and a shot at player 2: with sync off or outside a lobby nothing goes
    // out and the mod plays alone; with FusionDamage off the hit alone stays home.
    [Theory]
    [InlineData(true, true, false, "BlastHandler GunHandler ShotHandler SwordHandler WireHandler")]
    [InlineData(true, false, true, "")]
    [InlineData(false, true, true, "")]
    public void NothingIsSentWithSyncOffOrOutsideALobby(bool lobby, bool sync, bool damage, string expected)
    {
        using var p = new Peer(lobby);
        TestGame.Setting<bool>("FusionSync").Value = sync;
        TestGame.Setting<bool>("FusionDamage").Value = damage;
        p.DrawBlades(); p.LoadSpears();
        p.Level.Right.SetTrigger(true);
        Loader.Frames(60);
        Assert.Equal(new Vector3(0.25f, 1.2f, 20f), p.Level.Part("ODM_Hook_R").position);
        p.Hook(); p.Blast();
        Assert.NotEmpty(Level.Named("ODMGear_BlastSmoke"));
        p.Shoot();
        Assert.Equal(expected, string.Join(" ", p.Sent().Select(m => m.Handler.Replace("AOTPack.", "")).Distinct().Order()));
        Assert.Equal(100f, p.Rig2.GetComponent<Player_Health>().curr_Health);
        NoWarnings();
    }

    // A message for a prop this player doesn't have, or a line from a player with no rig here, shows
    // nothing; once the rig is given, that player's next message draws the line.
    [Fact]
    public void MessagesThisPlayerCannotPlaceAreDropped()
    {
        using var p = new Peer();
        p.Send(new SwordData { V = new NetSword { Entity = 9, Blades = 15, Spears = 7 } });
        p.Send(new GunData { V = new NetGun { Entity = 9, HasBarrel = true } });
        p.Send(new ShotData { V = new NetShot { Entity = 9, Origin = Vector3.up, Dir = Vector3.forward } });
        p.Send(new WireData { V = new NetWire { Hand = 1, Active = true, GunEntity = 9, Anchor = Far } });
        var line = new WireData { V = new NetWire { Hand = 0, Active = true, Anchor = Far } };
        p.Send(line, 3);
        Loader.Frames(30);
        Assert.Empty(Level.Named("Bullet(Clone)"));
        Assert.Empty(Level.Named("Piece(Clone)"));
        Assert.Empty(Level.Heard("AP_Shot"));
        RigManager rig3 = RigManager.Build("Player 3", new Vector3(-3f, 0f, 6f));
        Level.Dress(rig3.avatar.transform);
        NetworkPlayerManager.AddPlayer(3, rig3);
        p.Send(line, 3);
        Loader.Frames(60);
        Assert.Equal(Far, Level.Find(rig3.avatar.transform, "ODM_Hook_L").position);
        NoWarnings();
    }

    // A hit is a share of this player's max health, taken only by its target with FusionDamage on,
    // never a negative or NaN share, and still taken on the next level's rig.
    [Theory]
    [InlineData(3, 0.2f, true, false, 100f)]
    [InlineData(1, 0.2f, false, false, 100f)]
    [InlineData(1, -0.5f, true, false, 100f)]
    [InlineData(1, float.NaN, true, false, 100f)]
    [InlineData(1, 0.2f, true, true, 80f)]
    public void AHitIsTakenOnlyByItsTarget(byte target, float fraction, bool damage, bool newLevel, float health)
    {
        using var p = new Peer();
        TestGame.Setting<bool>("FusionDamage").Value = damage;
        RigManager rig = p.Level.Rig;
        if (newLevel)
        {
            p.Send(new DamageData { V = Hit(1, 0.1f) });
            Assert.Equal(90f, p.Health.curr_Health);
            Loader.LoadLevel(2, "Second", () => rig = RigManager.Build("Player", Vector3.zero));
            Loader.Frames(3);
        }
        p.Send(new DamageData { V = Hit(target, fraction) });
        Assert.Equal(health, rig.GetComponent<Player_Health>().curr_Health);
    }

    // Senders refresh a line every second; one quiet for over 3 s is dropped, hook and cable hidden.
    [Fact]
    public void ALineWhoseSenderWentQuietIsDropped()
    {
        using var p = new Peer();
        var line = new WireData { V = new NetWire { Hand = 0, Active = true, Anchor = Far } };
        Transform hook = Level.Find(p.Rig2.avatar.transform, "ODM_Hook_L");
        p.Send(line);
        Loader.Frames(225);
        p.Send(line);
        Loader.Frames(225);
        Assert.True(hook.gameObject.activeSelf);
        Assert.NotEmpty(Level.Named("Piece(Clone)"));
        Loader.Frames(60);
        Assert.False(hook.gameObject.activeSelf);
        Assert.Empty(Level.Named("Piece(Clone)"));
    }
}
