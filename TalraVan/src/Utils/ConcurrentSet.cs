/*
 * A thread-safe set of distinct items, stored as the keys of a ConcurrentDictionary whose byte
 * values carry no meaning. Add and Remove throw away the success flag that TryAdd and TryRemove
 * return. Equality follows the comparer passed in, or the type's default comparer.
 */
using System.Collections;

namespace TalraVan.Utils
{
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	public class ConcurrentSet<T> : IEnumerable<T>
	{
		#region Private Fields

		private readonly ConcurrentDictionary<T, byte> _storageDict;

		#endregion Private Fields

		#region Public Constructors

		public ConcurrentSet()
		{
			_storageDict = new ConcurrentDictionary<T, byte>();
		}

		/// <summary>
		/// Duplicates in items are dropped without error, so Count can be smaller than the length
		/// of the source.
		/// </summary>
		public ConcurrentSet(IEnumerable<T> items)
		{
			_storageDict = new ConcurrentDictionary<T, byte>();
			foreach (var item in items)
				TryAdd(item);
		}

		public ConcurrentSet(IEqualityComparer<T> comparer)
		{
			_storageDict = new ConcurrentDictionary<T, byte>(comparer);
		}

		#endregion Public Constructors

		#region Public Properties

		public int Count => _storageDict.Count;

		#endregion Public Properties

		#region Public Methods

		public void Add(T item) => TryAdd(item);

		public void Clear()
		{
			_storageDict.Clear();
		}

		public bool TryAdd(T item) => _storageDict.TryAdd(item, default(byte));

		public bool Contains(T item) => _storageDict.ContainsKey(item);

		public void Remove(T item) => TryRemove(item);

		public bool TryRemove(T item) => _storageDict.TryRemove(item, out _);

		public IEnumerator<T> GetEnumerator()
		{
			// ConcurrentDictionary.Keys takes a snapshot of the keys, so items added or removed
			// during the loop neither appear nor cause an exception.
			return _storageDict.Keys.GetEnumerator();
		}

		#endregion Public Methods

		#region Explicit Interface Implementations

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion Explicit Interface Implementations

		public class DebugProxy
		{
			private readonly ConcurrentSet<T> _parent;

			public DebugProxy(ConcurrentSet<T> parent)
			{
				_parent = parent;
			}

			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public byte[] Items => _parent.Cast<byte>().ToArray();
		}
	}
}
