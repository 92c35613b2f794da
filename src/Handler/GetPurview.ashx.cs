/*
 * Answers JSON requests for permission data, choosing the work by the lowercased "type" query
 * value. Module queries return a DataTable that the GetResource overloads turn into a nested tree:
 * the string overload wraps the whole tree in a root node and writes it, while the int overload
 * recurses over ParentID through one shared DataView. Permission queries instead return their row
 * IDs joined by commas. The org_post case combines both, running two SQL statements in one batch
 * and sending the organization's module tree together with the post's permitted module IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using Utils;
using BizCom;

namespace SiteCore.Handler
{
    public class GetPurview : BaseHandler, IHttpHandler
    {
        /// <summary>
        /// Column read as each tree node's id.
        /// </summary>
        string key = "ID";

        /// <summary>
        /// Node template for string.Format, where angle brackets stand in for JSON braces because
        /// literal braces would be read as format items; they become braces only after the whole
        /// tree has been formatted. Placeholder 0 is the node id, 1 its title, 2 the comma-joined
        /// child nodes.
        /// </summary>
        private static string json = "\"attributes\" : <\"id\" : \"{0}\" >," +
                                        "\"data\" : <\"title\" : \"{1}\"," +
                                        "\"attributes\" : < \"href\" : \"javascript:void(0);\" > >," +
                                        "\"children\" : [{2}]";

        public void ProcessRequest(System.Web.HttpContext context)
        {
            context.Response.ContentType = "application/json";
            if (context.Request.QueryString["type"] != null)
            {
                // Lowercasing lets the case labels match whatever letter case the caller sent.
                string type = context.Request.QueryString["type"].ToLower();
                if (context.Request.QueryString["type"] != null)
                {
                    DataTable dt = null;
                    switch (type)
                    {
                        //系统模块(目录) 所有
                        case "xmodular":
                            dt = XModular.GetModular();
                            GetResource(new DataView(dt), "系统模块");
                            break;
                            //所有模块 系统 
                        case "modular":
                            dt = CeErpModular.GetModular();
                            GetResource(new DataView(dt), "系统模块");
                            break;
                            //某机构 模块 权限
                        case "org_modular":
                            if (UrlParmsCheck("oId"))
                            {
                                string orgID = GetString("oId");
                                dt = CeErpModular.GetOrgModular(orgID);
                                GetResource(new DataView(dt), "系统模块");
                            }
                            break;
                        //某机构 权限
                        case "org_pms":
                            if (UrlParmsCheck("oId"))
                            {
                                string orgID = GetString("oId");
                                // Post ID "0" asks for permissions held by the organization itself
                                // rather than by a post, the same convention the org_post SQL uses
                                // with postID=0.
                                dt = CeErpPermission.GetPermission("0", orgID);
                                IList<string> list = new List<string>();
                                foreach (DataRow dr in dt.Rows)
                                {
                                    // Each row contributes its ID, so three rows with IDs 4, 7 and
                                    // 9 answer "4,7,9".
                                    list.Add(dr["ID"].ToString());
                                }
                                ReturnJsonMsg("success", String.Join(",", list.ToArray()));
                            }
                            else
                            {
                                // When UrlParmsCheck rejects the parameters, the reply is still
                                // success, with an empty ID list.
                                ReturnJsonMsg("success", "");
                            }
                            break;
                        //某岗位 权限
                        case "post_pms":
                            if (UrlParmsCheck("pId,oId"))
                            {
                                string orgID = GetString("oId");
                                string postID = GetString("pId");
                                dt = CeErpPermission.GetPermission(postID, orgID);
                                IList<string> list = new List<string>();
                                foreach (DataRow dr in dt.Rows)
                                {
                                    list.Add(dr["ID"].ToString());
                                }
                                ReturnJsonMsg("success", String.Join(",", list.ToArray()));
                            }
                            else
                            {
                                ReturnJsonMsg("success", "");
                            }
                            break;
                        //人员权限  来自xpermission
                        case "xpms":
                            if (UrlParmsCheck("oId"))
                            {
                                string staffID = GetString("oId");
                                dt = XPermission.GetPermission(staffID);
                                IList<string> list = new List<string>();
                                foreach (DataRow dr in dt.Rows)
                                {
                                    list.Add(dr["ID"].ToString());
                                }
                                ReturnJsonMsg("success", String.Join(",", list.ToArray()));
                            }
                            else
                            {
                                ReturnJsonMsg("success", "");
                            }
                            break;
                        //机构和岗位信息
                        case "org_post":
                            if (UrlParmsCheck("oId,pId"))
                            {
                                string orgID = GetString("oId");
                                string postID = GetString("pId");
                                long orgIdValue, postIdValue;
                                // Only values that parse as long are written into the SQL text
                                // below; if either fails, break leaves the switch and nothing is
                                // written to the response.
                                if (!long.TryParse(orgID, out orgIdValue) || !long.TryParse(postID, out postIdValue))
                                {
                                    break;
                                }
                                //查询机构模块并按order by asc 排序 查询该岗位模块关系
                                StringBuilder strSql2 = new StringBuilder();
                                strSql2.AppendFormat("select * from CE_ErpModular where ID in( select ModularID from ce_erppermission where orgid={0} and postID=0) and isDel=0 order by sort asc ;", orgIdValue);
                                strSql2.AppendFormat("select ModularID as ID from view_erppermission where orgid={0} and postID={1} and isDel=0 ;", orgIdValue, postIdValue);
                                // The batch holds two statements, so the DataSet holds two tables:
                                // Tables[0] has the organization's undeleted modules in sort
                                // order, and Tables[1] has the post's permitted module IDs.
                                DataSet ds = ComBase<CeErpPost>.ExecuteDataset(strSql2.ToString());

                                //机构模块json
                                StringBuilder jsonOrg = new StringBuilder();
                                dt = ds.Tables[0];
                                var orgDV = new DataView(dt);
                                // Same root wrapping as the string overload of GetResource, done
                                // inline so the tree can be embedded in a larger object instead of
                                // being sent alone.
                                var o_field = string.Format(json, "root", "系统模块", GetResource(orgDV, 0)).Replace("<", "{").Replace(">", "}");
                                jsonOrg.Append("\"orgData\":[{" + o_field + ",\"state\":\"open\"}],");

                                //权限数组
                                dt = ds.Tables[1];
                                IList<string> list = new List<string>();
                                foreach (DataRow dr in dt.Rows)
                                {
                                    list.Add(dr["ID"].ToString());
                                }
                                //post json
                                jsonOrg.AppendFormat("\"postData\":\"{0}\"", String.Join(",", list.ToArray()));
                                // The reply has the shape [{"orgData":[{root
                                // node,"state":"open"}],"postData":"4,7,9"}].
                                ReturnSuccess("[{" + jsonOrg.ToString() + "}]");
                            }
                            break;
                    }
                }
            }
        }

        #region 模块树
        private void GetResource(DataView dv, string rootName)
        {
            // An empty or null view writes no response at all.
            if (dv != null && dv.Count > 0)
            {
                var root_field = string.Format(json, "root", rootName, GetResource(dv, 0)).Replace("<", "{").Replace(">", "}");

                CommonHelper.ReturnSuccess("[{" + root_field + ",\"state\":\"open\"}]");
            }
        }
        private string GetResource(DataView dv, int parentID)
        {
            // RowFilter on the shared view selects the rows whose ParentID equals parentID;
            // top-level modules are those with ParentID 0.
            dv.RowFilter = "ParentID=" + parentID.ToString();

            if (dv.Count > 0)
            {
                string sT = "";
                System.Collections.ArrayList list = new System.Collections.ArrayList();
                foreach (DataRowView dr in dv)
                {
                    // The title is JavaScript-escaped, while the id from the key column is
                    // inserted as it stands. Children come from a recursive call on this row's ID,
                    // so rows (ID 1, ParentID 0) and (ID 2, ParentID 1) yield node 1 whose
                    // children hold node 2, whose children are empty.
                    string s = string.Format(json,
                                        dr[key],
                                        HttpUtility.JavaScriptStringEncode(dr["Name"].ToString()),
                                        GetResource(dv, Convert.ToInt32(dr["ID"])));
                    list.Add("{" + s + "}");
                }
                string[] strAry = list.ToArray(typeof(string)) as string[];
                sT = string.Join(",", strAry);
                return sT;
            }
            // A row with no children gives an empty string, so its children array formats as [].
            return "";
        }
        #endregion
    }
}
