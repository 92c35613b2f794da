/*
 * Maps three tables through Castle ActiveRecord: users, posts, and the link row that places a user
 * in an organisation and a post. Lookups go through the ComBase finders. GetByUserId builds a
 * user's link row together with its post in two queries, and WebUser uses it when it loads the
 * logged-in user.
 */
using Castle.ActiveRecord;

namespace BizCom
{
    /// <summary>
    /// 用户 (表 CE_ErpUser)
    /// </summary>
    [ActiveRecord("CE_ErpUser")]
    public class CeErpUser : ComBase<CeErpUser>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("UserName")]
        public string UserName { get; set; }
        [Property("Name")]
        public string Name { get; set; }
        [Property("State")]
        public int State { get; set; }
        [Property("pemVend")]
        public string pemVend { get; set; }
        [Property("pemShop")]
        public string pemShop { get; set; }
        [Property("pemDesign")]
        public string pemDesign { get; set; }
        [Property("pemExpress")]
        public string pemExpress { get; set; }
        [Property("pemLogistics")]
        public string pemLogistics { get; set; }
        [Property("ManageOrgIds")]
        public string ManageOrgIds { get; set; }
        /// <summary>1: 在岗</summary>
        [Property("OnDuty")]
        public int OnDuty { get; set; }

        /// <summary>人员信息 (在岗等), 与用户同表</summary>
        [Newtonsoft.Json.JsonIgnore]
        public CeErpUser Person
        {
            // Returns the same object, so a serializer walking it would loop forever; the
            // JsonIgnore above keeps it out of JSON output.
            get { return this; }
        }

        public static CeErpUser GetByUserName(string userName)
        {
            // Null when no row matches; with duplicate user names, the first row the database
            // returns wins.
            return FindFirst(NHibernate.Criterion.Restrictions.Eq("UserName", userName));
        }
    }

    /// <summary>
    /// 岗位 (表 CE_ErpPost)
    /// </summary>
    [ActiveRecord("CE_ErpPost")]
    public class CeErpPost : ComBase<CeErpPost>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("Name")]
        public string Name { get; set; }
        [Property("Code")]
        public string Code { get; set; }
        [Property("OrgID")]
        public int OrgID { get; set; }
    }

    /// <summary>
    /// 用户所在机构与岗位 (表 CE_ErpUserPost)
    /// </summary>
    [ActiveRecord("CE_ErpUserPost")]
    public class CeErpUserPost : ComBase<CeErpUserPost>
    {
        [PrimaryKey(PrimaryKeyType.Identity, "ID")]
        public int ID { get; set; }
        [Property("UserID")]
        public int UserID { get; set; }
        [Property("PostID")]
        public int PostID { get; set; }
        [Property("OrgID")]
        public int OrgID { get; set; }

        /// <summary>
        /// Has no mapping attribute, so it is not loaded from the table and is filled only by
        /// GetByUserId.
        /// </summary>
        public CeErpPost Post { get; set; }

        public static CeErpUserPost GetByUserId(int userId)
        {
            // Takes only the first link row for the user, so a user in several posts yields just
            // one of them.
            CeErpUserPost up = FindFirst(NHibernate.Criterion.Restrictions.Eq("UserID", userId));
            // The post is fetched by key in a second query; if that post row is gone, Post stays
            // null.
            if (up != null) up.Post = CeErpPost.Get(up.PostID);
            return up;
        }
    }
}
