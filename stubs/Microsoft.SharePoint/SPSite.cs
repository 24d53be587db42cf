// Stand-in for SharePoint (Microsoft.SharePoint.dll), which cannot be had here: the site, web, user and
// security members the web part calls, read from the site file named by the appSetting "SiteFile".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    internal static class SiteFile
    {
        static string loadedPath; static DateTime loadedTime; static XElement root;

        internal static XElement Root
        {
            get
            {
                string path = ConfigurationManager.AppSettings["SiteFile"] ?? "App_Data/site.xml";
                if (!Path.IsPathRooted(path)) { path = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, path); }
                lock (typeof(SiteFile))
                {
                    DateTime t = File.GetLastWriteTimeUtc(path);
                    if (root == null || path != loadedPath || t != loadedTime) { root = XElement.Load(path); loadedPath = path; loadedTime = t; }
                    return root;
                }
            }
        }

        internal static string Attr(XElement e, string name, string fallback = "")
        {
            XAttribute a = e.Attribute(name);
            return a == null ? fallback : a.Value;
        }
    }

    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // One context a request; the first web of the site file is the current one.
        public static SPContext Current
        {
            get
            {
                // Outside a request this stub still builds a context from the site file, whereas
                // SharePoint's SPContext.Current is null there.
                SPContext c = HttpContext.Current == null ? null : HttpContext.Current.Items["SPContext"] as SPContext;
                if (c != null) { return c; }
                c = new SPContext();
                c.Web = new SPWeb(SiteFile.Root.Elements("web").First());
                c.Site = new SPSite(c.Web.Url);
                if (HttpContext.Current != null) { HttpContext.Current.Items["SPContext"] = c; }
                return c;
            }
        }
    }

    public class SPSite : IDisposable
    {
        readonly string url;

        public SPSite(string requestUrl) { url = requestUrl.TrimEnd('/'); }

        // The web whose URL is the longest prefix of the URL the site was opened with.
        public SPWeb OpenWeb()
        {
            XElement w = SiteFile.Root.Elements("web").Where(e => (url + "/").StartsWith(SiteFile.Attr(e, "url").TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => SiteFile.Attr(e, "url").Length).FirstOrDefault();
            if (w == null) { throw new FileNotFoundException("There is no Web named \"" + url + "\"."); }
            return new SPWeb(w);
        }

        // A web given by its URL relative to the site.
        public SPWeb OpenWeb(string strUrl)
        {
            string root = SiteFile.Attr(SiteFile.Root.Elements("web").First(), "url").TrimEnd('/');
            XElement w = SiteFile.Root.Elements("web").FirstOrDefault(e => SiteFile.Attr(e, "url").TrimEnd('/').Equals(root + "/" + strUrl.Trim('/'), StringComparison.OrdinalIgnoreCase));
            if (w == null) { throw new FileNotFoundException("There is no Web named \"" + strUrl + "\"."); }
            return new SPWeb(w);
        }

        /// <summary>
        /// Does nothing here; SharePoint's SPSite.Dispose releases the site's unmanaged resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        readonly XElement xml;

        internal SPWeb(XElement e)
        {
            xml = e;
            Lists = new SPListCollection(this, e);
            SiteGroups = new SPGroupCollection(e.Elements("group").Select(g => new SPGroup(g)).ToList());
            XElement u = e.Elements("user").FirstOrDefault(x => SiteFile.Attr(x, "id") == SiteFile.Attr(e, "currentUser"));
            if (u != null) { CurrentUser = new SPUser(u); }
        }

        public string Url { get { return SiteFile.Attr(xml, "url").TrimEnd('/'); } }
        public uint Language { get { return uint.Parse(SiteFile.Attr(xml, "language")); } }
        public SPUser CurrentUser { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPGroupCollection SiteGroups { get; private set; }

        internal SPUser GetUser(int id)
        {
            XElement u = xml.Elements("user").FirstOrDefault(x => SiteFile.Attr(x, "id") == id.ToString());
            return u == null ? null : new SPUser(u);
        }

        public bool IsCurrentUserMemberOfGroup(int groupId)
        {
            return CurrentUser != null && SiteGroups.GetByID(groupId).Members.Contains(CurrentUser.ID);
        }

        public void Dispose() { }
    }

    public class SPUser
    {
        internal SPUser(XElement e) { ID = int.Parse(SiteFile.Attr(e, "id")); }
        public int ID { get; private set; }
    }

    public class SPGroup
    {
        internal SPGroup(XElement e)
        {
            ID = int.Parse(SiteFile.Attr(e, "id"));
            Members = SiteFile.Attr(e, "members").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }
        public int ID { get; private set; }
        internal List<int> Members { get; private set; }
    }

    public class SPGroupCollection
    {
        readonly List<SPGroup> groups;
        internal SPGroupCollection(List<SPGroup> g) { groups = g; }

        public SPGroup GetByID(int id)
        {
            SPGroup g = groups.FirstOrDefault(x => x.ID == id);
            if (g == null) { throw new SPException("Group cannot be found."); }
            return g;
        }
    }

    // "3;#Alice;#5;#Members": users and groups by lookup id.
    public class SPFieldUserValue
    {
        readonly string lookupValue;
        internal SPFieldUserValue(SPWeb web, int id, string value) { LookupId = id; lookupValue = value; User = web.GetUser(id); }
        public int LookupId { get; private set; }
        public SPUser User { get; private set; }
        public override string ToString() { return LookupId + ";#" + lookupValue; }
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            string[] bits = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < bits.Length; i += 2) { Add(new SPFieldUserValue(web, int.Parse(bits[i]), bits[i + 1])); }
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// Runs the delegate directly under the caller's identity, whereas SharePoint runs it as
        /// the application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }
}
