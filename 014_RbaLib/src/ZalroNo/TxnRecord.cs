/*
 * Declares an empty internal TxnRecord type with only a parameterless constructor.
 */
namespace ZalroNo
{
    internal class TxnRecord
    {
        public TxnRecord()
        {
        }
    }
}
