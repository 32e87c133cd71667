// Networking replacement for FishNet's SyncTypes: each holds its value here and raises OnChange on a change, once
// as the server (asServer true) when the server is started and once as the client when the client is started
// (or once with asServer false when neither is).
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Object.Synchronizing.Internal;

namespace FishNet.Object.Synchronizing.Internal
{
    public abstract class SyncBase
    {
        protected static void Raise(Action<bool> invoke)
        {
            bool server = InstanceFinder.IsServerStarted, client = InstanceFinder.IsClientStarted;
            if (server) invoke(true);
            if (client || !server) invoke(false);
        }
    }
}

namespace FishNet.Object.Synchronizing
{
    public struct SyncTypeSettings { }

    public enum SyncListOperation : byte { Add, Insert, Set, RemoveAt, Clear, Complete }
    public enum SyncHashSetOperation : byte { Add, Remove, Clear, Complete, Update }

    public class SyncVar<T> : SyncBase
    {
        public delegate void OnChanged(T prev, T next, bool asServer);
        public event OnChanged OnChange;
        T value;

        public SyncVar() { }
        /// <summary>
        /// The settings argument is ignored, and SyncTypeSettings holds nothing. In FishNet these
        /// settings set a SyncType's send rate, channel and read and write permissions; here they
        /// have no effect.
        /// </summary>
        public SyncVar(SyncTypeSettings settings) { }
        public SyncVar(T initialValue, SyncTypeSettings settings = default) => value = initialValue;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                var prev = this.value;
                this.value = value;
                Raise(asServer => OnChange?.Invoke(prev, value, asServer));
            }
        }

        public override string ToString() => value?.ToString();
    }

    public class SyncList<T> : SyncBase, IList<T>, IReadOnlyList<T>
    {
        public delegate void SyncListChanged(SyncListOperation op, int index, T oldItem, T newItem, bool asServer);
        public event SyncListChanged OnChange;
        readonly List<T> items = new List<T>();

        public SyncList() { }

        void Changed(SyncListOperation op, int index, T oldItem, T newItem) => Raise(asServer => OnChange?.Invoke(op, index, oldItem, newItem, asServer));

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public T this[int index]
        {
            get => items[index];
            set { var old = items[index]; items[index] = value; Changed(SyncListOperation.Set, index, old, value); }
        }
        public void Add(T item) { items.Add(item); Changed(SyncListOperation.Add, items.Count - 1, default, item); }
        public void Insert(int index, T item) { items.Insert(index, item); Changed(SyncListOperation.Insert, index, default, item); }
        public void RemoveAt(int index) { var old = items[index]; items.RemoveAt(index); Changed(SyncListOperation.RemoveAt, index, old, default); }
        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }
        public void Clear() { items.Clear(); Changed(SyncListOperation.Clear, -1, default, default); }
        /// <summary>Resends the entry at index, as after changing it in place.</summary>
        public void Dirty(int index) => Changed(SyncListOperation.Set, index, items[index], items[index]);
        public bool Contains(T item) => items.Contains(item);
        public int IndexOf(T item) => items.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public List<T>.Enumerator GetEnumerator() => items.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class SyncHashSet<T> : SyncBase, ICollection<T>, IReadOnlyCollection<T>
    {
        public delegate void SyncHashSetChanged(SyncHashSetOperation op, T item, bool asServer);
        public event SyncHashSetChanged OnChange;
        readonly HashSet<T> items = new HashSet<T>();

        public SyncHashSet() { }

        void Changed(SyncHashSetOperation op, T item) => Raise(asServer => OnChange?.Invoke(op, item, asServer));

        public int Count => items.Count;
        public bool IsReadOnly => false;
        public bool Add(T item) { if (!items.Add(item)) return false; Changed(SyncHashSetOperation.Add, item); return true; }
        void ICollection<T>.Add(T item) => Add(item);
        public bool Remove(T item) { if (!items.Remove(item)) return false; Changed(SyncHashSetOperation.Remove, item); return true; }
        public void Clear() { items.Clear(); Changed(SyncHashSetOperation.Clear, default); }
        public bool Contains(T item) => items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
