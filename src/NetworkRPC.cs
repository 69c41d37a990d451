/*
 * Remote method calls addressed by network id and method name. Call packs the object id, a cached
 * string id for the method name, a parameter count and the packed parameters. It sends them from
 * the server to eligible players, or from a client to the server, and also invokes the method
 * locally. The receiving side unpacks the same layout, resolves the method by reflection and
 * invokes it. On the server, a void call is relayed to everyone except its sender. Resolved
 * methods are cached per NetworkObject by the method name's string id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

public class NetworkRPC : MonoBehaviour {
    /// <summary>
    /// Both GameServer.instance and GameClient.instance must exist when this component wakes, since
    /// it subscribes to each.
    /// </summary>
    private void Awake() {
        GameServer.instance.Messaged.AddListener(OnMessageFromClient);
        GameClient.instance.Messaged.AddListener(OnMessageFromServer);
    }
    private void OnMessageFromClient(Net.Events eventCode, byte[] data, ushort senderId) {
        switch (eventCode) {
            case Net.Events.RPC:
                ReadRPC(data, senderId);
                break;
        }
    }
    private void OnMessageFromServer(Net.Events eventCode, byte[] data) {
        switch (eventCode) {
            case Net.Events.RPC:
                // Messages from the server have no player sender, so ushort.MaxValue stands for
                // that and excludes nobody if the call is relayed.
                ReadRPC(data, ushort.MaxValue);
                break;
        }
    }
    private void ReadRPC(byte[] data, ushort senderId) {
        // Reading goes through the shared Pump.temp buffer, and the fields are taken in the order
        // RpcPack writes them.
        Pump.temp.Unpack(data, data.Length);
        ushort id = Pump.temp.ReadUShort();
        var methodName = Caches.instance.GetStringFromId(Pump.temp.ReadUShort());
        byte paramCount = Pump.temp.ReadByte();
        // An RPC may arrive for an id that is not registered yet; it is logged and dropped, not
        // queued.
        var obj = NetworkObject.GetNetworkObjectFromId(id);
        if (obj) {
            var cached = GetMethod(obj, null, methodName);
            if(cached != null) {
                ParameterInfo[] paramInfos = cached.method.GetParameters();
                // The received count must equal the resolved method's parameter count, and each
                // value is unpacked as the type that parameter declares.
                if (paramInfos.Length == paramCount) {
                    List<object> parameters = new List<object>();
                    for (int i = 0; i < paramCount; i++) {
                        parameters.Add(Pump.UnpackObject(paramInfos[i].ParameterType, Pump.temp));
                    }
                    // Reflection returns null for void methods. So a void RPC received by the
                    // server is relayed to the other players, while a method that returns a value
                    // stops the relay.
                    var shouldReturnToSender = cached.method.Invoke(cached.monoBehaviour, paramInfos.Length == 0 ? null : parameters.ToArray());
                    if (shouldReturnToSender == null && Net.IsServer) {
                        ServerSend(data, senderId);
                    }
                    return;
                }
            }
            Debug.LogWarning("RPC: method not found or wrong param count " + methodName + " in obj " + id + " " + obj.gameObject.name + " params " + paramCount);
        }
        else {
            Debug.LogWarning("RPC: net id not found (yet?) " + id + " method " + methodName + " in obj " + id);
        }
    }
    private static void CallMethod(NetworkObject net, MonoBehaviour mono, string method, params object[] parameters) {
        var cached = GetMethod(net, mono, method);
        if (cached != null) {
            cached.method.Invoke(cached.monoBehaviour, parameters);
        }
    }
    /// <summary>
    /// The cache key is the string id of the full name, so the first resolution for a name on an
    /// object is reused for every later call, whichever component was passed in.
    /// </summary>
    private static CachedMethod GetMethod(NetworkObject net, MonoBehaviour mono, string method) {
        var id = Caches.instance.GetStringId(method);
        CachedMethod cachedMethod;
        if (net.cachedRPCs.TryGetValue(id, out cachedMethod)) {
            return cachedMethod;
        }
        List<MonoBehaviour> monoBehaviours = new List<MonoBehaviour>();
        if (mono == null) {
            string monoName;
            // With no component given, Caches.methodMonoDict must already map the method name to a
            // component name, or the lookup fails here.
            if (Caches.instance.methodMonoDict.TryGetValue(method, out monoName)) {  // if it's recorded which mono has this method, use it
                monoBehaviours.Add(net.GetComponent(monoName) as MonoBehaviour);
            }
            else {  // ... otherwise, we don't know which component has this method; skip
                Debug.LogWarning("RPC GetMethod: monobehaviour not found for " + method);
                return null;
            }
        }
        else {
            monoBehaviours.Add(mono);
        }
        foreach (var monoBehaviour in monoBehaviours) {
            if (monoBehaviour == null) continue;
            // Only the part after the last colon is used as the reflected name, so "Gun:Fire"
            // looks up Fire, while the cache keeps the full string.
            var split = method.Split(':');
            var m = monoBehaviour.GetType().GetMethod(split[split.Length - 1], BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (m != null) {
                var cached = new CachedMethod { method = m, monoBehaviour = monoBehaviour };
                net.cachedRPCs.Add(id, cached);
                return cached;
            }
        }
        Debug.LogWarning("RPC GetMethod: method not found or wrong param count " + method + " in " + net.gameObject.name);
        return null;
    }
    /// <summary>
    /// The count is cast to a byte, and the parameters are written in call order, which ReadRPC
    /// relies on when unpacking.
    /// </summary>
    private static void RpcPack(BitPacker packer, ushort id, string methodName, params object[] parameters) {
        packer.Clear();
        packer.WriteUShort(id);
        packer.WriteUShort(Caches.instance.GetStringId(methodName));
        packer.WriteByte((byte)parameters.Length);
        for (int i = 0; i < parameters.Length; i++) {
            Pump.PackObject(parameters[i], packer);
        }
    }
    // Use when CALLING the RPC. Calls the local method and sends the rpc with given parameters
    public static void Call(MonoBehaviour mono, string methodName, params object[] parameters) {
        // The mono's GameObject must carry a NetworkObject; the packed buffer is Pump.temp2,
        // separate from the Pump.temp used for reading.
        NetworkObject net = mono.GetComponent<NetworkObject>();
        RpcPack(Pump.temp2, net.Id, methodName, parameters);
        var data = Pump.temp2.Pack();
        if (Net.IsServer) {
            ServerSend(data, ushort.MaxValue);
        }
        else if (Net.IsClient) {
            GameClient.instance.Send(Net.Events.RPC, data, Net.SendFlags.Reliable);
        }
        // The local invocation happens in every case, even when neither server nor client is
        // online.
        CallMethod(net, mono, methodName, parameters);
    }

    // Use when CALLING the RPC. Calls the local method and sends the rpc with given parameters to a specified player
    // Server Only
    public static void Call(MonoBehaviour mono, ushort playerId, string methodName, params object[] parameters) {
        NetworkObject net = mono.GetComponent<NetworkObject>();
        RpcPack(Pump.temp2, net.Id, methodName, parameters);
        // On a non-server this overload neither sends nor calls locally.
        if (Net.IsServer) {
            GameServer.instance.Send(Net.Events.RPC, Pump.temp2.Pack(), playerId, Net.SendFlags.Reliable);
            CallMethod(net, mono, methodName, parameters);
        }
    }
    /// <summary>
    /// Server only - sends data to all non-bot players with a loaded level, except the given one
    /// </summary>
    private static void ServerSend(byte[] data, ushort exceptId) {
        foreach (var player in Players.instance.players) {
            // Bots and players whose level is not loaded are skipped. Passing ushort.MaxValue as
            // exceptId reaches all remaining players, since no real id matches it.
            if (player.IsBot() || !player.levelLoaded || player.id == exceptId) {
                continue;
            }
            GameServer.instance.Send(Net.Events.RPC, data, player.id, Net.SendFlags.Reliable);
        }
    }
}
