/*
 * Records an error message somewhere, such as a file or registry value.
 */
namespace Errors
{
    public interface IErrorHandler
    {
        void HandleError(string message);
    }
}
