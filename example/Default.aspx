<%@ Page Language="C#" %>
<%@ Register Assembly="AEColorCalendarWebpart" Namespace="AEColorCalendarWebpart" TagPrefix="ae" %>
<%@ Import Namespace="System.Collections.ObjectModel" %>
<%@ Import Namespace="System.ComponentModel" %>
<%@ Import Namespace="System.Globalization" %>
<%@ Import Namespace="System.IO" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Import Namespace="Microsoft.SharePoint.WebPartPages" %>
<script runat="server">
    // The example plays the SharePoint page: it does the host's part that Mono's System.Web lacks
    // (no WebPartManager, connections or EditorZone), and nothing more.

    // ?filter=Column:Value1|Value2 connects this filter provider.
    class FilterProvider : IFilterValues
    {
        public string ParameterName { get; set; }
        public ReadOnlyCollection<string> ParameterValues { get; set; }
        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters) { }
    }

    // ?date=yyyy-mm-dd connects this field provider.
    class FieldProvider : IWebPartField
    {
        public string Value;
        public PropertyDescriptor Schema { get { return null; } }
        public void GetFieldValue(FieldCallback callback) { callback(Value); }
    }

    EditorPart editor;

    // As SharePoint's personalisation would, the page keeps the web part's InstallDate and LicenseKey
    // between visits: one "Name=Value" line each in App_Data/<page file name>.personalization.
    string PersonalizationFile { get { return Server.MapPath("~/App_Data/" + Path.GetFileName(Request.FilePath) + ".personalization"); } }

    protected override void OnInit(EventArgs e)
    {
        base.OnInit(e);
        if (File.Exists(PersonalizationFile))
        {
            foreach (string line in File.ReadAllLines(PersonalizationFile))
            {
                if (line.StartsWith("InstallDate=")) { cal.InstallDate = DateTime.ParseExact(line.Substring(12), "yyyy-MM-dd", CultureInfo.InvariantCulture); }
                if (line.StartsWith("LicenseKey=")) { cal.LicenseKey = line.Substring(11); }
            }
        }
        if (Request.QueryString["edit"] == "1")
        {
            // as an EditorZone would: the editor part of the web part, with WebPartToEdit and its zone set
            // (Mono keeps them in private fields)
            editor = cal.CreateEditorParts()[0];
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(EditorPart).GetField("webPartToEdit", flags).SetValue(editor, cal);
            typeof(EditorPart).GetField("zone", flags).SetValue(editor, editorHolder);
            editorHolder.Controls.Add(editor);
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        string filter = Request.QueryString["filter"];
        if (filter != null)
        {
            int i = filter.IndexOf(':');
            FilterProvider p = new FilterProvider();
            p.ParameterName = filter.Substring(0, i);
            p.ParameterValues = new ReadOnlyCollection<string>(filter.Substring(i + 1).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
            cal.SetConsumerFilterConnection(p);
        }
        if (Request.QueryString["date"] != null)
        {
            FieldProvider f = new FieldProvider();
            f.Value = Request.QueryString["date"];
            cal.SetConnectionInterface(f);
        }
        if (editor != null)
        {
            if (IsPostBack) { editor.ApplyChanges(); } else { editor.SyncChanges(); }
        }
    }

    protected override void Render(HtmlTextWriter writer)
    {
        base.Render(writer);
        File.WriteAllLines(PersonalizationFile, new string[] { "InstallDate=" + cal.InstallDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "LicenseKey=" + cal.LicenseKey });
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>AEColorCalendar example</title></head>
<body>
<form id="form1" runat="server">
    <ae:AEColorCalendar ID="cal" runat="server"
        ListName="Calendar;Holidays" CategoryColumn="Category"
        CategoryColors="Meeting=#4f81bd,white;Travel=#9bbb59;Deadline=#c0504d,white;Training=#f79646;*=#dddddd"
        StatusColors="Calendar=#1f497d;Holidays=#e36c09" CategoryLegend="horizontal" LegendPosition="bottom"
        ShowTitles="true" ShowTimes="true" ShowEndTime="true" UseDetailsView="true" IcalExport="true"
        FieldTemplate="Location;Capacity" TooltipTemplate="Time;Location;Description" NbrItems="3"
        AddNewItem="true" OpenCalendar="true" PrintButton="true" ExportEnabled="true" AlertMe="true"
        TitleColor="white,#1f497d" DayHeaderColor="#1f497d,#dbe5f1" WeekdayColor="#ffffff" TodayColor="#ffffcc" OtherMonthsColor="#f2f2f2"
        Options="registerlink=/Lists/AEAttendees/NewForm.aspx?EventID={id}&EventDate={ed};soldout=Sold out;newflagdays=30" />
    <asp:PlaceHolder ID="editorHolder" runat="server" />
</form>
</body>
</html>
