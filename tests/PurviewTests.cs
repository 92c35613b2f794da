/*
 * Exercises GetPurview.ashx and SetPurview.ashx on the running site, plus the st.ashx clock
 * answer. Each test inserts its module rows straight into the database through Site. It then reads
 * them back over HTTP, either as JSON trees or as comma-separated id lists. Modular creates the
 * rows, Nodes flattens a returned tree, and Form builds the post body that SetPurview.ashx takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class PurviewTests
    {
        /// <summary>
        /// Inserts one module row and returns its new ID through Site.Id's "returning ID"; parent 0
        /// is how these tests make a top-level module.
        /// </summary>
        private static int Modular(string table, string name, int parent)
        {
            return Site.Id(string.Format("insert into {0}(Name,ParentID) values('{1}',{2})", table, name, parent));
        }

        /// <summary>
        /// Yields every descendant of tree depth-first, each node before its own children; the root
        /// passed in is never yielded.
        /// </summary>
        private static IEnumerable<JToken> Nodes(JToken tree)
        {
            foreach (var n in tree["children"]) { yield return n; foreach (var c in Nodes(n)) yield return c; }
        }

        [Fact]
        public void ServerTime()
        {
            string text = Site.Anonymous().Text("st.ashx");
            var t = DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The answer must parse in exactly that format, and the clocks of the test host and
            // the site may differ by under two minutes either way.
            Assert.True(Math.Abs((DateTime.Now - t).TotalMinutes) < 2);
        }

        [Fact]
        public void ModuleTreesNestChildrenUnderParents()
        {
            int top = Modular("CE_ErpModular", "订单", 0), child = Modular("CE_ErpModular", "待发货", top);
            Modular("X_Modular", "系统设置", 0);
            // The org id is derived from the new module id, so it is fresh on each run; only top
            // is granted to it.
            int org = top + 100000;
            Site.Exec("insert into ce_erppermission(OrgID,PostID,ModularID) values(" + org + ",0," + top + ")");

            var tree = Site.Anonymous().Json("GetPurview.ashx?type=modular")[0];
            Assert.Equal("系统模块", (string)tree["data"]["title"]);
            var topNode = tree["children"].Single(n => (int)n["attributes"]["id"] == top);
            // Single fails unless top appears once among the root's children and child is its one
            // and only child.
            Assert.Equal(child, (int)topNode["children"].Single()["attributes"]["id"]);

            var xtree = Site.Anonymous().Json("GetPurview.ashx?type=xmodular")[0];
            Assert.Contains(Nodes(xtree), n => (string)n["data"]["title"] == "系统设置");

            var orgTree = Site.Anonymous().Json("GetPurview.ashx?type=org_modular&oId=" + org)[0];
            // Nodes leaves out the root, so this says the org tree holds top alone; child was
            // never granted and must not appear.
            Assert.Equal(new[] { top }, Nodes(orgTree).Select(n => (int)n["attributes"]["id"]));
        }

        [Fact]
        public void SavedPermissionsAreReadBack()
        {
            var client = Site.Anonymous();
            int a = Modular("CE_ErpModular", "A", 0), b = Modular("CE_ErpModular", "B", 0);
            string ids = a + "," + b;
            int org = a + 100000, post = a + 100001, staff = a + 100002;

            Assert.Equal("success", (string)client.Json("SetPurview.ashx", Form("orgrights", org, ids))["type"]);
            Assert.Equal(ids, (string)client.Json("GetPurview.ashx?type=org_pms&oId=" + org)["msg"]);

            var form = Form("postrights", post, b.ToString());
            form["oId"] = org.ToString();
            client.Json("SetPurview.ashx", form);
            Assert.Equal(b.ToString(), (string)client.Json("GetPurview.ashx?type=post_pms&pId=" + post + "&oId=" + org)["msg"]);

            client.Json("SetPurview.ashx", Form("pms", staff, ids));
            Assert.Equal(ids, (string)client.Json("GetPurview.ashx?type=xpms&oId=" + staff)["msg"]);

            var orgPost = client.Json("GetPurview.ashx?type=org_post&oId=" + org + "&pId=" + post)[0];
            Assert.Equal(b.ToString(), (string)orgPost["postData"]);
            // With a and b granted to the org, the first orgData node has exactly two children.
            Assert.Equal(2, orgPost["orgData"][0]["children"].Count());

            // saving again replaces the list
            client.Json("SetPurview.ashx", Form("orgrights", org, a.ToString()));
            Assert.Equal(a.ToString(), (string)client.Json("GetPurview.ashx?type=org_pms&oId=" + org)["msg"]);
        }

        [Fact]
        public void MissingParametersAnswerEmptyOrError()
        {
            var client = Site.Anonymous();
            // Without oId the list comes back empty, and a non-numeric oId gives an empty body. A
            // form missing setid and v, or one with a non-numeric id in v, answers "error".
            Assert.Equal("", (string)client.Json("GetPurview.ashx?type=org_pms")["msg"]);
            Assert.Equal("", client.Text("GetPurview.ashx?type=org_post&oId=x&pId=1"));
            Assert.Equal("error", (string)client.Json("SetPurview.ashx", new Dictionary<string, string> { { "type", "pms" } })["type"]);
            Assert.Equal("error", (string)client.Json("SetPurview.ashx", Form("pms", 0, "1,x"))["type"]);
        }

        private static Dictionary<string, string> Form(string type, int setid, string v)
        {
            return new Dictionary<string, string> { { "type", type }, { "setid", setid.ToString() }, { "v", v } };
        }
    }
}
