/*
 * Names the erase schemes that EraseMethodFactory turns into ordered fill passes.
 */
namespace MelsaRa.SafeErase.Function.Core;

public enum EraseMethod
{
    Zeros = 0,
    Nsa3 = 1,
    Nsa7 = 2,
    Bsi = 3,
    Gutmann = 4,
    Random = 5,
    Solid = 6,
    NistClear = 7,
}
