/*
 * Loads SQL scripts embedded as assembly resources, locating each one by the concrete subclass's
 * type. This makes resource names resolve relative to that subclass's namespace.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using SQLScriptBatcher;
using System.IO;
using System.Reflection;
using System.Collections;

namespace Hermes.MSSql.dbinit.scripts
{
    abstract class ScriptResourceManager
    {
        protected class AssemblyResourceFileSource : IFileSource
        {
            private readonly Type _type;
            public AssemblyResourceFileSource(Type type, string resourceName)
            {
                this._type = type;
                this.Name = resourceName;
            }
            public Stream OpenFile()
            {
                // The type overload scopes the name to the type's namespace. It returns null when
                // no resource matches, and the exception then reports FullPath: the namespace, a
                // '.', and the name.
                var res = _type.Assembly.GetManifestResourceStream(_type, Name);
                if (res == null) {
                    throw new Exception("Resource not found: " + FullPath);
                }
                return res;
            }

            public string FullPath {
                get { return _type.Namespace + Type.Delimiter + Name; }
            }

            public string Name { get; private set; }

            public string PathName {
                get { return _type.Namespace; }
            }
        }


        /// <summary>
        /// Loading is lazy: each resource is opened only when enumeration reaches its name. A
        /// missing resource therefore throws during enumeration rather than when this method is
        /// called.
        /// </summary>
        protected IEnumerable<SqlScript> GetScripts(string[] names)
        {
            var type_ = this.GetType();
            foreach (var name in names) {
                yield return SqlScript.Load(new AssemblyResourceFileSource(type_, name));
            }
        }
    }
        
}
