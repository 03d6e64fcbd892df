using System.Collections.Generic;
using System.Linq;

namespace Host {
	/// <summary>
	/// Thread-safe LRU cache: the front of the list holds the most recently used entries and
	/// eviction takes from the back.
	/// </summary>
	internal sealed class LruCache {
		readonly int capacity;
		readonly object syncRoot = new object ();
		readonly Dictionary<string, LinkedListNode<(string, byte[])>> index = new Dictionary<string, LinkedListNode<(string, byte[])>> ();
		readonly LinkedList<(string, byte[])> entries = new LinkedList<(string, byte[])> ();
		public LruCache (int capacity) { this.capacity = capacity; }
		public int GetCount () { lock (syncRoot) return index.Count; }
		/// <summary>
		/// Sums every entry under the lock, so the cost grows with the entry count.
		/// </summary>
		public long GetTotalBytes () { lock (syncRoot) return entries.Sum (node => (long)node.Item2.Length); }
		public void Clear () { lock (syncRoot) { index.Clear (); entries.Clear (); } }
		public byte[] Get (string key) {
			lock (syncRoot) {
				if (!index.TryGetValue (key, out var node)) return null;
				entries.Remove (node);
				// Moving the node to the front marks it most recently used.
				entries.AddFirst (node);
				return node.Value.Item2;
			}
		}
		public void Add (string key, byte[] data) {
			lock (syncRoot) {
				// An existing key is left as is: neither its data nor its position changes.
				if (index.ContainsKey (key)) return;
				var node = entries.AddFirst ((key, data));
				index[key] = node;
				// Evicts the oldest entries until back within capacity; with capacity 0 or less,
				// even the entry just added is removed.
				while (index.Count > capacity) {
					var last = entries.Last;
					entries.RemoveLast ();
					index.Remove (last.Value.Item1);
				}
			}
		}
	}
}
