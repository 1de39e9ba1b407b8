/*
 * Seven item categories numbered 0 to 6; All is the default.
 */
namespace Branedor.Sulfur.Rummage.Search
{
    internal enum ItemCategory
    {
        All = 0,
        Oils,
        Scrolls,
        Weapons,
        Attachments,
        Consumables,
        Other,
    }
}
