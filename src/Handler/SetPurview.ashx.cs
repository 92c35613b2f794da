/*
 * Saves permission settings posted from a form and answers with a JSON success or error message.
 * The type field chooses which store is written, and setid names whose settings change. After the
 * pms and postrights saves, the cached permissions for setid are dropped so that the new settings
 * take effect.
 */
using System;
using System.Web;
using Utils;
using Newtonsoft.Json.Linq;
using BizCom;
using SQLData;
namespace SiteCore.Handler
{
    /// <summary>
    /// SetPurview 的摘要说明
    /// </summary>
    public class SetPurview : BaseHandler, IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // All three fields, type, setid and v, must be posted; if any is missing, the generic
            // error reply is sent.
            if (context.Request.Form["type"] != null && context.Request.Form["setid"] != null && context.Request.Form["v"] != null)
            {
                string type = context.Request.Form["type"].Trim().ToLower();
                // setid and v are lowercased as well as trimmed, so mixed-case values are saved in
                // lower case.
                string setid = context.Request.Form["setid"].Trim().ToLower();
                string v = context.Request.Form["v"].Trim().ToLower();
                try
                {
                    // A type other than the three cases below writes no reply at all.
                    switch (type)
                    {
                        case "pms":
                            XPermission.SavePermission(setid, "0", v);
                            WebUser.RemovePermissionCache(setid);
                            CommonHelper.ReturnJsonMsg("success", "保存成功");
                            break;
                        case "orgrights":
                            CeErpPermission.SaveOrgPermission(setid, v);
                            CommonHelper.ReturnJsonMsg("success", "保存成功");
                            break;
                        case "postrights":
                            // oId is read as posted, with no trimming or lowercasing, unlike the
                            // other three fields.
                            string oId = context.Request.Form["oId"].ToString();
                            CeErpPermission.SavePostPermission(setid, oId, v);
                            WebUser.RemovePermissionCache(setid);
                            CommonHelper.ReturnJsonMsg("success", "保存成功");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in a save is logged with its message and reported to the caller
                    // only as the generic error.
                    XLog.SaveLog(0, "SetPurview:" + ex.Message);
                    CommonHelper.ReturnJsonMsg("error", "服务器错误");
                }
            }
            else
            {
                CommonHelper.ReturnJsonMsg("error", "服务器错误");
            }
        }
    }
}
