/*
 * Result kinds of a status query; only Succeed is defined.
 */
namespace Telbeto.System.Types
{
    public enum ResultType
    {
        Succeed
    }
}
