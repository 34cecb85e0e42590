/*
 * A currency identified only by an integer number.
 */
namespace Telbeto.System.Types
{
    public class Currency
    {
        public int Number { get; set; }
    }
}
