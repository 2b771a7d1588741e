/*
 * Holds a set of EMV transaction steps as a string with one character per step, each being the
 * step's enum value cast to char. The params constructor and Add drop duplicates and order the
 * characters, so equal sets give equal strings, and equality and hashing compare only that string.
 * Add and Remove never change an instance; they return this or a new collection. The string
 * constructor stores its text unchecked.
 */
using RbaLib.Upp.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RbaLib.Upp.Utilities
{
    internal class UppEmvTransactionStepCollection : IEquatable<UppEmvTransactionStepCollection>
    {
        internal string Steps { get; }

        internal UppEmvTransactionStepCollection()
        {
            Steps = string.Empty;
        }

        internal UppEmvTransactionStepCollection(params UppEmvTransactionStep[] steps)
        {
            if (steps == null)
            {
                throw new ArgumentNullException(nameof(steps));
            }

            if (steps.Length > 0)
            {
                StringBuilder stringBuilder = new StringBuilder();

                // Distinct removes repeated steps and OrderBy sorts by enum value, so passing the
                // same steps in any order yields the same string.
                foreach (UppEmvTransactionStep step in steps.Distinct().OrderBy(x => x))
                {
                    stringBuilder.Append((char)step);
                }

                Steps = stringBuilder.ToString();
            }
            else
            {
                Steps = string.Empty;
            }
        }

        internal UppEmvTransactionStepCollection(string steps)
        {
            if (steps == null)
            {
                throw new ArgumentNullException(nameof(steps));
            }

            Steps = steps;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UppEmvTransactionStepCollection);
        }

        public bool Equals(UppEmvTransactionStepCollection other)
        {
            return other != null && Steps == other.Steps;
        }

        public override int GetHashCode()
        {
            return -871708428 + EqualityComparer<string>.Default.GetHashCode(Steps);
        }

        public static bool operator ==(UppEmvTransactionStepCollection left, UppEmvTransactionStepCollection right)
        {
            // The default comparer treats two nulls as equal and one null as unequal, so
            // Equals(other) is only reached with both sides non-null.
            return EqualityComparer<UppEmvTransactionStepCollection>.Default.Equals(left, right);
        }

        public static bool operator !=(UppEmvTransactionStepCollection left, UppEmvTransactionStepCollection right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return Steps;
        }

        internal bool Contains(UppEmvTransactionStep step)
        {
            // Looks for the step's character anywhere in the string, so order does not matter
            // here.
            return Steps.IndexOf((char)step) >= 0;
        }

        internal UppEmvTransactionStepCollection Add(UppEmvTransactionStep step)
        {
            if (Contains(step))
            {
                return this;
            }

            if (Steps.Length > 0)
            {
                char[] arr = new char[Steps.Length + 1];
                Array.Copy(Steps.ToArray(), arr, Steps.Length);
                arr[Steps.Length] = (char)step;
                // Sorting by character keeps the same order the params constructor produces, so
                // equal sets compare equal; adding 'B' to "AC" gives "ABC".
                Array.Sort(arr);
                return new UppEmvTransactionStepCollection(new string(arr));
            }
            else
            {
                return new UppEmvTransactionStepCollection(((char)step).ToString());
            }
        }

        internal UppEmvTransactionStepCollection Remove(UppEmvTransactionStep step)
        {
            if (!Contains(step))
            {
                return this;
            }

            // Splitting on the step's character and joining the pieces removes every occurrence,
            // so "ABC" without 'B' becomes "AC".
            return new UppEmvTransactionStepCollection(string.Join(string.Empty, Steps.Split((char)step)));
        }

        internal string SerializeContactless()
        {
            return Steps.ToLowerInvariant();
        }

        /// <summary>
        /// Shared instance with an empty string, matching what the parameterless and empty params
        /// constructors produce.
        /// </summary>
        internal static readonly UppEmvTransactionStepCollection Empty = new UppEmvTransactionStepCollection();
    }
}
