namespace SiteCore
{
    /// <summary>
    /// 字典的key value对象
    /// </summary>
    public class CityItem
    {
        /// <summary>
        /// 区域名
        /// </summary>
        public string RegionName { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string RegionCode { get; set; }

        /// <summary>
        /// 热门
        /// </summary>
        public string Prev { get; set; }

        /// <summary>
        /// 经纬坐标
        /// </summary>
        public string LngLat { get; set; }

        /// <summary>
        /// 城市坐标信息
        /// </summary>
        public string CityData { get; set; }

        /// <summary>
        /// 是否热点
        /// </summary>
        public string IsHot { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public CityItem(string rName, object rCode, object prev, object ishot, object lngLat)
        {
            this.RegionName = rName;
            this.RegionCode = rCode.ToString();
            this.Prev = prev.ToString();
            this.IsHot = ishot.ToString();
            this.LngLat = lngLat.ToString();
        }
    }
}
