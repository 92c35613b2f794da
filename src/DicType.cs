/*
 * Names dictionary categories with explicit consecutive codes 0 through 9, one per kind.
 */
namespace SiteCore
{
    public enum DicType
    {
        CouponType = 0,
        Industry = 1,
        Region = 2,
        ServiceType = 3,
        TradeType = 4,
        MemberType = 5,
        FriendType = 6,
        ProductType = 7,
        GoodsType = 8,
        CityArea = 9
    }
}
