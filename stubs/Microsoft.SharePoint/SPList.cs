// Stand-in for SharePoint (Microsoft.SharePoint.dll), which cannot be had here: lists, views, fields and
// items of the site file, and GetItems with the CAML elements the web part's own queries use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFieldType { Text, Note, DateTime, Counter, Choice, Lookup, Boolean, Number, URL, Calculated, User, Recurrence, AllDayEvent }

    public class SPListCollection
    {
        readonly SPWeb web; readonly XElement xml;
        internal SPListCollection(SPWeb w, XElement e) { web = w; xml = e; }

        public SPList this[string strListName]
        {
            get
            {
                XElement l = xml.Elements("list").FirstOrDefault(e => SiteFile.Attr(e, "title") == strListName);
                if (l == null) { throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + web.Url + "'."); }
                return new SPList(web, l);
            }
        }
    }

    public class SPList
    {
        readonly XElement xml;

        internal SPList(SPWeb web, XElement e)
        {
            xml = e; ParentWeb = web;
            Fields = new SPFieldCollection(e.Elements("field").Select(f => new SPField(f)).ToList());
            Views = new SPViewCollection(e.Elements("view").Select(v => new SPView(this, v)).ToList());
        }

        public SPWeb ParentWeb { get; private set; }
        public string Title { get { return SiteFile.Attr(xml, "title"); } }
        public Guid ID { get { return new Guid(SiteFile.Attr(xml, "id")); } }
        public SPFieldCollection Fields { get; private set; }
        public SPViewCollection Views { get; private set; }
        public SPView DefaultView { get { return Views.Default; } }
        internal string RootUrl { get { return new Uri(ParentWeb.Url).AbsolutePath.TrimEnd('/') + "/" + SiteFile.Attr(xml, "url"); } }
        public string DefaultViewUrl { get { return DefaultView.Url; } }
        public string DefaultDisplayFormUrl { get { return RootUrl + "/DispForm.aspx"; } }
        public string DefaultEditFormUrl { get { return RootUrl + "/EditForm.aspx"; } }
        public string DefaultNewFormUrl { get { return RootUrl + "/NewForm.aspx"; } }

        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement where = string.IsNullOrEmpty(query.Query) ? null : XElement.Parse("<Query>" + query.Query + "</Query>").Element("Where");
            // Only the Where element of the query is read here, and items come in the site file's
            // order; SharePoint also applies an OrderBy given in the query.
            List<SPListItem> items = xml.Elements("item").Select(i => new SPListItem(this, i)).Where(i => where == null || Caml.Match(where, i)).ToList();
            return new SPListItemCollection(items);
        }
    }

    public class SPViewCollection
    {
        readonly List<SPView> views;
        internal SPViewCollection(List<SPView> v) { views = v; }
        internal SPView Default { get { return views.FirstOrDefault(v => SiteFile.Attr(v.Xml, "default") == "TRUE") ?? views.First(); } }

        public SPView this[string strTitle]
        {
            get
            {
                SPView v = views.FirstOrDefault(x => x.Title == strTitle);
                if (v == null) { throw new ArgumentException("The view '" + strTitle + "' does not exist."); }
                return v;
            }
        }
    }

    public class SPView
    {
        internal readonly XElement Xml;
        readonly SPList list;
        internal SPView(SPList l, XElement e) { list = l; Xml = e; }

        public string Title { get { return SiteFile.Attr(Xml, "title"); } }
        public string Url { get { return list.RootUrl + "/" + SiteFile.Attr(Xml, "url"); } }
        // The view's CAML, "<Where>…</Where>" or empty.
        public string Query { get { XElement w = Xml.Element("Where"); return w == null ? "" : w.ToString(SaveOptions.DisableFormatting); } }
        /// <summary>
        /// Gives the field names as strings in this stub, whereas SharePoint returns an
        /// SPViewFieldCollection.
        /// </summary>
        public IEnumerable ViewFields { get { return SiteFile.Attr(Xml, "fields").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); } }
    }

    public class SPField
    {
        internal SPField(XElement e)
        {
            InternalName = SiteFile.Attr(e, "name"); Title = SiteFile.Attr(e, "title", InternalName);
            Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), SiteFile.Attr(e, "type", "Text"));
            Hidden = SiteFile.Attr(e, "hidden") == "TRUE"; ReadOnlyField = SiteFile.Attr(e, "readonly") == "TRUE";
        }

        public string InternalName { get; private set; }
        public string Title { get; private set; }
        public SPFieldType Type { get; private set; }
        public bool Hidden { get; private set; }
        public bool ReadOnlyField { get; private set; }
        public Type FieldValueType { get { return Parse("").GetType(); } }
        public override string ToString() { return Title; }

        // Values come typed as SharePoint gives them; lookups and users stay "id;#value" strings.
        internal object Parse(string s)
        {
            switch (Type)
            {
                case SPFieldType.DateTime: return s == "" ? DateTime.MinValue : DateTime.Parse(s, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean: case SPFieldType.AllDayEvent: case SPFieldType.Recurrence: return s == "1" || s.ToLower() == "true";
                case SPFieldType.Counter: return s == "" ? 0 : int.Parse(s);
                case SPFieldType.Number: return s == "" ? 0.0 : double.Parse(s, CultureInfo.InvariantCulture);
                default: return s;
            }
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        readonly List<SPField> fields;
        internal SPFieldCollection(List<SPField> f) { fields = f; }

        public IEnumerator GetEnumerator() { return fields.GetEnumerator(); }
        public bool ContainsField(string fieldName) { return fields.Any(f => f.InternalName == fieldName || f.Title == fieldName); }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField f = fields.FirstOrDefault(x => x.InternalName == strName);
            if (f == null) { throw new ArgumentException("Field '" + strName + "' does not exist."); }
            return f;
        }

        public SPField GetField(string strName)
        {
            return fields.FirstOrDefault(x => x.InternalName == strName) ?? fields.FirstOrDefault(x => x.Title == strName) ?? GetFieldByInternalName(strName);
        }
    }

    public class SPListItem
    {
        readonly XElement xml; readonly SPList list;
        internal SPListItem(SPList l, XElement e) { list = l; xml = e; }

        public int ID { get { return int.Parse(SiteFile.Attr(xml, "ID")); } }
        public SPFieldCollection Fields { get { return list.Fields; } }
        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection(list.ParentWeb.Url + "/" + SiteFile.Attr(xml.Parent, "url") + "/Attachments/" + ID + "/", xml.Elements("attachment").Select(a => SiteFile.Attr(a, "name"))); }
        }

        // By internal name or title; null where the item holds no value, an error for a field the list lacks.
        public object this[string fieldName]
        {
            get
            {
                if (fieldName == "ID") { return ID; }
                SPField f = list.Fields.GetField(fieldName);
                XAttribute a = xml.Attribute(f.InternalName);
                return a == null ? null : f.Parse(a.Value);
            }
        }
    }

    public class SPAttachmentCollection : IEnumerable
    {
        readonly List<string> names;
        internal SPAttachmentCollection(string prefix, IEnumerable<string> n) { UrlPrefix = prefix; names = n.ToList(); }
        public string UrlPrefix { get; private set; }
        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly List<SPListItem> items;
        internal SPListItemCollection(List<SPListItem> i) { items = i; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    // Evaluates And, Or, Eq, Geq, Leq, Lt and Gt on Text (ignoring case), Integer (with <UserID/>), lookup ids and
    // DateTime (date only unless IncludeTimeValue='TRUE').
    internal static class Caml
    {
        internal static bool Match(XElement e, SPListItem item)
        {
            switch (e.Name.LocalName)
            {
                case "Where": case "And": return e.Elements().All(x => Match(x, item));
                case "Or": return e.Elements().Any(x => Match(x, item));
            }
            XElement fieldRef = e.Element("FieldRef"), value = e.Element("Value");
            object v = item[SiteFile.Attr(fieldRef, "Name")];
            if (v == null) { return false; }
            int c;
            string type = SiteFile.Attr(value, "Type"), s = v.ToString();
            if (SiteFile.Attr(fieldRef, "LookupId").ToUpper() == "TRUE" || (type == "Integer" && s.Contains(";#"))) { s = s.Substring(0, Math.Max(s.IndexOf(";#"), 0)); }
            else if (s.Contains(";#")) { s = s.Substring(s.IndexOf(";#") + 2); }
            if (type == "DateTime")
            {
                DateTime a = Convert.ToDateTime(v), b = DateTime.Parse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                if (SiteFile.Attr(value, "IncludeTimeValue").ToUpper() != "TRUE") { a = a.Date; b = b.Date; }
                c = a.CompareTo(b);
            }
            else if (type == "Integer")
            {
                XElement uid = value.Element("UserID");
                c = int.Parse(s).CompareTo(uid != null ? (SPContext.Current.Web.CurrentUser == null ? -1 : SPContext.Current.Web.CurrentUser.ID) : int.Parse(value.Value));
            }
            else { c = string.Compare(s, value.Value, StringComparison.OrdinalIgnoreCase); }
            switch (e.Name.LocalName)
            {
                case "Eq": return c == 0;
                case "Geq": return c >= 0;
                case "Leq": return c <= 0;
                case "Lt": return c < 0;
                case "Gt": return c > 0;
                // Any other element, such as Neq, IsNull, BeginsWith or Contains, throws in this
                // stub, whereas SharePoint evaluates them.
                default: throw new NotSupportedException("CAML element " + e.Name.LocalName);
            }
        }
    }
}
