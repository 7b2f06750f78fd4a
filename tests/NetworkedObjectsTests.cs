using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Xunit;

// Job 4 (networked objects in TestGameMode), with the rules it rests on.
public class NetworkedObjectsTests
{
    // The in-process game in TestGameMode (as `--scene TestGameMode` starts it), its car spawned.
    static void InTestGameMode(Action body)
    {
        TestGame.Start();
        if (GameObject.Find("MainMenu/Canvas") == null) GameState.LoadMainMenu();
        // A level unloads after a frame or more: a NetworkScene still there would be found again.
        Assert.True(TestGame.RunUntil(() => GameObject.Find("MainMenu/Canvas") != null && UnityEngine.Object.FindObjectOfType<NetworkScene>() == null, 10));
        var info = PlayerInfo.Instance;
        info.SelectedVehicleIndex = Array.FindIndex(info.Vehicles, v => v.Id == "jeep");
        var savedConnected = Network.OnConnectedToSession;
        var savedStatus = Network.ConnectionStatusChanged;
        try
        {
            GameState.LoadLevel("TestGameMode", "TestGameMode");
            Assert.True(TestGame.RunUntil(() => Network.Scene?.LocalPlayer != null, 10));
            body();
        }
        finally
        {
            Network.LeaveGameSession();
            Network.OnConnectedToSession = savedConnected;
            Network.ConnectionStatusChanged = savedStatus;
            GameState.LoadMainMenu();
            TestGame.RunUntil(() => UnityEngine.Object.FindObjectOfType<NetworkScene>() == null, 5);
        }
    }

    [Fact]
    public void TestGameMode_TwoPlayers_CarsCreatedOnTheOtherSideAndMoved_ByeRemovesCar()
    {
        InTestGameMode(() =>
        {
            var scene = Network.Scene;
            byte me = Network.playerId;
            var spawns = GameObject.FindGameObjectsWithTag("Respawn").Select(s => s.transform.position);
            Assert.Contains(scene.LocalPlayer.transform.position, spawns);

            using var other = new ExampleProcess("--server 127.0.0.1:" + TestGame.Server.BackendPort + " --data " + TestGame.NewFolder() + " --scene TestGameMode");
            Assert.True(TestGame.RunUntil(() => scene.Players.Count == 2, 30), other.Output);
            byte them = scene.Players.Keys.Single(id => id != me);
            var car = scene.Players[them].GetComponent<CarControllerBase>();
            Assert.Equal(them, car.Owner);
            Assert.False(car.IsLocalPlayer);

            // Our car was there before they joined: Hello brought it to them.
            other.Send("show");
            Assert.True(other.WaitFor("/physics/chassis: NetworkBody2D of player " + me + " at", 10), other.Output);

            // Their car drives itself; only their scene updates move it here (from where it was created).
            Assert.True(TestGame.RunUntil(() => car.Position.x != 0, 10));
            float x = car.Position.x;
            TestGame.RunUntil(() => false, 1);
            Assert.True(car.Position.x > x + 5, x + " -> " + car.Position.x);

            other.Send("quit");
            Assert.True(TestGame.RunUntil(() => car == null && !scene.Players.ContainsKey(them), 15), other.Output);
            Assert.NotNull(scene.LocalPlayer);
        });
    }

    [Fact]
    public void DestroyingACar_UnregistersItsChildComponentsAndDropsItsCreationForNewcomers()
    {
        InTestGameMode(() =>
        {
            var scene = Network.Scene;
            var created = (System.Collections.IList)typeof(NetworkScene).GetField("createdObjects", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene);
            int count = created.Count;
            var parts = scene.LocalPlayer.GetComponentsInChildren<NetworkComponent>();
            scene.DestroyNetworkObject(scene.LocalPlayer);
            Assert.Empty(scene.networkComponents.Intersect(parts));
            Assert.Equal(count - 1, created.Count);
        });
    }

    [Fact]
    public void UnreliableSceneUpdate_CarriesEveryDirtyBody_WhateverTheLastCreationLeftInItsWriter()
    {
        InTestGameMode(() =>
        {
            var bodies = new[] { Body(Network.playerId, true), Body(Network.playerId, true) };
            var creation = (NetDataWriter)typeof(NetworkScene).GetField("componentDataWriter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Network.Scene);
            creation.Put(new byte[480]);
            foreach (var body in bodies) body.networkBitsDirty = uint.MaxValue;
            typeof(NetworkScene).GetMethod("SendUpdateForChannel", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Network.Scene, new object[] { DeliveryMethod.Unreliable, false });
            Assert.All(bodies, body => Assert.Equal(0u, body.networkBitsDirty));
        });
    }

    // ---- SceneUpdatePacket: header and the scene's handling of it ----

    static readonly Type PacketType = typeof(NetworkScene).GetNestedType("SceneUpdatePacket", BindingFlags.NonPublic);

    static object Packet(byte sender, uint frame, int ping, byte[] data)
    {
        var packet = Activator.CreateInstance(PacketType, true);
        PacketType.GetMethod("Init").Invoke(packet, new object[] { sender, frame, ping, data });
        return packet;
    }

    static void Receive(byte sender, uint frame, int ping, byte[] data)
    {
        typeof(NetworkScene).GetMethod("OnReceiveSceneUpdate", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Network.Scene, new[] { Packet(sender, frame, ping, data), DeliveryMethod.Unreliable });
    }

    // Component id + a NetworkBody2D update with only its position.
    static byte[] Positions(params (int id, Vector2 position)[] parts)
    {
        var writer = new NetDataWriter();
        foreach (var (id, position) in parts)
        {
            writer.Put(id);
            writer.Put((byte)1);
            NetworkUtils.Put(writer, position);
        }
        return writer.CopyData();
    }

    static NetworkBody2D Body(byte owner, bool transferable)
    {
        var go = new GameObject("Body");
        go.AddComponent<Rigidbody2D>();
        var body = go.AddComponent<NetworkBody2D>();
        body.owner = owner;
        body.allowOwnershipTransfer = transferable;
        Network.Scene.RegisterComponent(body);
        return body;
    }

    [Fact]
    public void SceneUpdateHeader_Keeps24BitFrameAndHalvedPingCappedAt255()
    {
        int Ping(object p) => (int)PacketType.GetMethod("GetPing").Invoke(p, null);
        uint Frame(object p) => (uint)PacketType.GetMethod("GetFrame").Invoke(p, null);

        var packet = Packet(3, 0xABCDEF, 101, new byte[0]);
        Assert.Equal((50u << 24) | 0xABCDEF, (uint)PacketType.GetProperty("header").GetValue(packet));
        Assert.Equal(100, Ping(packet));
        Assert.Equal(0xABCDEFu, Frame(packet));

        packet = Packet(3, 0x12345678, 5000, new byte[0]);
        Assert.Equal(510, Ping(packet));
        Assert.Equal(0x345678u, Frame(packet));
    }

    [Fact]
    public void SceneUpdate_OldOrRepeatedUnreliableFramesIgnored_UnknownComponentLosesRestOfPacket()
    {
        InTestGameMode(() =>
        {
            var warnings = new List<string>();
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Warning) warnings.Add(text); };
            Application.logMessageReceived += log;
            try
            {
                var body = Body(0, true);
                var info = Network.Scene.GetPlayerNetworkInfo(200);
                Receive(200, 100, 40, Positions((body.id, new Vector2(5, 3))));
                Assert.Equal(new Vector2(5, 3), body.GetComponent<Rigidbody2D>().position);
                Assert.Equal((byte)200, body.owner);
                Assert.Equal((100u, 40), (info.LastReceivedFrame, info.Ping));

                Receive(200, 99, 80, Positions((body.id, new Vector2(7, 7))));
                Receive(200, 100, 80, Positions((body.id, new Vector2(7, 7))));
                Assert.Equal(new Vector2(5, 3), body.GetComponent<Rigidbody2D>().position);
                Assert.Equal((100u, 40), (info.LastReceivedFrame, info.Ping));
                Assert.Empty(warnings);

                Receive(200, 101, 40, Positions((0x7A0000, Vector2.zero), (body.id, new Vector2(8, 8))));
                Assert.Equal(new Vector2(5, 3), body.GetComponent<Rigidbody2D>().position);
                Assert.Equal("Unkown component id (" + 0x7A0000 + "): whole update packet lost!", warnings.Single());

                Receive(200, 102, 40, Positions((body.id, new Vector2(9, 9)), (0x7A0000, Vector2.zero)));
                Assert.Equal(new Vector2(9, 9), body.GetComponent<Rigidbody2D>().position);
                Assert.Equal(2, warnings.Count);
            }
            finally
            {
                Application.logMessageReceived -= log;
            }
        });
    }

    [Fact]
    public void Ownership_UpdatesAndLeavingPlayersMoveOnlyTransferableObjects()
    {
        InTestGameMode(() =>
        {
            var prop = Body(201, true);
            var car = Body(201, false);
            Receive(202, 10, 0, Positions((prop.id, Vector2.one), (car.id, Vector2.one)));
            Assert.Equal((byte)202, prop.owner);
            Assert.Equal((byte)201, car.owner);

            Network.Scene.PlayerDisconnected(202);
            Network.Scene.PlayerDisconnected(201);
            Assert.Equal(Network.playerId, prop.owner);
            Assert.Equal((byte)201, car.owner);
        });
    }

    // ---- NetworkUtils: the writer/reader pairs the bodies and NetworkPlayer use ----

    [Fact]
    public void NetworkUtils_QuantizedNormalizedCompressedAndBits_ReadBackWhatWasWritten()
    {
        var writer = new NetDataWriter();
        writer.PutQuantized(1.2345f);
        writer.PutQuantized(new Vector2(-3.3f, 100.001f));
        writer.PutNormalized(new Quaternion(0.5f, -0.5f, 0.1f, 0.7f));
        writer.PutNormalized(2f);   // clamped to [-1, 1]
        writer.PutNormalized(-2f);
        writer.PutCompressed(new Vector3(3f, -4f, 12f));
        writer.PutCompressed(Vector3.zero);
        NetworkUtils.Put(writer, new Vector2(1.5f, -2.25f));
        int before = writer.Length;
        writer.PutBits(5);
        Assert.Equal(1, writer.Length - before);
        writer.PutBits(300);
        Assert.Equal(3, writer.Length - before);
        writer.PutBits(2097151);
        Assert.Equal(6, writer.Length - before);

        var reader = new NetDataReader(writer.CopyData());
        Assert.Equal(1.2345f, reader.GetQuantizedFloat(), 1f / 2048);
        var v2 = reader.GetQuantizedVector2();
        Assert.Equal(-3.3f, v2.x, 1f / 2048);
        Assert.Equal(100.001f, v2.y, 1f / 2048);
        var q = reader.GetNormalizedQuaternion();
        Assert.Equal(new[] { 0.5f, -0.5f, 0.1f, 0.7f }, new[] { q.x, q.y, q.z, q.w }, (a, b) => Math.Abs(a - b) < 1e-4f);
        Assert.Equal(1f, reader.GetNormalizedFloat());
        Assert.Equal(-1f, reader.GetNormalizedFloat());
        var v3 = reader.GetCompressedVector3();
        Assert.True((v3 - new Vector3(3f, -4f, 12f)).magnitude < 0.01f, v3.ToString());
        Assert.Equal(Vector3.zero, reader.GetCompressedVector3());
        Assert.Equal(new Vector2(1.5f, -2.25f), reader.GetVector2());
        Assert.Equal(new uint[] { 5, 300, 2097151 }, new[] { reader.GetBits(), reader.GetBits(), reader.GetBits() });
        Assert.True(reader.EndOfData);

        var quantized2 = new Vector2(1.2345f, -3.3f);
        quantized2.Quantize();
        Assert.Equal(new Vector2(NetworkUtils.UnQuantize(NetworkUtils.Quantize(1.2345f)), NetworkUtils.UnQuantize(NetworkUtils.Quantize(-3.3f))), quantized2);
        var quantized3 = new Vector3(1.2345f, -3.3f, 0.0001f);
        quantized3.Quantize();
        Assert.Equal(new Vector3(quantized2.x, quantized2.y, 0f), quantized3);
    }
}
