using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace WelsaLor
{
	/// <summary>Copy objects via BinaryFormatter</summary>
	/// <remarks>
	/// This class uses generics to provide the user with Type Safety.
	/// </remarks>
	public static class ObjectCopier
	{
		/// <summary>
		/// Perform a deep Copy of the object.
		/// </summary>
		/// <typeparam name="T">The type of object being copied.</typeparam>
		/// <param name="source">The object instance to copy.</param>
		/// <returns>The copied object.</returns>
		public static T Clone<T>(T source)
		{
			// Checks the static type; a serializable T whose instance holds non-serializable
			// members still fails in Serialize.
			if (!typeof(T).IsSerializable)
			{
				throw new ArgumentException("The type must be serializable.", "source");
			}

			// Don't serialize a null object, simply return the default for that object
			if (source == null)
			{
				return default(T);
			}

			var formatter = new BinaryFormatter();
			Stream stream = new MemoryStream();
			using (stream)
			{
				formatter.Serialize(stream, source);
				// Rewinds so Deserialize reads from the start of what was just written.
				stream.Seek(0, SeekOrigin.Begin);
				return (T)formatter.Deserialize(stream);
			}
		}
	}
}
