/*
 * Pair of two typed values, Item1 and Item2, set by the constructor and still settable afterwards.
 */
namespace SiteCore.taoObj
{
    /// <summary>
    /// 两个值的组合(序列化为 JSON)
    /// </summary>
    public class g<T1, T2>
    {
        public g(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }

        public T2 Item2 { get; set; }
    }
}
