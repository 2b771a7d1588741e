/*
 * Hands out SQLite database managers and is told when one is released.
 */
using System.Data.SQLite;

namespace Hermes.SQLite
{
    public interface IDatabaseManagerPool
    {
        SQLiteDatabaseManager OpenConnection();

        void ObjectReleased(SQLiteDatabaseManager dm);
    }
}
