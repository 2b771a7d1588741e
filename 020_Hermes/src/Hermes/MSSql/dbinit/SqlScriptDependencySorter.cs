/*
 * Orders SQL scripts by passing each pair to the dependency graph's Compare, together with a
 * comparison by each script's Order value. The same reference compares equal without consulting
 * the graph.
 */
using System.Collections.Generic;
using SQLScriptBatcher;

namespace Hermes.MSSql.dbinit
{
    class SqlScriptDependencySorter : IComparer<SqlScript>
    {
        private DirectedGraph<SqlScript> g;
        public SqlScriptDependencySorter(DirectedGraph<SqlScript> graph)
        {
            this.g = graph;
        }

        private static int Order_Compare(SqlScript a, SqlScript b)
        {
            if (a == b) {
                return 0;
            }
            return a.Order - b.Order;
        }

        public int Compare(SqlScript x, SqlScript y)
        {
            if (x == y) {
                return 0;
            }
            return g.Compare(x, y, Order_Compare);
        }
    }
}
