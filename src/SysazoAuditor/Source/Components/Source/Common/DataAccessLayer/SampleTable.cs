/*
 * A one-column row; OperationDal puts an operation in Name.
 */
namespace DataAccessLayer
{
    public class SampleTable
    {
        public string Name { get; set; }
    }
}
