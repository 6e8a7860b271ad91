/*
 * Declares three size-type choices, numbered zero to two in declaration order.
 */
namespace FTPRushCore.Settings
{
    public enum SizeType
    {
        Byte,
        Decimal,
        Binary
    }
}
