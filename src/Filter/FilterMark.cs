/*
 * Three filter marks numbered 0 to 2; Neutral is the default.
 */
namespace Branedor.Sulfur.Rummage.Filter
{
    internal enum FilterMark
    {
        Neutral = 0,
        Match,
        Dimmed,
    }
}
