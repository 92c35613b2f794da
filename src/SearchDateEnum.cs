namespace SiteCore
{
    /// <summary>
    /// 搜索时间枚举
    /// </summary>
    public enum SearchDateEnum
    {
        /// <summary>
        /// 所有
        /// </summary>
        Empty = 9,
        /// <summary>
        /// 本周
        /// </summary>
        Default = 0,
        /// <summary>
        /// 时间默认为当天
        /// </summary>
        DefaultTime = 5,
        OneDay = 1,
        OneMonth = 2,
        OneYear = 3,
        TwoMonth = 4,
    }
}
