// Replacement for Photon Fusion (not Fusion's code): the types, attributes and callbacks the game names.
using System;
using System.Collections.Generic;
using Fusion.Sockets;
using UnityEngine;

namespace Fusion
{
    public struct PlayerRef : IEquatable<PlayerRef>
    {
        public int PlayerId;
        public PlayerRef(int id) { PlayerId = id; }
        public bool Equals(PlayerRef other) => PlayerId == other.PlayerId;
        public override bool Equals(object obj) => obj is PlayerRef p && Equals(p);
        public override int GetHashCode() => PlayerId;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.PlayerId == b.PlayerId;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.PlayerId != b.PlayerId;
    }

    /// <summary>A prefab listed in NetworkRunner.Prefabs, which every copy fills in the same order.</summary>
    public struct NetworkPrefabRef
    {
        public GameObject prefab;
        public static implicit operator NetworkPrefabRef(GameObject prefab) => new NetworkPrefabRef { prefab = prefab };
    }

    public struct SceneRef
    {
        public int index;
        public static SceneRef FromIndex(int index) => new SceneRef { index = index };
    }

    /// <summary>
    /// Only Host and Client exist in this stub; Fusion's GameMode also has Single, Shared, Server
    /// and AutoHostOrClient.
    /// </summary>
    public enum GameMode
    {
        Host,
        Client,
    }

    public enum ShutdownReason
    {
        Ok,
        GameNotFound,
        ConnectionRefused,
    }

    public class StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public SceneRef Scene;
        public INetworkSceneManager SceneManager;
    }

    public class StartGameResult
    {
        public bool Ok => ShutdownReason == ShutdownReason.Ok;
        public ShutdownReason ShutdownReason;
    }

    public interface INetworkSceneManager { }
    /// <summary>
    /// This class is empty in this stub, so no scene is loaded through it; Fusion's
    /// NetworkSceneManagerDefault loads the session's scenes for the runner.
    /// </summary>
    public class NetworkSceneManagerDefault : MonoBehaviour, INetworkSceneManager { }
    public interface IPublicFacingInterface { }
    public interface INetworkStruct { }

    public interface IPlayerJoined
    {
        void PlayerJoined(PlayerRef player);
    }

    public interface IPlayerLeft
    {
        void PlayerLeft(PlayerRef player);
    }

    /// <summary>Roles of a peer towards an object; a peer with neither authority is a proxy.</summary>
    [Flags]
    public enum RpcSources
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = 7,
    }

    [Flags]
    public enum RpcTargets
    {
        StateAuthority = 1,
        InputAuthority = 2,
        Proxies = 4,
        All = 7,
    }

    /// <summary>The weaver routes each call through NetworkBehaviour.__Rpc.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcSources Sources;
        public RpcTargets Targets;
        public RpcAttribute(RpcSources sources = RpcSources.All, RpcTargets targets = RpcTargets.All) { Sources = sources; Targets = targets; }
    }

    /// <summary>The weaver makes the property read and write the runner's replicated state.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NetworkedAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class CapacityAttribute : Attribute
    {
        /// <summary>
        /// The length is ignored here, so a NetworkDictionary grows without limit; in Fusion the
        /// capacity fixes how many entries a networked collection can hold.
        /// </summary>
        public CapacityAttribute(int length) { }
    }

    [AttributeUsage(AttributeTargets.Struct)]
    public class NetworkStructWeavedAttribute : Attribute
    {
        /// <summary>
        /// wordCount is ignored in this stub; Fusion reads it as the woven struct's size in 32-bit
        /// words.
        /// </summary>
        public NetworkStructWeavedAttribute(int wordCount) { }
    }

    public static class NetworkRunnerCallbackArgs
    {
        /// <summary>Accepted unless refused.</summary>
        public class ConnectRequest
        {
            internal bool refused;
            public void Accept() => refused = false;
            public void Refuse() => refused = true;
        }
    }

    public enum NetDisconnectReason { Unknown }
    public struct NetworkInput { }
    public struct SimulationMessagePtr { }
    public struct ReliableKey { }
    public class SessionInfo { }
    public class HostMigrationToken { }

    public interface INetworkRunnerCallbacks
    {
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner, NetDisconnectReason reason);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, ArraySegment<byte> data);
        void OnReliableDataProgress(NetworkRunner runner, PlayerRef player, ReliableKey key, float progress);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
        void OnObjectExitAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
        void OnObjectEnterAOI(NetworkRunner runner, NetworkObject obj, PlayerRef player);
    }
}

namespace Fusion.Sockets
{
    public struct NetAddress { }
    public enum NetConnectFailedReason { Timeout }
}
