/*
 * Read access to stored rows, handed back as a queryable.
 */
using System.Linq;

namespace DataAccessLayer
{
    public interface IDal<T>
    {
        IQueryable<T> Search();
    }
}
