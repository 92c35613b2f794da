/*
 * Starts background timers when the application starts, each gated by a configuration switch set
 * to "1". One calls the TMC handler every three seconds after a three-second delay, and the other
 * drives the daily refund pull. Both are kept in static fields so they stay alive.
 */
using System;
using System.Threading;
using System.Web;

namespace SiteCore
{
    /// <summary>
    /// 站点启动: 按配置开启 TMC 消息处理与每日退款拉取的定时器
    /// </summary>
    public class Global : HttpApplication
    {
        private static Timer tmcTimer;
        private static Timer refundTimer;
        private static string refundDay;

        protected void Application_Start(object sender, EventArgs e)
        {
            if (webConfig.GetTmc == "1")
                tmcTimer = new Timer(_ => taobaoTmcTest.getInfo(), null, 3000, 3000);
            if (webConfig.Refund_Switch == "1")
            {
                int interval = Convert.ToInt32(webConfig.Refund_Interval);
                refundTimer = new Timer(_ => RefundTick(), null, interval, interval);
            }
        }

        private static void RefundTick()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // Runs at most once a day. A tick must fall inside the configured HH:mm minute, and
            // refundDay blocks later ticks in that same minute; with a 20000 ms interval, only the
            // first of three matching ticks runs.
            if (refundDay == today || DateTime.Now.ToString("HH:mm") != webConfig.Refund_Time) return;
            refundDay = today;
            taobaoHelper.GetAndHandleRefunds();
        }
    }
}
