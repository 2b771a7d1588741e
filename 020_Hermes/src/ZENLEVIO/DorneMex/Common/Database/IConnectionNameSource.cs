/*
 * Supplies one connection name on request.
 */
namespace ZENLEVIO.DorneMex.Common.Database
{
    interface IConnectionNameSource
    {
        string GetConnectionName();
    }
}
