/*
 * Loads every AuditEvents row through Database.Query into a list before wrapping it as a
 * queryable, so any filter a caller adds runs in memory.
 */
using System.Linq;
using ParserInterfaces;

namespace DataAccessLayer
{
    // The stored events
    public class AuditEventDal : IDal<AuditEvent>
    {
        string connectionString;

        public AuditEventDal(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public IQueryable<AuditEvent> Search()
        {
            // "When" is quoted because it is an SQL keyword, and it is NOT NULL in the table. A
            // NULL in any text column becomes a null string.
            return Database.Query(connectionString, "SELECT \"When\", Who, ObjectName, ObjectType, Operation FROM AuditEvents", row => new AuditEvent
            {
                When = row.GetDateTime(0),
                Who = row.IsDBNull(1) ? null : row.GetString(1),
                ObjectName = row.IsDBNull(2) ? null : row.GetString(2),
                ObjectType = row.IsDBNull(3) ? null : row.GetString(3),
                Operation = row.IsDBNull(4) ? null : row.GetString(4)
            }).AsQueryable();
        }
    }
}
