using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Xml.Serialization;

namespace Atlas.Collections
{
    /// <summary>
    /// Dictionary mapping of paths to the provided generic value.
    /// This class is intended for use matching a prefix of a given path in
    /// an efficient manner.
    /// </summary>
    public class PathRouter<T>
    {
        public PathRouter()
            : this(StringComparer.OrdinalIgnoreCase)
        {
        }

        public PathRouter(IEqualityComparer<string> pathComparer)
        {
            // Paths are case-insensitive unless another comparer is given.
            _routes = new Dictionary<string, RegisteredRoute>(pathComparer ?? StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Storage for the routes we track
        /// </summary>
        private Dictionary<string, RegisteredRoute> _routes;

        /// <see>PathRouter.GetParentPath</see>
        private const char PATH_SEPARATOR = '/';

        /// <summary>
        /// Given some path, which synthetically acts as a directory, return
        /// the parent path. Returns null if no path exists.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        protected virtual string GetParentPath(string s)
        {
            return DefaultGetParentPath(s);
        }

        /// <summary>
        /// Implementation of GetParentPath
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static string DefaultGetParentPath(string s)
        {
            // Examples: "/a/b" gives "/a/", "/a/" gives "/", and "/" gives null. Throws on an
            // empty string.
            int i = s.Length - 1;
            if (s[i] == PATH_SEPARATOR)
            {
                i--;
                if (i < 0)
                    return null;
            }
            int x = s.LastIndexOf(PATH_SEPARATOR, i);
            if (x < 0)
                return null;
            return s.Substring(0, x + 1);
        }

        /// <summary>
        /// Bind a given endpoint to a path and matching policy.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="matchMode"></param>
        /// <param name="endpoint"></param>
        public void AddRoute(string path, PathMatchMode matchMode, T endpoint)
        {
            // Dictionary.Add throws if the same path, compared with the router's comparer, is
            // registered twice.
            _routes.Add(path, new RegisteredRoute(path, matchMode, endpoint));
        }

        /// <summary>
        /// Try to match a user endpoint based on the given path
        /// </summary>
        /// <param name="path"></param>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public bool TryGetRoute(string path, out T endpoint)
        {
            // Looks for the closest registered path, starting with the path itself and moving up
            // to each parent. Only the first lookup may hit an ExactMatch route. Parents must be
            // PrefixMatch, and an ExactMatch parent is skipped in favour of higher ancestors.
            bool isParentPath = false;
            // iterate down while matching path components going up the tree.
            for (; path != null; path = GetParentPath(path))
            {
                RegisteredRoute match;
                if (_routes.TryGetValue(path, out match))
                {
                    if (!isParentPath || match.MatchMode == PathMatchMode.PrefixMatch)
                    {
                        endpoint = match.Endpoint;
                        return true;
                    }
                }
                // we've moved through at least one parent path now.
                isParentPath = true;
            }
            endpoint = default(T);
            return false;
        }

        /// <summary>
        /// Structure which bundles information about a path handler
        /// </summary>
        class RegisteredRoute
        {
            public readonly T Endpoint;
            public readonly PathMatchMode MatchMode;
            public readonly string Path;

            public RegisteredRoute(string path, PathMatchMode matchMode, T endpoint)
            {
                this.Path = path;
                this.MatchMode = matchMode;
                this.Endpoint = endpoint;
            }
        }
    }

    /// <summary>
    /// Controls the behavior of PathRouter when TryGetRoute is called
    /// Serialized in XML as "exact" or "prefix".
    /// </summary>
    public enum PathMatchMode
    {
        /// <summary>
        /// This pattern matches only the given path itself.
        /// This is applicable to registering programmatic URLs or operating
        /// directory-like paths where only the leaf directory should respond
        /// to a URL request.
        /// </summary>
        [XmlEnum("exact")]
        ExactMatch = 0,

        /// <summary>
        /// This pattern matches any path that starts with the given base path.
        /// </summary>
        [XmlEnum("prefix")]
        PrefixMatch = 1,
    }


}
