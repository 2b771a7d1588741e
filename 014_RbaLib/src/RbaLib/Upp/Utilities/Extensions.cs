using System;

namespace RbaLib.Upp.Utilities
{
   /// <summary>
  /// Extensions for data types and structures.
  /// </summary>
  internal static class Extensions
  {
    /// <summary>
    /// Determines whether left array starts with right array (partially
    /// or fully equal in their initial values)
    /// </summary>
    /// <typeparam name="T">Type each the array contains</typeparam>
    /// <param name="left">Left array</param>
    /// <param name="right">Right array</param>
    /// <returns>True if the left array starts with the same values as
    /// the right array contains</returns>
    public static Boolean StartsWith<T>(this T[] left, T[] right)
       where T : struct
    {
      // A null on either side counts as not matching, rather than throwing.
      if (right == null || left == null)
        return false;

      // An empty right array matches any non-null left array.
      if (left.Length < right.Length)
        return false;

      for (Int32 i = 0; i < right.Length; i++)
      {
        if (!left[i].Equals(right[i]))
          return false;
      }

      return true;
    }
  }
}
