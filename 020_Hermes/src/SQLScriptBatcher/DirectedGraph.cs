using System;
using System.Collections.Generic;
using System.Linq;

namespace SQLScriptBatcher
{
    /// <summary>
    /// Nodes that provide and require names; a node depends on every node that provides a name
    /// it requires. Names nobody provides are ignored.
    /// </summary>
    class DirectedGraph<T>
    {
        private readonly List<T> _nodes = new List<T>();
        private readonly Dictionary<T, string[]> _requires = new Dictionary<T, string[]>();
        private readonly Dictionary<string, List<T>> _providers = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<T, int> _depth;

        public void AddNode(T node, IEnumerable<string> provides, IEnumerable<string> requires)
        {
            _nodes.Add(node);
            _requires[node] = (requires ?? Enumerable.Empty<string>()).ToArray();
            foreach (var name in provides ?? Enumerable.Empty<string>())
            {
                if (!_providers.TryGetValue(name, out var list))
                    _providers[name] = list = new List<T>();
                list.Add(node);
            }
            _depth = null;
        }

        public IEnumerable<T> GetDependencies(T node)
        {
            return _requires[node]
                .SelectMany(name => _providers.TryGetValue(name, out var list) ? list : Enumerable.Empty<T>())
                .Where(n => !EqualityComparer<T>.Default.Equals(n, node))
                .Distinct();
        }

        public Tarjan GetTarjan()
        {
            return new Tarjan(this);
        }

        /// <summary>
        /// Orders a node after everything it depends on; nodes at the same dependency depth are
        /// ordered by tieBreak. The graph must have no cycles.
        /// </summary>
        public int Compare(T x, T y, Comparison<T> tieBreak)
        {
            if (_depth == null)
            {
                var depth = new Dictionary<T, int>();
                foreach (var n in _nodes)
                    GetDepth(n, depth, new HashSet<T>());
                _depth = depth;
            }
            int c = _depth[x].CompareTo(_depth[y]);
            return c != 0 ? c : tieBreak(x, y);
        }

        private int GetDepth(T node, Dictionary<T, int> depth, HashSet<T> visiting)
        {
            if (depth.TryGetValue(node, out var d))
                return d;
            if (!visiting.Add(node))
                throw new InvalidOperationException("Dependency cycle at " + node);
            d = 0;
            foreach (var dep in GetDependencies(node))
                d = Math.Max(d, GetDepth(dep, depth, visiting) + 1);
            visiting.Remove(node);
            depth[node] = d;
            return d;
        }

        /// <summary>
        /// Tarjan's strongly connected components over the dependency edges.
        /// </summary>
        public class Tarjan
        {
            private readonly DirectedGraph<T> _graph;
            private readonly Dictionary<T, int> _index = new Dictionary<T, int>();
            private readonly Dictionary<T, int> _lowLink = new Dictionary<T, int>();
            private readonly Stack<T> _stack = new Stack<T>();
            private readonly HashSet<T> _onStack = new HashSet<T>();
            private readonly List<T[]> _components = new List<T[]>();
            private int _next;

            internal Tarjan(DirectedGraph<T> graph)
            {
                _graph = graph;
                foreach (var n in graph._nodes)
                {
                    if (!_index.ContainsKey(n))
                        Visit(n);
                }
            }

            private void Visit(T v)
            {
                _index[v] = _lowLink[v] = _next++;
                _stack.Push(v);
                _onStack.Add(v);
                foreach (var w in _graph.GetDependencies(v))
                {
                    if (!_index.ContainsKey(w))
                    {
                        Visit(w);
                        _lowLink[v] = Math.Min(_lowLink[v], _lowLink[w]);
                    }
                    else if (_onStack.Contains(w))
                    {
                        _lowLink[v] = Math.Min(_lowLink[v], _index[w]);
                    }
                }
                if (_lowLink[v] == _index[v])
                {
                    var component = new List<T>();
                    T w;
                    do
                    {
                        w = _stack.Pop();
                        _onStack.Remove(w);
                        component.Add(w);
                    } while (!EqualityComparer<T>.Default.Equals(w, v));
                    _components.Add(component.ToArray());
                }
            }

            /// <summary>
            /// The components of more than one node, each one a dependency cycle.
            /// </summary>
            public T[][] GetCycles()
            {
                return _components.Where(c => c.Length > 1).ToArray();
            }
        }
    }
}
