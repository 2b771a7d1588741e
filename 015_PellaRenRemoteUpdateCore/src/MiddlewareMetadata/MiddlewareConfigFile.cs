/*
 * Holds the metadata of one middleware configuration file: its name, two flags and two lists of
 * strings to persist. Setters reject null for the name and both lists, so these are never null,
 * and the lists start empty. Equality compares all five values against any IMiddlewareConfigFile,
 * while hashing and ToString use the name alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PellaRen.RemoteUpdateCore.MiddlewareMetadata
{
   /// <summary>
   ///    The configuration file metadata structure.
   /// </summary>
   public sealed class MiddlewareConfigFile : IMiddlewareConfigFile, IEquatable<IMiddlewareConfigFile>
   {
      private string _name; // Initialized in the constructor.
      private bool _isPrimary;
      private bool _amaCapable;
      private IReadOnlyList<string> _persistAppSettings;
      private IReadOnlyList<string> _persistXPaths;

      /// <summary>
      /// Lightweight structure storing tiny strings and some flags.
      /// </summary>
      /// <param name="name">The file name.</param>
      public MiddlewareConfigFile(string name)
      {
         // Null is rejected here as in the Name setter, so every other member can read the name
         // without a null check.
         _name = name ?? throw new ArgumentNullException(nameof(name));
         _isPrimary = false;
         _amaCapable = false;
         // Empty arrays rather than null let Equals call SequenceEqual on both lists without a
         // check.
         _persistAppSettings = Array.Empty<string>();
         _persistXPaths = Array.Empty<string>();
      }


      /// <inheritdoc />
      /// <exception cref="ArgumentNullException"><paramref name="value" /> is <c>null</c>.</exception>
      public string Name
      {
         get => _name;
         set => _name = value ?? throw new ArgumentNullException(nameof(value));
      }


      /// <inheritdoc />
      public bool IsPrimary
      {
         get => _isPrimary;
         set => _isPrimary = value;
      }


      /// <inheritdoc />
      public bool AmaCapable
      {
         get => _amaCapable;
         set => _amaCapable = value;
      }


      /// <inheritdoc />
      /// <exception cref="ArgumentNullException"><paramref name="value" /> is <c>null</c>.</exception>
      public IReadOnlyList<string> PersistAppSettings
      {
         get => _persistAppSettings;
         set => _persistAppSettings = value ?? throw new ArgumentNullException(nameof(value));
      }


      /// <inheritdoc />
      /// <exception cref="ArgumentNullException"><paramref name="value" /> is <c>null</c>.</exception>
      public IReadOnlyList<string> PersistXPaths
      {
         get => _persistXPaths;
         set => _persistXPaths = value ?? throw new ArgumentNullException(nameof(value));
      }


      public static bool operator ==(MiddlewareConfigFile left, IMiddlewareConfigFile right)
      {
         // Two nulls are equal, a null left with a non-null right is not, and otherwise the
         // instance Equals decides.
         return left is null ? right is null : left.Equals(right);
      }


      public static bool operator !=(MiddlewareConfigFile left, IMiddlewareConfigFile right)
      {
         return !(left == right);
      }


      public override bool Equals(object obj)
      {
         // An argument that is not an IMiddlewareConfigFile becomes null through the as cast, so
         // Equals returns false.
         return Equals(obj as IMiddlewareConfigFile);
      }


      /// <inheritdoc />
      public bool Equals(IMiddlewareConfigFile other)
      {
         // The lists must match element by element in order, so ["a","b"] and ["b","a"] make two
         // files unequal.
         return other != null &&
                Name == other.Name &&
                IsPrimary == other.IsPrimary &&
                AmaCapable == other.AmaCapable &&
                PersistAppSettings.SequenceEqual(other.PersistAppSettings) &&
                PersistXPaths.SequenceEqual(other.PersistXPaths);
      }


      public override int GetHashCode()
      {
         // Equal files always share a name, so this hash stays consistent with Equals; files with
         // the same name but a different flag or list simply collide.
         return Name.GetHashCode();
      }


      public override string ToString()
      {
         return Name;
      }
   }
}
