// Replacement for Photon Fusion (not Fusion's code): networked objects and behaviours, their replicated state
// and RPC routing; the weaver points [Networked] properties and [Rpc] methods here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Fusion
{
    public class NetworkObject : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }
        public int Id { get; internal set; }
        public PlayerRef InputAuthority { get; internal set; }
        internal int prefab;
        internal NetworkBehaviour[] behaviours;
        public bool HasStateAuthority => Runner != null && Runner.IsServer;
        public bool HasInputAuthority => Runner != null && InputAuthority == Runner.LocalPlayer;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        readonly Dictionary<string, object> state = new Dictionary<string, object>();
        internal bool invoking;
        public NetworkObject Object => GetComponent<NetworkObject>();

        /// <summary>Called on every copy once the object exists there with the host's state.</summary>
        public virtual void Spawned() { }

        /// <summary>Woven [Networked] getter.</summary>
        protected T __Get<T>(string name)
        {
            if (!state.TryGetValue(name, out object value))
                state[name] = value = default(T) is IWireDictionary d ? d.New() : default(T);
            return (T)value;
        }

        /// <summary>Woven [Networked] setter: on a client the value lasts until the host's next state.</summary>
        protected void __Set<T>(string name, T value) => state[name] = value;

        internal void SetState(string name, object value) => state[name] = value;

        /// <summary>Woven at the start of each [Rpc] method: sends the call to its targets, and tells whether the body runs here.</summary>
        protected bool __Rpc(string name, object[] args)
        {
            if (invoking)
            {
                invoking = false;
                return true;
            }
            NetworkRunner runner = Object.Runner;
            if (runner == null || !runner.IsRunning)
                return false;
            MethodInfo method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            RpcAttribute rpc = method.GetCustomAttribute<RpcAttribute>();
            int local = runner.Roles(Object, runner.LocalPlayer);
            if (((int)rpc.Sources & local) == 0)
                return false;
            runner.SendRpc(this, method, args, (int)rpc.Targets);
            return ((int)rpc.Targets & local) != 0;
        }
    }

    internal interface IWireDictionary
    {
        object New();
        void Write(BinaryWriter writer, NetworkRunner runner);
        object Read(BinaryReader reader, NetworkRunner runner);
    }

    /// <summary>Replicated as a whole, in insertion order, so every copy iterates it the same way.</summary>
    public struct NetworkDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IWireDictionary
    {
        readonly List<KeyValuePair<TKey, TValue>> items;
        NetworkDictionary(List<KeyValuePair<TKey, TValue>> items) { this.items = items; }
        public int Count => items.Count;
        public void Add(TKey key, TValue value) => items.Add(new KeyValuePair<TKey, TValue>(key, value));
        public bool Remove(TKey key) => items.RemoveAll(p => EqualityComparer<TKey>.Default.Equals(p.Key, key)) > 0;

        public bool TryGet(TKey key, out TValue value)
        {
            int i = items.FindIndex(p => EqualityComparer<TKey>.Default.Equals(p.Key, key));
            value = i >= 0 ? items[i].Value : default;
            return i >= 0;
        }

        public List<KeyValuePair<TKey, TValue>>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object IWireDictionary.New() => new NetworkDictionary<TKey, TValue>(new List<KeyValuePair<TKey, TValue>>());

        void IWireDictionary.Write(BinaryWriter writer, NetworkRunner runner)
        {
            writer.Write(items.Count);
            foreach (KeyValuePair<TKey, TValue> p in items)
            {
                runner.Write(writer, p.Key, typeof(TKey));
                runner.Write(writer, p.Value, typeof(TValue));
            }
        }

        object IWireDictionary.Read(BinaryReader reader, NetworkRunner runner)
        {
            List<KeyValuePair<TKey, TValue>> read = new List<KeyValuePair<TKey, TValue>>();
            for (int n = reader.ReadInt32(); n > 0; n--)
                read.Add(new KeyValuePair<TKey, TValue>((TKey)runner.Read(reader, typeof(TKey)), (TValue)runner.Read(reader, typeof(TValue))));
            return new NetworkDictionary<TKey, TValue>(read);
        }
    }
}
