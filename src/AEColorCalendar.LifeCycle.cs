/*
 * Drives the web part through the ASP.NET page events. OnInit copies the personalization
 * properties and the Options string into working fields. CreateChildControls opens the web and
 * lists and builds the hidden date field, the optional Export button and the Calendar control.
 * OnPreRender picks the month, checks the licence, queries the items for the visible grid and runs
 * any requested export. Render then writes the messages, toolbar, legend and calendar markup, and
 * failures to open the site or a list reach the page through lit instead of being thrown.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace AEColorCalendarWebpart
{
    // Life cycle: settings, web and lists, controls, the month shown, items, render.
    public partial class AEColorCalendar : WebPart
    {
		/// <summary>
		/// Starts empty so it is never null; OpenLists replaces it with one slot per configured
		/// calendar, left null for a calendar that failed to open.
		/// </summary>
		private SPList[] lists = new SPList[] { };
		/// <summary>
		/// Set by CheckLicense; Render writes it when it is not empty.
		/// </summary>
		private string trialNotice = "";

		// The value of "name=value" in Options, or the fallback.
		private string Option(string name, string fallback) {
		    // Options holds "name=value" pairs split on ';'. Keys are trimmed and lowercased, so
		    // name must be passed in lowercase, and the first matching pair wins. Entries without
		    // '=' or with nothing before it are skipped.
		    foreach (string o in _Options.Split(';')) {
		        int i = o.IndexOf('=');
		        if (i > 0 && o.Substring(0, i).Trim().ToLower() == name) { return o.Substring(i + 1).Trim(); }
		    }
		    return fallback;
		}

		// Days from the first day of the week to d.
		private static int DaysIntoWeek(DateTime d) {
		    // Adding 7 keeps the difference non-negative before %: with Monday as the first day, a
		    // Sunday gives (0 - 1 + 7) % 7 = 6.
		    return ((int)d.DayOfWeek - (int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + 7) % 7;
		}

		private bool OptionOn(string name) {
		    string v = Option(name, "").ToLower();
		    // Only "1" or "true", in any case, turn an option on; a missing option, "yes" or "on"
		    // leave it off.
		    return v == "1" || v == "true";
		}

		protected override void OnInit(EventArgs e) {
		    base.OnInit(e);
		    // Settings are read at Init so that every later stage, CreateChildControls included,
		    // sees the working fields.
		    ReadSettings();
		}

		private void ReadSettings() {
		    siteName = _SiteName; viewName = _ViewName; calendarWidth = _CalendarWidth; minRowHeight = _MinRowHeight;
		    // Spaces become _x0020_, as in SharePoint internal field names, so the configured name
		    // can be used as a field key.
		    categoryColumn = _CategoryColumn.Replace(" ", "_x0020_");
		    statusColumn = _StatusColumn.Replace(" ", "_x0020_");
		    showTimes = _ShowTimes; showEndTime = _ShowEndTime; hideWeekend = _HideWeekend; hideSunday = _HideSunday;
		    weekView = _WeekView; modern = _Modern; addNewItem = _AddNewItem; legendPosition = _LegendPosition;
		    fTemplate = _FieldTemplate; tooltipTemplate = _TooltipTemplate; itemsPerDay = _NbrItems;
		    dayviewLink = _DayViewLink; detailViewLink = _DetailViewLink;

		    // Default texts by position: 0 all day, 1 print, 2 add new item, 3 open calendar, 4
		    // week of. Render and OnPreRender read them by these indexes.
		    localeString = "All day/Print/Add new item/Open calendar/Week of".Split('/');
		    string[] loc = _Localization.Split('/');
		    for (int i = 0; i < loc.Length && i < localeString.Length; i++) {
		        // Localization overrides by position, and an empty slot keeps the default: "Whole
		        // day//New" replaces texts 0 and 2 only. Slots beyond the fifth are ignored.
		        if (loc[i] != "") { localeString[i] = loc[i]; }
		    }

		    // Name=background[,font color];...  with * for the default
		    foreach (string c in _CategoryColors.Split(';')) {
		        // For "Meeting=#f00,white;*=#ccc", Meeting is added with background #f00 and font
		        // white, and * sets the defaults with no font color. The three lists are appended
		        // together, so one index names the same category in each.
		        int i = c.IndexOf('=');
		        // Pairs with nothing before '=' are skipped.
		        if (i <= 0) { continue; }
		        string[] col = c.Substring(i + 1).Split(',');
		        string font = col.Length > 1 ? col[1].Trim() : "";
		        if (c.Substring(0, i).Trim() == "*") {
		            defaultCategoryColor = col[0].Trim(); defaultCategoryFontColor = font;
		        } else {
		            catNames.Add(c.Substring(0, i).Trim()); catColors.Add(col[0].Trim()); catFontColors.Add(font);
		        }
		    }
		    foreach (string c in _StatusColors.Split(';')) {
		        int i = c.IndexOf('=');
		        // Status pairs are "Name=color" with a single color, and the two status lists stay
		        // parallel like the category ones.
		        if (i > 0) { statNames.Add(c.Substring(0, i).Trim()); statColors.Add(c.Substring(i + 1).Trim()); }
		    }

		    trace = OptionOn("trace"); detailTrace = OptionOn("detailtrace"); logging = OptionOn("logging");
		    useSessionState = OptionOn("usesessionstate"); compact = OptionOn("compact");
		    // Any non-empty weekendstyle sets customWeekend, and Render then treats Friday and
		    // Saturday as the weekend.
		    weekendStyle = Option("weekendstyle", ""); customWeekend = weekendStyle != "";
		    hideOtherMonthDays = OptionOn("hideothermonthdays"); openBoxOnClick = OptionOn("openboxonclick");
		    showAllifEmptyFilters = OptionOn("showallifemptyfilters"); openDayAddItem = OptionOn("opendayadditem");
		    dashDateSeparator = OptionOn("dashdateseparator"); showPhotos = OptionOn("showphotos");
		    isTile = OptionOn("istile"); isSPFx = OptionOn("isspfx"); allowAnonymousUsers = OptionOn("allowanonymoususers");
		    filterWildcard = Option("filterwildcard", ""); morePeriod = Option("moreperiod", "day"); showMore = Option("showmore", "more..");
		    moreMaximized = OptionOn("moremaximized") ? ",showMaximized:true" : ""; moreExpand = OptionOn("moreexpand");
		    // int.Parse makes a non-numeric newflagdays, tinyboxheight or capacity throw.
		    timeFormat = Option("timeformat", ""); newFlagDays = int.Parse(Option("newflagdays", "-1"));
		    iconType = Option("icontype", "png"); iconPath = Option("iconpath", "/_layouts/images/"); iconStyle = Option("iconstyle", "");
		    registerLink = Option("registerlink", ""); soldOut = Option("soldout", "");
		    multiDayColor = Option("multidaycolor", ""); detailPopupTitle = Option("detailpopuptitle", "");
		    boxCss = Option("boxcss", ""); boxBorder = Option("boxborder", ""); cellStyle = Option("cellstyle", "");
		    dayStyle = Option("daystyle", ""); timStyle = Option("timstyle", ""); audienceColumn = Option("audiencecolumn", "");
		    titleColumn = Option("titlecolumn", "Title"); description = Option("description", "Description");
		    startTimeField = Option("starttimefield", "EventDate"); endTimeField = Option("endtimefield", "EndDate");
		    tinyBoxHeight = int.Parse(Option("tinyboxheight", "8")); capacity = int.Parse(Option("capacity", "-1"));

		    // A leading "!" on the configured list name sets listFilter; OpenLists strips it
		    // before splitting the names.
		    listFilter = _ListName.StartsWith("!");
		    staPassed = HttpContext.Current.Request.QueryString["status"] ?? "";
		    // The status query-string value may name several statuses separated by '|'.
		    statsPassed = staPassed.Split('|');
		    SPVersion = SPFarm.Local.BuildVersion.Major;
		    // Major version 14 and above sets SP2010, and 15 and above switches to the
		    // /_layouts/15/ path.
		    SP2010 = SPVersion >= 14;
		    if (SPVersion >= 15) { layoutsPath = "/_layouts/15/"; }
		    siteNow = DateTime.Now; siteToday = DateTime.Today;
		    // A negative offset from today back to the first day of its week.
		    backToFirstDayOfWeek = -DaysIntoWeek(siteToday);
		}

		// The web and the lists; a missing one leaves its message in lit.
		private void OpenLists() {
		    try {
		        // An empty site name uses the current web. A value starting with http opens a web
		        // by absolute URL and marks the site external. Any other value is opened under the
		        // current site collection.
		        if (String.IsNullOrEmpty(siteName)) { myWeb = SPContext.Current.Web; }
		        else if (siteName.StartsWith("http")) { externalSite = true; myWeb = new SPSite(siteName).OpenWeb(); }
		        else { myWeb = SPContext.Current.Site.OpenWeb(siteName); }
		    } catch (Exception e) { lit += "Site Name Error:" + e.Message; listOK = false; return; }
		    // No current user means an anonymous visitor.
		    userIsAnonymous = myWeb.CurrentUser == null;
		    webLCID = myWeb.Language;

		    // A "list" query-string value overrides the configured names; entries are "Calendar"
		    // or "Calendar|View", separated by ';'.
		    string[] names = (HttpContext.Current.Request.QueryString["list"] ?? _ListName).TrimStart('!').Split(';');
		    nbrLists = names.Length;
		    // True only with several calendars, no status column and at least one status color.
		    calendarColorCode = nbrLists > 1 && statusColumn == "" && statNames.Count > 0;
		    calendarNames = new string[nbrLists]; viewNames = new string[nbrLists]; listDisplayName = new string[nbrLists];
		    listGuid = new Guid[nbrLists]; calendarUrl = new string[nbrLists]; detailsViewURL = new string[nbrLists];
		    lists = new SPList[nbrLists]; listItems = new SPListItemCollection[nbrLists];
		    for (int n = 0; n < nbrLists; n++) {
		        string[] bits = names[n].Split('|');
		        calendarNames[n] = bits[0].Trim();
		        // A calendar that fails to open adds its message, clears listOK and leaves its
		        // slot null, but the loop goes on to the rest.
		        try {
		            SPList l = myWeb.Lists[calendarNames[n]];
		            // The view is chosen per calendar: the one named after '|', else the web
		            // part's view name, else the list's default view.
		            SPView v = bits.Length > 1 ? l.Views[bits[1].Trim()] : (viewName != "" ? l.Views[viewName] : l.DefaultView);
		            lists[n] = l; viewNames[n] = v.Title; listDisplayName[n] = l.Title; listGuid[n] = l.ID;
		            calendarUrl[n] = l.ParentWeb.Url;
		            detailsViewURL[n] = _UseEditView ? l.DefaultEditFormUrl : l.DefaultDisplayFormUrl;
		        } catch (Exception e) { lit += "<br>Calendar '" + names[n] + "': " + e.Message; listOK = false; }
		    }
		    // The first calendar supplies the URLs, the all-day, color and external-list flags and
		    // the column check; if it failed to open, these stay unset.
		    myList = lists[0];
		    if (myList == null) { return; }
		    calendarURL = myList.DefaultViewUrl; calendarWebUrl = myList.ParentWeb.Url; newItemURL = myList.DefaultNewFormUrl;
		    hasAllDayField = myList.Fields.ContainsField("fAllDayEvent");
		    hasColorColumn = myList.Fields.ContainsField("Color");
		    isExternalList = myList.Fields.ContainsField("BdcIdentity");
		    foreach (string column in new string[] { categoryColumn, statusColumn }) {
		        // Names equal to "View" or containing ':' are not checked, and a missing column
		        // only adds a message.
		        if (column != "" && column != "View" && !column.Contains(":") && !myList.Fields.ContainsField(column)) { lit += "<br>Column '" + column + "' not found in " + myList.Title; }
		    }
		}

		private static void SetColors(TableItemStyle style, string colors) {
		    // colors is "fore,back", so callers passing "," plus a value set only the back color:
		    // ",#eee" splits into "" and "#eee".
		    string[] c = colors.Split(',');
		    if (c[0].Trim() != "") { style.ForeColor = ColorTranslator.FromHtml(c[0].Trim()); }
		    if (c.Length > 1 && c[1].Trim() != "") { style.BackColor = ColorTranslator.FromHtml(c[1].Trim()); }
		}

		protected override void CreateChildControls() {
		    OpenLists();
		    // The hidden field carries the shown date through postbacks; in week view it holds the
		    // first day of the week.
		    tboxCurDate = new HiddenField();
		    tboxCurDate.ID = "tboxCurDate";
		    Controls.Add(tboxCurDate);
		    if (_ExportEnabled) {
		        Button export = new Button();
		        export.ID = "export";
		        export.Text = "Export";
		        export.CssClass = "AECCtoolbar";
		        export.Click += Export_Click;
		        Controls.Add(export);
		    }

		    cv = new System.Web.UI.WebControls.Calendar();
		    cv.ID = "cv";
		    // A width of 0 means full width.
		    cv.Width = calendarWidth == 0 ? Unit.Percentage(100) : Unit.Pixel(calendarWidth);
		    if (_CalendarHeight > 0) { cv.Height = Unit.Pixel(_CalendarHeight); }
		    cv.ShowGridLines = !modern;
		    if (modern) { cv.BorderStyle = BorderStyle.None; }
		    SetColors(cv.TitleStyle, _TitleColor);
		    SetColors(cv.DayHeaderStyle, _DayHeaderColor);
		    SetColors(cv.DayStyle, "," + _WeekdayColor);
		    SetColors(cv.TodayDayStyle, "," + _TodayColor);
		    SetColors(cv.OtherMonthDayStyle, "," + _OtherMonthsColor);
		    cv.DayRender += cv_DayRender;
		    cv.VisibleMonthChanged += cv_MonthChanged;
		    Controls.Add(cv);
		    cvOk = true;
		}

		protected override void OnPreRender(EventArgs e) {
		    base.OnPreRender(e);
		    EnsureChildControls();
		    // Only the first request chooses the month; on postbacks the Calendar keeps the month
		    // it was moved to.
		    if (!Page.IsPostBack) {
		        // first month: connected date, remembered month, start date, today
		        DateTime d = siteToday;
		        // The session values must be ints under "year" and "month". The start date is
		        // parsed with the invariant culture in month-first formats only, and any other
		        // form throws.
		        if (myConnField != null) { d = DateTime.Parse(myConnField); }
		        else if (useSessionState && HttpContext.Current.Session["year"] != null) { d = new DateTime((int)HttpContext.Current.Session["year"], (int)HttpContext.Current.Session["month"], 1); }
		        else if (_CalendarStartDate != "") { d = DateTime.ParseExact(_CalendarStartDate, new string[] { "MM/dd/yy", "M/d/yy", "MM/dd/yyyy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None); }
		        cv.VisibleDate = d;
		        // Week view moves the date back to the first day of its week: a Wednesday, with
		        // Sunday first, goes back 3 days.
		        tboxCurDate.Value = weekView ? d.AddDays(-DaysIntoWeek(d)).ToShortDateString() : d.ToShortDateString();
		    }
		    // The Calendar reports DateTime.MinValue until a date is set, and then today is used.
		    calendarDate = cv.VisibleDate == DateTime.MinValue ? siteToday : cv.VisibleDate;
		    if (weekView) { cv.Caption = localeString[4] + " " + tboxCurDate.Value; }

		    // The licence is checked before items load; with an expired trial no items are loaded,
		    // no filters are read and no export runs.
		    CheckLicense();
		    if (Licensed < 0) { return; }
		    if (listOK) { LoadItems(); }

		    // Each filter provider's name and values are captured, several values joined by '|'; a
		    // null provider leaves its slots null.
		    nbrFilterConnections = filterProviders.Count;
		    filterConnectionColumn = new string[nbrFilterConnections];
		    filterConnectionValues = new string[nbrFilterConnections];
		    for (int i = 0; i < nbrFilterConnections; i++) {
		        if (filterProviders[i] == null) { continue; }
		        filterConnectionColumn[i] = filterProviders[i].ParameterName;
		        filterConnectionValues[i] = filterProviders[i].ParameterValues == null ? "" : String.Join("|", filterProviders[i].ParameterValues);
		        if (trace) { dmp += "<li>Filter " + filterConnectionColumn[i] + "=" + filterConnectionValues[i]; }
		    }

		    // Exports run last because they read listItems filled by LoadItems. An iCal export
		    // comes from a postback whose target is __ICAL and whose argument names the event.
		    if (ExportClicked && listOK) { ExportCsv(); }
		    else if (Page.Request.Form["__EVENTTARGET"] == "__ICAL" && listOK) { ExportIcal(Page.Request.Form["__EVENTARGUMENT"]); }
		}

		// Events of the visible grid, within each list's view query.
		private void LoadItems() {
		    // The grid starts on the first day of the week before the 1st, a whole week earlier
		    // when the 1st is itself that day, and spans 42 days. With Sunday first and the 1st on
		    // a Wednesday, offset 3 puts gridStart on the Sunday before.
		    DateTime first = new DateTime(calendarDate.Year, calendarDate.Month, 1);
		    int offset = DaysIntoWeek(first);
		    DateTime gridStart = first.AddDays(offset == 0 ? -7 : -offset);
		    // An event is loaded when it ends on or after gridStart and starts on or before the
		    // grid's last day, so events reaching into the grid from outside are included.
		    string range = "<And><Geq><FieldRef Name='" + endTimeField + "'/><Value Type='DateTime'>" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(gridStart) +
		        "</Value></Geq><Leq><FieldRef Name='" + startTimeField + "'/><Value Type='DateTime'>" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(gridStart.AddDays(41)) + "</Value></Leq></And>";
		    for (int n = 0; n < nbrLists; n++) {
		        string where = lists[n].Views[viewNames[n]].Query;
		        int w1 = where.IndexOf("<Where>"), w2 = where.IndexOf("</Where>");
		        SPQuery q = new SPQuery();
		        // The view's own Where condition and the range are joined in an And; 7 and 8 are
		        // the lengths of "<Where>" and "</Where>", and whatever follows </Where> is kept.
		        // A view without a Where gets the range alone.
		        q.Query = w1 < 0 ? "<Where>" + range + "</Where>" : "<Where><And>" + where.Substring(w1 + 7, w2 - w1 - 7) + range + "</And></Where>" + where.Substring(w2 + 8);
		        if (detailTrace) { dmp += "<li>Query " + calendarNames[n] + ": " + HttpUtility.HtmlEncode(q.Query); }
		        listItems[n] = lists[n].GetItems(q);
		    }
		}

		private void RenderLegend(HtmlTextWriter writer) {
		    // Nothing is drawn when the legend is off or no category colors are set.
		    if (_CategoryLegend == legendlayouts.none || catNames.Count == 0) { return; }
		    writer.Write("<table class=AECClegend cellspacing=2><tr>");
		    for (int i = 0; i < catNames.Count; i++) {
		        // The vertical layout gives each category its own row; otherwise all cells share
		        // one row.
		        if (i > 0 && _CategoryLegend == legendlayouts.vertical) { writer.Write("</tr><tr>"); }
		        string font = (string)catFontColors[i] == "" ? "" : ";color:" + catFontColors[i];
		        // Names are HTML-encoded; colors are written as configured.
		        writer.Write("<td style='padding:2px 6px;background-color:" + catColors[i] + font + "'>" + SPHttpUtility.HtmlEncode((string)catNames[i]) + "</td>");
		    }
		    writer.Write("</tr></table>");
		}

		// Writes its own markup: Mono's WebPart.Direction, read by Panel.Render, throws. The calendar
		// renders first, so that what its cells add to lit shows above it.
		protected override void Render(HtmlTextWriter writer) {
		    System.IO.StringWriter children = new System.IO.StringWriter();
		    // An expired trial renders no calendar, so only the messages below are written.
		    if (Licensed >= 0) { RenderChildren(new HtmlTextWriter(children)); }
		    if (lit != "") { writer.Write("<div class=AECCerror style='color:red'>" + lit + "</div>"); }
		    if (trialNotice != "") { writer.Write("<div class=AECCtrial>" + trialNotice + "</div>"); }
		    if (Licensed < 0) { return; }
		    writer.Write("<div class='AECCwebpart" + (modern ? " AECCmodern" : "") + "'" + (_Center ? " style='display:table;margin:0 auto'" : "") + ">");
		    if (legendPosition == legendposition.top) { RenderLegend(writer); }
		    string toolbar = "";
		    if (addNewItem) { toolbar += "<a class=AECCtoolbar href='" + newItemURL + "'>" + localeString[2] + "</a> "; }
		    if (_OpenCalendar) { toolbar += "<a class=AECCtoolbar href='" + calendarURL + "'>" + localeString[3] + "</a> "; }
		    if (_PrintButton) { toolbar += "<a class=AECCtoolbar href='javascript:window.print()'>" + localeString[1] + "</a> "; }
		    if (toolbar != "") { writer.Write("<div class=AECCtoolbar>" + toolbar + "</div>"); }
		    string calendar = children.ToString();
		    foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek))) {
		        // the day names of the days whose cells cv_DayRender hides
		        bool weekend = customWeekend ? d == DayOfWeek.Friday || d == DayOfWeek.Saturday : d == DayOfWeek.Saturday || d == DayOfWeek.Sunday;
		        if ((hideSunday && d == DayOfWeek.Sunday) || (hideWeekend && weekend)) {
		            // Removes the header cell whose abbr is the culture's full day name; the lazy
		            // .*? stops at the first </th>, so only that cell goes.
		            calendar = Regex.Replace(calendar, "<th abbr=\"" + Regex.Escape(CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(d)) + "\".*?</th>", "");
		        }
		    }
		    writer.Write(calendar);
		    if (legendPosition == legendposition.bottom) { RenderLegend(writer); }
		    writer.Write("</div>");
		    // Trace entries gathered in dmp during the request are listed last.
		    if (trace || detailTrace) { writer.Write("<ul class=AECCtrace>" + dmp + "</ul>"); }
		}
    }
}
