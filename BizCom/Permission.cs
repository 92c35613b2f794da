/*
 * Reads and replaces module permissions stored as (owner, post, module) rows. Staff grants live in
 * X_Permission with PostID 0, organisation grants in ce_erppermission with PostID 0, and post
 * grants in ce_erppermission under the post's ID. Each save deletes the owner's existing rows and
 * inserts the new list in one SQL batch, so the saved list fully replaces the old one.
 */
using System;
using System.Data;
using System.Text;

namespace BizCom
{
    /// <summary>
    /// 系统模块 (表 X_Modular)
    /// </summary>
    public class XModular
    {
        public static DataTable GetModular()
        {
            return ComBase<CeErpPost>.ExecuteDataset("select ID,Name,ParentID from X_Modular where isDel=0 order by Sort asc").Tables[0];
        }
    }

    /// <summary>
    /// 人员权限 (表 X_Permission)
    /// </summary>
    public class XPermission
    {
        public static DataTable GetPermission(string staffId)
        {
            // Only staff-level rows (PostID 0) are read; a non-numeric staffId throws before any
            // query runs.
            return ComBase<CeErpPost>.ExecuteDataset(string.Format("select ModularID as ID from X_Permission where StaffID={0} and PostID=0", Convert.ToInt32(staffId))).Tables[0];
        }

        public static void SavePermission(string staffId, string postId, string ids)
        {
            int staff = Convert.ToInt32(staffId), post = Convert.ToInt32(postId);
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("delete from X_Permission where StaffID={0} and PostID={1};", staff, post);
            // Empty entries are dropped, so "3,,5" inserts modules 3 and 5, and an empty ids
            // string leaves only the delete, which clears every grant.
            foreach (string id in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                sql.AppendFormat("insert into X_Permission(StaffID,PostID,ModularID) values({0},{1},{2});", staff, post, Convert.ToInt32(id));
            // The whole batch is built before it runs, so a non-numeric entry in ids throws
            // FormatException before anything is deleted.
            ComBase<CeErpPost>.ExecuteNonQuery(sql.ToString());
        }
    }

    /// <summary>
    /// 模块 (表 CE_ErpModular)
    /// </summary>
    public class CeErpModular
    {
        public static DataTable GetModular()
        {
            return ComBase<CeErpPost>.ExecuteDataset("select ID,Name,ParentID from CE_ErpModular where isDel=0 order by sort asc").Tables[0];
        }

        public static DataTable GetOrgModular(string orgId)
        {
            // Returns only the live modules that the organisation holds at post 0.
            return ComBase<CeErpPost>.ExecuteDataset(string.Format("select ID,Name,ParentID from CE_ErpModular where ID in(select ModularID from ce_erppermission where orgid={0} and postID=0) and isDel=0 order by sort asc", Convert.ToInt32(orgId))).Tables[0];
        }
    }

    /// <summary>
    /// 机构(岗位0)与岗位的模块权限 (表 ce_erppermission)
    /// </summary>
    public class CeErpPermission
    {
        public static DataTable GetPermission(string postId, string orgId)
        {
            // Reads through the view rather than the table and filters on isDel there.
            return ComBase<CeErpPost>.ExecuteDataset(string.Format("select ModularID as ID from view_erppermission where orgid={0} and postID={1} and isDel=0", Convert.ToInt32(orgId), Convert.ToInt32(postId))).Tables[0];
        }

        public static void SaveOrgPermission(string orgId, string ids)
        {
            // Organisation grants are post-level grants stored under post ID 0.
            SavePostPermission("0", orgId, ids);
        }

        public static void SavePostPermission(string postId, string orgId, string ids)
        {
            int org = Convert.ToInt32(orgId), post = Convert.ToInt32(postId);
            StringBuilder sql = new StringBuilder();
            sql.AppendFormat("delete from ce_erppermission where orgid={0} and postID={1};", org, post);
            foreach (string id in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                sql.AppendFormat("insert into ce_erppermission(OrgID,PostID,ModularID) values({0},{1},{2});", org, post, Convert.ToInt32(id));
            ComBase<CeErpPost>.ExecuteNonQuery(sql.ToString());
        }
    }
}
