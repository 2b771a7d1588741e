/*
 * Wraps a 32-bit integer as a package version whose four bytes, most significant first, print as
 * dotted parts; ordering, equality, hashing and every operator use only that integer.
 */
using System;
using System.Globalization;

namespace Atlas.PalEngine
{
	public struct PalPackageVersion: IComparable<PalPackageVersion>
	{
		public static PalPackageVersion None
		{
			get { return new PalPackageVersion(0); }
		}

		public readonly int IntValue;

		public PalPackageVersion(int intValue)
		{
			IntValue = intValue;
		}

		public int CompareTo(PalPackageVersion other)
		{
			// Signed comparison, so a value whose first part is 128 or more is negative and sorts
			// below 0.0.0.1.
			return IntValue.CompareTo(other.IntValue);
		}

		public override bool Equals(object obj)
		{
			return (obj is PalPackageVersion) && this.Equals((PalPackageVersion)obj);
		}

		public bool Equals(PalPackageVersion other)
		{
			return IntValue == other.IntValue;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture,
				"{0}.{1}.{2}.{3}",
				(IntValue >> 24) & 0xFF,
				(IntValue >> 16) & 0xFF,
				(IntValue >> 8) & 0xFF,
				(IntValue >> 0) & 0xFF);
		}

		public override int GetHashCode()
		{
			return IntValue;
		}

		public static bool operator <(PalPackageVersion a, PalPackageVersion b)
		{
			return a.CompareTo(b) < 0;
		}

		public static bool operator <=(PalPackageVersion a, PalPackageVersion b)
		{
			return a.CompareTo(b) <= 0;
		}

		public static bool operator >(PalPackageVersion a, PalPackageVersion b)
		{
			return a.CompareTo(b) > 0;
		}

		public static bool operator >=(PalPackageVersion a, PalPackageVersion b)
		{
			return a.CompareTo(b) >= 0;
		}

		public static bool operator ==(PalPackageVersion a, PalPackageVersion b)
		{
			return a.Equals(b);
		}

		public static bool operator !=(PalPackageVersion a, PalPackageVersion b)
		{
			return !a.Equals(b);
		}

		public static bool Equals(PalPackageVersion a, PalPackageVersion b)
		{
			return a.Equals(b);
		}

	}
}
