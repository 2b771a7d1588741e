using System;
using System.Collections.Generic;

namespace MsrLib
{
	/// <summary>
	/// Atom is an identifier handle to a string, and can be used to
	/// determine string's position in a string table, as well as
	/// for simple equality checks (equivalent to reference equality)
	/// </summary>
	public struct Atom : IEquatable<Atom>
	{
		/// <summary>
		/// The value 0 is reserved for Atom.Null, which is default(Atom); AtomTable never hands out
		/// 0 because firstAtom is at least 1.
		/// </summary>
		readonly int _value;

		/// <summary>
		/// Null atom, used to indicate default value
		/// </summary>
		public static readonly Atom Null;

		/// <summary>
		/// Returns true if the current atom is "null"; i.e. has the default value.
		/// </summary>
		public bool IsNull { get { return Value == 0; } }

		internal int Value { get { return _value; } }

		/// <summary>
		/// Generates hash code for the atom.
		/// </summary>
		/// <returns>Returns an integer hash code for the atom.</returns>
		public override int GetHashCode()
		{
			// The value itself is the hash; it matches Equals, which compares only the value.
			return Value;
		}


		/// <summary>
		/// Converts an atom index value to an Atom structure
		/// </summary>
		/// <param name="v"></param>
		internal Atom(int v)
		{
			_value=v;
		}


		/// <summary>
		/// Converts an Atom structure to an int
		/// </summary>
		/// <param name="a"></param>
		/// <returns></returns>
		public static explicit operator int(Atom a) { return a.Value; }

		/// <summary>
		/// Converts an int to an atom
		/// </summary>
		/// <param name="v"></param>
		/// <returns></returns>
		public static explicit operator Atom(int v) { return new Atom(v); }

		/// <summary>
		/// Determines whether the specified atoms are equal.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool operator ==(Atom a,Atom b) { return a.Value==b.Value; }

		/// <summary>
		/// Determines whether the specified atoms are NOT equal.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public static bool operator !=(Atom a, Atom b) { return a.Value != b.Value; }

		/// <summary>
		/// Determines whether the current Atom is equal to another
		/// Atom structure.
		/// </summary>
		/// <param name="obj">An Atom to compare to</param>
		/// <returns>Returns true if the two are equivalent.</returns>
		public override bool Equals(object obj)
		{
			return (obj is Atom) && ((Atom)obj).Value==Value;
		}

		/// <summary>
		/// Determines whether the current Atom is equal to another
		/// Atom structure.
		/// </summary>
		/// <param name="other">An Atom to compare to</param>
		/// <returns>Returns true if the two are equivalent.</returns>
		public bool Equals(Atom other)
		{
			return Value==other.Value;
		}

		class AtomEqualityComparer : IEqualityComparer<Atom>
		{
			public bool Equals(Atom x, Atom y)
			{
				return x==y;
			}

			public int GetHashCode(Atom obj)
			{
				return obj.GetHashCode();
			}
		}

		private static AtomEqualityComparer _equalityComparer=new AtomEqualityComparer();

		/// <summary>
		/// Gets an instance of <seealso cref="IEqualityComparer{Atom}"/> begin used
		/// for atoms in current app domain.
		/// </summary>
		public static IEqualityComparer<Atom> EqualityComparer { get { return _equalityComparer; } }

		/// <summary>
		/// Returns text string describing the atom (in #nnnnn format)
		/// </summary>
		/// <returns>String representation of atom</returns>
		public override string ToString()
		{
			return string.Format("#{0}",Value);
		}
	}
}
