using System;
using System.Collections.Generic;

namespace MsrLib
{
	/// <summary>
	/// Atom table that uses Dictionary internally
	/// </summary>
	public sealed class AtomTable : IAtomTable
	{
		sealed class Entry
		{
			public readonly Atom Atom;
			public readonly string String;
			public int ReferenceCount;

			public Entry(Atom atom, string s)
			{
				Atom = atom;
				String = s;
				ReferenceCount = 1;
			}
		}

		Dictionary<string, int> string2index;
		int _firstAtom;
		int _maxAtoms;

		/// <summary>
		/// freeList is never replaced, so it works as a stable lock object for every table
		/// operation.
		/// </summary>
		object SyncRoot { get { return freeList; } }

		/// <summary>
		/// Constructor using case-insensitive ordinal string comparison.
		/// </summary>
		/// <remarks>
		/// firstAtom must be at least 1, because 0 is reserved
		/// to be the equivalent of a null string (Atom.Null)
		/// </remarks>
		public AtomTable(int firstAtom, int maxAtoms) :
			this(firstAtom, maxAtoms, StringComparer.OrdinalIgnoreCase)
		{
		}

		/// <summary>
		/// Constructor with user defined comparer.
		/// </summary>
		/// <param name="firstAtom"></param>
		/// <param name="maxAtoms"></param>
		/// <param name="comparer"></param>
		public AtomTable(int firstAtom, int maxAtoms, IEqualityComparer<string> comparer)
		{
			if (firstAtom < 1)
				throw new ArgumentOutOfRangeException("firstAtom must be greater than or equal to 1",firstAtom,"firstAtom");
			if(maxAtoms<1)
				throw new ArgumentOutOfRangeException("maxAtoms must be at least 1",maxAtoms,"maxAtoms");
			
			string2index = new Dictionary<string, int>(comparer);

			_firstAtom = firstAtom;
			_maxAtoms = maxAtoms;
		}

		/// <summary>
		/// Gets reference to comparer object that is used
		/// </summary>
		public IEqualityComparer<string> Comparer { get { return string2index.Comparer; } }


		/// <summary>
		/// Contains cached string and atom structure for each entry
		/// </summary>
		List<Entry> atomTable = new List<Entry>();

		/// <summary>
		/// Collection of free indexes.
		/// </summary>
		/// <remarks>
		/// freeList is also used to synchronize all operations on the Atom Table, so that AddAtom
		/// and DeleteAtom are truly thread safe
		/// </remarks>
		Stack<int> freeList = new Stack<int>();




		/// <summary>
		/// Returns first not-in-use index to use for newly allocated atom.
		/// </summary>
		/// <returns>First index to use, -1 if atoms are not available.</returns>
		/// <remarks>
		/// This method must be called with freeList locked (SyncRoot)
		/// </remarks>
		int GetNextFreeIndex()
		{
			// if delete from table has created "holes", freeList must be allocated first.
			if (freeList.Count > 0)
				return freeList.Pop();

			// we must check whether table has been filled.
			if (atomTable.Count >= _maxAtoms)
				return -1;

			// create the first unallocated entry to table
			atomTable.Add(null);
			// Example: with firstAtom 100 and an empty table, the first slot is index 0 and its
			// atom value is 100.
			return atomTable.Count - 1;	// index is always counted one less than 1st triggering Count to grow
		}

		/// <summary>
		/// Initializes a new reference to an atom handle.
		/// </summary>
		/// <param name="a">Atom</param>
		/// <returns>Atom</returns>
		/// <remarks>Must call <seealso cref="DeleteAtom"/> with the returned atom when done.</remarks>
		public Atom CopyAtom(Atom a)
		{
			lock (SyncRoot)
			{
				// Atom values map to slot indexes by subtracting firstAtom; Atom.Null and values
				// below firstAtom give a negative index.
				int index = a.Value - _firstAtom;

				// if atom is outside the allowable range, too big or too small,
				// it is Atom.Null;
				if ((index < 0) || (index >= atomTable.Count))
					return Atom.Null;

				Entry entry = atomTable[index];
				if (entry == null)
					return Atom.Null;

				// Each CopyAtom adds one reference, which needs its own DeleteAtom to release it.
				entry.ReferenceCount++;
			}
			return a;
		}

		/// <summary>
		/// Adds string to table and returns new atom handle that references the string.
		/// </summary>
		/// <param name="s">String to add to table.</param>
		/// <returns>Atom</returns>
		/// <remarks>
		/// If AddAtom is called more than once with the same string, the same atom handle
		/// will be returned; but reference count will be incremented so all the calls to
		/// <seealso cref="AddAtom"/> must still be matched by corresponding calls to 
		/// <seealso cref="DeleteAtom"/>.
		/// 
		/// The string is unique in per-instance basis.
		/// </remarks>
		public Atom AddAtom(string s)
		{
			if (s == null)
				throw new ArgumentNullException("s");

			Entry e;
			lock (SyncRoot)
			{
				int index;

				// if string already exists in the atom table, return existing atom
				// and increment the reference count on the atom
				if (string2index.TryGetValue(s, out index))
				{
					e = atomTable[index];
					e.ReferenceCount++;
					return e.Atom;
				}


				index = GetNextFreeIndex();
				// A full table returns Atom.Null instead of throwing, so callers must check
				// IsNull.
				if (index < 0)
					return Atom.Null;

				// build the atom
				e = new Entry(new Atom(index + _firstAtom), s);

				// add the string to the dictionary, and the atom to the array
				string2index[s] = index;
				atomTable[index] = e;
			}

			return e.Atom;
		}

		/// <summary>
		/// Finds an existing atom handle from table.
		/// </summary>
		/// <param name="s">String to lookup.</param>
		/// <returns>Atom</returns>
		/// <remarks>The reference count of the atom is not changed.</remarks>
		public Atom FindAtom(string s)
		{
			if (s == null)
				return Atom.Null;
			lock (SyncRoot)
			{
				int index;
				// FindAtom does not add a reference, so the atom it returns may be freed and its
				// value reused by a later AddAtom.
				if (string2index.TryGetValue(s, out index))
					return new Atom(index+_firstAtom);
			}
			return Atom.Null;
		}

		/// <summary>
		/// Deletes reference to atom
		/// </summary>
		/// <param name="a">Atom</param>
		/// <returns>true if atom was successfully deleted</returns>
		/// <remarks>
		/// If reference count of apom is greater than one the entry will
		/// still exist in the table after the call.
		/// </remarks>
		public bool DeleteAtom(Atom a)
		{
			if (a.IsNull)
				return false;

			Entry entry;
			int index;
			lock (SyncRoot)
			{
				index = a.Value - _firstAtom;
				if ((index < 0) || (index >= atomTable.Count))
					return false;

				entry = atomTable[index];
				if (entry == null)
					return false;

				// decrement reference count, and when it reaches zero
				// delete the atom from the table
				if (--entry.ReferenceCount == 0)
				{
					// The key is removed using the stored string, which is the same key the
					// dictionary holds even when the comparer ignores case.
					string2index.Remove(entry.String);

					// if last element is removed, no "free positions" exist at end of the table
					// if it is somewhere in middle, indexes must be stored and reused later
					if (index == atomTable.Count - 1)
						atomTable.RemoveAt(index);
					else
					{
						// Once a slot is cleared, old copies of this atom value come back as Null
						// or, after reuse, as a different string.
						atomTable[index] = null;
						freeList.Push(index);
					}
				}
			}

			return true;
		}


		/// <summary>
		/// Finds the string value that is referenced by the given atom.
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public string GetAtomName(Atom a)
		{
			if (a.IsNull)
				return null;
			lock (SyncRoot)
			{
				// get atom index from
				int index = a.Value - _firstAtom;
				if ((index < 0) || (index >= atomTable.Count))
					return null;

				// check if entry exists
				Entry entry = atomTable[index];
				if (entry != null)
					return entry.String;
			}

			return null;
		}
	}
}
