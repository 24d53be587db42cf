// Stand-in for SharePoint (Microsoft.SharePoint.dll), which cannot be had here: the farm, the utilities
// and the filter connection types that the web part calls.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    // The farm of the site file's <farm id servers version> element.
    public class SPFarm
    {
        readonly XElement xml;
        SPFarm(XElement e) { xml = e; }

        public static SPFarm Local { get { XElement f = SiteFile.Root.Element("farm"); return f == null ? null : new SPFarm(f); } }
        public Guid Id { get { return new Guid(SiteFile.Attr(xml, "id")); } }
        public ReadOnlyCollection<string> Servers { get { return Enumerable.Range(1, int.Parse(SiteFile.Attr(xml, "servers"))).Select(i => "server" + i).ToList().AsReadOnly(); } }
        public Version BuildVersion { get { return new Version(SiteFile.Attr(xml, "version")); } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue) { return dtValue.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }
    }

    public static class SPHttpUtility
    {
        public static string HtmlEncode(string s) { return HttpUtility.HtmlEncode(s); }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    [Flags]
    public enum ConsumerParameterCapabilities { SupportsMultipleValues = 2, SupportsAllValue = 4, SupportsEmptyValue = 8 }

    // A parameter the consumer offers its provider; no provider here reads it.
    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities) { }
    }

    // What a filter provider web part hands its consumers.
    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }
}

namespace Microsoft.SharePoint.WebControls
{
    // The web part imports this namespace; nothing of it is called.
    internal static class NamespaceMarker { }
}
