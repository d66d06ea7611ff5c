/*
 * Returns each distinct non-null Operation in AuditEvents as a SampleTable whose Name holds the
 * operation, loaded fully before it is made queryable.
 */
using System.Linq;

namespace DataAccessLayer
{
    // The distinct operations of the stored events, a row each
    public class OperationDal : IDal<SampleTable>
    {
        string connectionString;

        public OperationDal(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public IQueryable<SampleTable> Search()
        {
            return Database.Query(connectionString, "SELECT DISTINCT Operation FROM AuditEvents WHERE Operation IS NOT NULL", row => new SampleTable { Name = row.GetString(0) }).AsQueryable();
        }
    }
}
