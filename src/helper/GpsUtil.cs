using System;

namespace SiteCore.helper
{
    /// <summary>
    /// 坐标系转换
    /// </summary>
    public static class GpsUtil
    {
        const double x_pi = Math.PI * 3000.0 / 180.0;

        /// <summary>
        /// 火星坐标 (GCJ-02, 腾讯/高德) 转百度坐标 (BD-09)
        /// </summary>
        /// <returns>{ lat, lng }</returns>
        public static double[] Gcj02ToBd09(double lat, double lng)
        {
            double z = Math.Sqrt(lng * lng + lat * lat) + 0.00002 * Math.Sin(lat * x_pi);
            double theta = Math.Atan2(lat, lng) + 0.000003 * Math.Cos(lng * x_pi);
            return new double[] { z * Math.Sin(theta) + 0.006, z * Math.Cos(theta) + 0.0065 };
        }
    }
}
