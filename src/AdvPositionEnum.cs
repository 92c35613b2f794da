/*
 * Assigns fixed integer codes to advertisement positions; no member takes 4.
 */
using Utils;

namespace SiteCore
{
    public enum AdvPositionEnum
    {
        IndexTop = 1,
        IndexRecommend = 2,
        IndexRight1 = 3,
        IndexRight2 = 5,
        IndexLeft1 = 6,
    }
}
