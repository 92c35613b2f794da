using System.Web;

namespace SiteCore
{
    /// <summary>
    /// 字典的key value对象
    /// </summary>
    public class DicItem
    {
        /// <summary>
        /// 字段ID
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// 区域ID
        /// </summary>
        public string RegionID { get; set; }

        /// <summary>
        /// 父级ID
        /// </summary>
        public int ParentID { get; set; }
        /// <summary>
        /// 编码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 坐标经度
        /// </summary>
        public string Lng { get; set; }
        /// <summary>
        /// 坐标纬度
        /// </summary>
        public string Lat { get; set; }

        /// <summary>
        /// 是否集餐
        /// </summary>
        public bool IsTakeMeal { get; set; }

        /// <summary>
        /// 集餐登车人数
        /// </summary>
        public int Mcount { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public DicItem()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_id">ID</param>
        /// <param name="_name">名称</param>
        public DicItem(int _id, string _name)
        {
            this.ID = _id;
            this.Name = _name;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_id">ID</param>
        /// <param name="_name">名称</param>
        public DicItem(int _id, int _parentid, string _name)
        {
            this.ID = _id;
            this.ParentID = _parentid;
            this.Name = _name;
        }
    }
}
