/*
 * Hosts ASP.NET in this process so tests can render the calendar page and post back to it. The
 * first use of Instance copies the built assemblies, web.config and site.xml into a fresh
 * temporary folder and starts an application domain rooted there. Page writes a variant of
 * Default.aspx into that folder, and Get or Response.Post sends requests through Process, which
 * runs them in HttpRuntime and waits for the request to end. The collected status, headers, body
 * and cookie come back as a serializable Response, whose helpers read headers, form fields and
 * calendar cells. The assembly attribute makes tests run one at a time, since they all share one
 * host and one folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AEColorCalendarWebpart.Tests
{
    // Serves the example's page from a test folder in this process, as the host page joins the web
    // part: the web part's tag is given by each test, the site file is the tests' own.
    public sealed class PageHost : MarshalByRefObject
    {
        /// <summary>
        /// A GUID makes the folder new for each test run, so the copies in Instance never meet
        /// files left by an earlier run.
        /// </summary>
        public static readonly string AppDir = Path.Combine(Path.GetTempPath(), "aecc-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// CodeBase gives the assembly's original location, where the build output with
        /// Default.aspx, web.config and site.xml sits.
        /// </summary>
        static readonly string here = Path.GetDirectoryName(new Uri(typeof(PageHost).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// Cached proxy to the object living in the hosted application domain.
        /// </summary>
        static PageHost host;

        public static PageHost Instance
        {
            get
            {
                // Later calls reuse the host, so the folder is built and the domain created only
                // once per process.
                if (host != null) { return host; }
                Directory.CreateDirectory(Path.Combine(AppDir, "bin"));
                Directory.CreateDirectory(Path.Combine(AppDir, "App_Data"));
                Directory.CreateDirectory(Path.Combine(AppDir, "_layouts"));
                // CreateApplicationHost loads the PageHost type in the new domain from the
                // application's bin folder, so the test assembly itself must be copied there along
                // with the web part and SharePoint assemblies.
                foreach (string dll in new[] { "AEColorCalendarWebpart.dll", "Microsoft.SharePoint.dll", "AEColorCalendarWebpart.Tests.dll" })
                {
                    File.Copy(Path.Combine(here, dll), Path.Combine(AppDir, "bin", dll));
                }
                File.Copy(Path.Combine(here, "web.config"), Path.Combine(AppDir, "web.config"));
                File.Copy(Path.Combine(here, "site.xml"), Path.Combine(AppDir, "App_Data", "site.xml"));
                // Returns a remoting proxy, because PageHost derives from MarshalByRefObject and
                // runs in the new domain.
                host = (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", AppDir);
                return host;
            }
        }

        // A page holding the web part with these tag attributes; its URL.
        public static string Page(string name, string attributes)
        {
            // Reading Instance forces the folder to be created first; the getter never returns
            // null, so dir is always AppDir.
            string aspx = File.ReadAllText(Path.Combine(here, "Default.aspx")), dir = Instance == null ? "" : AppDir;
            // Swaps the self-closing cal tag for one carrying the given attributes; each "$" is
            // doubled so Regex.Replace writes it literally instead of reading it as a group
            // reference.
            aspx = Regex.Replace(aspx, "<ae:AEColorCalendar ID=\"cal\" runat=\"server\"[^>]*/>", "<ae:AEColorCalendar ID=\"cal\" runat=\"server\" " + attributes.Replace("$", "$$") + " />");
            // An existing page of the same name is overwritten, and the bare file name serves as
            // the request path.
            File.WriteAllText(Path.Combine(dir, name + ".aspx"), aspx);
            return name + ".aspx";
        }

        public static Response Get(string url, string cookie = null) { return Instance.Process("GET", url, null, cookie); }

        /// <summary>
        /// A null lease keeps the remoting proxy alive for the whole run; an expired lease would
        /// make later calls fail.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        public Response Process(string verb, string url, string body, string cookie)
        {
            string[] parts = url.Split(new[] { '?' }, 2);
            StringWriter output = new StringWriter();
            Request wr = new Request(parts[0], parts.Length > 1 ? parts[1] : "", output, verb, body, cookie);
            HttpRuntime.ProcessRequest(wr);
            // Waits at most 60 seconds for EndOfRequest; after a timeout the response is built
            // from whatever had been written.
            wr.Done.WaitOne(60000);
            output.Flush();
            // Keeps the cookie that was sent when the response sets none, so chained Post calls
            // carry the same session.
            return new Response { Url = url, Status = wr.Status, Headers = wr.Headers.ToArray(), Body = output.ToString(), Cookie = wr.Cookie ?? cookie };
        }

        /// <summary>
        /// Adds a verb, a form body and a cookie header to SimpleWorkerRequest, and records the
        /// status and headers it sends back.
        /// </summary>
        class Request : SimpleWorkerRequest
        {
            readonly string verb, body, cookie;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly List<string> Headers = new List<string>();
            public int Status = 200;
            public string Cookie;

            public Request(string page, string query, TextWriter output, string verb, string body, string cookie) : base(page, query, output)
            {
                this.verb = verb; this.body = body; this.cookie = cookie;
            }

            public override string GetHttpVerbName() { return verb; }
            public override string GetKnownRequestHeader(int index)
            {
                // A body makes HttpRuntime read the request as a URL-encoded form whose length is
                // the body's UTF-8 byte count.
                if (index == HeaderContentType && body != null) { return "application/x-www-form-urlencoded"; }
                if (index == HeaderContentLength && body != null) { return Encoding.UTF8.GetByteCount(body).ToString(); }
                if (index == HeaderCookie) { return cookie; }
                return base.GetKnownRequestHeader(index);
            }
            public override byte[] GetPreloadedEntityBody() { return body == null ? null : Encoding.UTF8.GetBytes(body); }
            public override int GetPreloadedEntityBodyLength() { return body == null ? 0 : Encoding.UTF8.GetByteCount(body); }
            public override int GetTotalEntityBodyLength() { return GetPreloadedEntityBodyLength(); }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            /// <summary>
            /// Only the code is kept; the description is dropped.
            /// </summary>
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            /// <summary>
            /// Known headers go through the same path by name, so every response header ends up in
            /// one list.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
            public override void SendUnknownResponseHeader(string name, string value)
            {
                Headers.Add(name + ": " + value);
                // Keeps only the name=value pair before the first ';'; a later Set-Cookie replaces
                // an earlier one.
                if (name == "Set-Cookie") { Cookie = value.Split(';')[0]; }
            }
            /// <summary>
            /// Wakes Process, which waits on Done.
            /// </summary>
            public override void EndOfRequest() { base.EndOfRequest(); Done.Set(); }
        }
    }

    /// <summary>
    /// Serializable so it is copied by value from the hosted domain back to the test's domain.
    /// </summary>
    [Serializable]
    public class Response
    {
        public string Url, Body, Cookie;
        public int Status;
        public string[] Headers;

        public string Header(string name)
        {
            // Case-insensitive match on the first header with that name; for "Content-Type:
            // text/html", Header("content-type") returns "text/html".
            foreach (string h in Headers) { if (h.StartsWith(name + ": ", StringComparison.OrdinalIgnoreCase)) { return h.Substring(name.Length + 2); } }
            return null;
        }

        public string Field(string name)
        {
            // Only finds tags whose name attribute comes before value; gives "" when the field is
            // absent.
            Match m = Regex.Match(Body, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : "";
        }

        // A postback of the page's form with its hidden fields, as __doPostBack or a button sends it.
        public Response Post(string target, string argument, params string[] fields)
        {
            StringBuilder body = new StringBuilder();
            // Name/value pairs in turn, carrying view state, event validation and the current-date
            // box so the page restores its state; extra fields must be pairs too, or all[i + 1]
            // runs past the end.
            List<string> all = new List<string> { "__EVENTTARGET", target, "__EVENTARGUMENT", argument, "__VIEWSTATE", Field("__VIEWSTATE"),
                "__EVENTVALIDATION", Field("__EVENTVALIDATION"), "cal$tboxCurDate", Field("cal$tboxCurDate") };
            all.AddRange(fields);
            for (int i = 0; i < all.Count; i += 2) { body.Append((i > 0 ? "&" : "") + HttpUtility.UrlEncode(all[i]) + "=" + HttpUtility.UrlEncode(all[i + 1])); }
            return PageHost.Instance.Process("POST", Url, body.ToString(), Cookie);
        }

        // The calendar's visible cells (hidden ones are not rendered), each its inner HTML.
        public List<string> Cells()
        {
            List<string> cells = new List<string>();
            // Cells are recognised by padding-left:0px in their tag; the lazy match with
            // Singleline stops each at its first </td>.
            foreach (Match m in Regex.Matches(Body, "<td[^>]*padding-left:0px[^>]*>(.*?)</td>", RegexOptions.Singleline)) { cells.Add(m.Groups[1].Value); }
            return cells;
        }

        // The cell of a day of the month shown (the days before its 1st belong to the month before).
        public string Day(int day)
        {
            bool started = false;
            foreach (string c in Cells())
            {
                // The day number is the digits inside the AECCdaystyle element, or "" when a cell
                // has none.
                string number = Regex.Match(c, "AECCdaystyle[^>]*>(\\d+)<").Groups[1].Value;
                // Cells before the first "1" are the previous month's, so in a grid opening on Feb
                // 26..28, Day(28) skips Feb 28 and returns March 28.
                started |= number == "1";
                if (started && number == day.ToString()) { return c; }
            }
            return null;
        }
    }
}
