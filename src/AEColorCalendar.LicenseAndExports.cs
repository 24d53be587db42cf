/*
 * Decides the licence state that OnPreRender reads, and builds the two downloads the page can
 * send. CheckLicense sets Licensed, licenseTier and the trial fields, and LicenseState formats
 * them for the editor part. ExportCsv and ExportIcal read the items LoadItems has already put in
 * listItems. They format values through ItemText with CsvQuote or IcalText, then hand the text to
 * SendFile, which replaces the page's response with the file.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;

namespace AEColorCalendarWebpart
{
    // Licence check, trial, and the CSV and iCalendar downloads.
    public partial class AEColorCalendar : WebPart
    {
		/// <summary>
		/// The tier of an accepted key; CheckLicense sets it only on the path that ends with
		/// Licensed = 1.
		/// </summary>
		private int licenseTier;
		/// <summary>
		/// Computed by CheckLicense on the trial path; zero or less means the trial has expired.
		/// </summary>
		private int trialDaysLeft;

		// Licensed: 1 with a valid key, 0 within the 30-day trial, -1 once the trial has expired.
		private void CheckLicense() {
		    // A key entered through the editor part takes precedence over the one ReadLicenseFile
		    // returns.
		    string key = String.IsNullOrEmpty(_LicenseKey) ? ReadLicenseFile() : _LicenseKey;
		    if (!String.IsNullOrEmpty(key)) {
		        string product, farm;
		        int cust, startd, expd, vers, tier;
		        // Dates are compared as yyyyMMdd integers, which order like the dates themselves
		        // because every part has a fixed width.
		        int today = int.Parse(siteToday.ToString("yyyyMMdd"));
		        int servers = FarmServerCount();
		        string why = "";
		        // The checks run in order and the first failure gives the reason. Farm "0" accepts
		        // any farm. The tier must reach one less than the server count, capped at 2: one
		        // server needs tier 0, two need 1, five need 2. A server count of 0 skips that
		        // check, and an expiry of 0 never expires.
		        if (!VerifyKeyV2(key, out product, out cust, out startd, out expd, out vers, out farm, out tier)) { why = "the key is not valid"; }
		        else if (farm != "0" && farm != FarmCode()) { why = "the key is for another farm"; }
		        else if (servers > 0 && tier < Math.Min(servers - 1, 2)) { why = "the key's tier is below this farm's size (" + FarmDesc() + ")"; }
		        else if (startd > today) { why = "the key is not valid before " + startd; }
		        else if (expd != 0 && expd < today) { why = "the key expired on " + expd; }
		        // A valid key returns here, so no trial notice is set; an invalid key only adds
		        // its reason to lit and falls through to the trial.
		        if (why == "") { Licensed = 1; licenseTier = tier; return; }
		        lit += "<br>License Key Error: " + why;
		    }
		    // The first request with no stored install date starts the trial and marks the
		    // personalization dirty, so the date is saved with the web part.
		    if (_InstallDate == DateTime.MinValue) {
		        _InstallDate = siteToday;
		        try { SetPersonalizationDirty(); } catch (NotImplementedException) { } // not in Mono's WebPart
		    }
		    // Whole days since installation: installed 10 days ago gives 20 left, and on day 30
		    // the count reaches 0 and the part counts as expired.
		    trialDaysLeft = 30 - (int)(siteToday - _InstallDate.Date).TotalDays;
		    if (trialDaysLeft > 0) {
		        Licensed = 0;
		        trialNotice = "Trial version: " + trialDaysLeft + " days left";
		    } else {
		        Licensed = -1;
		        trialNotice = "The trial period has expired. Please enter a License Key.";
		    }
		}

		// For the editor part: farm and licence state.
		internal string LicenseState() {
		    // Licensed values 1, 0 and -1 map to the tier name, the days left, or the expired
		    // text.
		    string state = Licensed == 1 ? "Licensed: " + TierName(licenseTier) : (Licensed == 0 ? "Trial: " + trialDaysLeft + " days left" : "Trial expired");
		    return "Farm: " + FarmCode() + " (" + FarmDesc() + ")<br>" + state;
		}

		// The text of a column, without the "id;#" of lookups and users; "" where the list lacks it.
		private static string ItemText(SPListItem li, string column) {
		    // A column the list lacks and an empty value both give "".
		    string s = li.Fields.ContainsField(column) && li[column] != null ? li[column].ToString() : "";
		    // Only the part after the first ";#" is kept: "7;#Room A" gives "Room A", and
		    // "1;#A;#2;#B" gives "A;#2;#B".
		    int i = s.IndexOf(";#");
		    return i >= 0 ? s.Substring(i + 2) : s;
		}

		private static string CsvQuote(string s) {
		    // A value is quoted only when it holds a comma, quote or line break, with inner quotes
		    // doubled: a,b is wrapped in quotes, and x"y becomes x""y wrapped in quotes.
		    return s.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
		}

		// Text escaped for an iCalendar TEXT value (RFC 5545 3.3.11).
		private static string IcalText(string s) {
		    // Backslashes are escaped first so the backslashes added by the later steps are not
		    // doubled; CRLF is replaced before a lone LF so a Windows line break becomes one \n.
		    return s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
		}

		private void SendFile(string contentType, string fileName, string content) {
		    HttpResponse r = HttpContext.Current.Response;
		    // Clear drops any output already buffered, so the download holds only content.
		    r.Clear();
		    r.ContentType = contentType;
		    r.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
		    r.Write(content);
		    // End finishes the response here, so the page's own markup is not added to the file.
		    r.End();
		}

		// The events of the month shown, from every calendar.
		private void ExportCsv() {
		    // Only events touching the visible month are written, although listItems covers the
		    // whole 42-day grid.
		    DateTime first = new DateTime(calendarDate.Year, calendarDate.Month, 1);
		    StringBuilder csv = new StringBuilder("Title,Start Time,End Time,Location");
		    // The header shows the configured names with their spaces, while the rows read the
		    // _x0020_ names. Each optional column is added under the same condition as in the
		    // rows, which keeps header and rows aligned.
		    if (categoryColumn != "") { csv.Append("," + CsvQuote(_CategoryColumn)); }
		    if (statusColumn != "") { csv.Append("," + CsvQuote(_StatusColumn)); }
		    if (nbrLists > 1) { csv.Append(",Calendar"); }
		    csv.Append("\r\n");
		    for (int n = 0; n < nbrLists; n++) {
		        foreach (SPListItem li in listItems[n]) {
		            // An event with no end time counts as ending at its start.
		            DateTime start = Convert.ToDateTime(li[startTimeField]), end = li[endTimeField] == null ? start : Convert.ToDateTime(li[endTimeField]);
		            // Overlap test: an event from the 28th of the previous month to the 2nd is
		            // kept; one ending before the 1st or starting in the next month is skipped.
		            if (start >= first.AddMonths(1) || end < first) { continue; }
		            csv.Append(CsvQuote(ItemText(li, titleColumn)) + "," + start.ToString("yyyy-MM-dd HH:mm") + "," + end.ToString("yyyy-MM-dd HH:mm") + "," + CsvQuote(ItemText(li, "Location")));
		            // The category "View" writes the name of the view the item came through
		            // instead of a column value.
		            if (categoryColumn != "") { csv.Append("," + CsvQuote(categoryColumn == "View" ? viewNames[n] : ItemText(li, categoryColumn))); }
		            if (statusColumn != "") { csv.Append("," + CsvQuote(ItemText(li, statusColumn))); }
		            if (nbrLists > 1) { csv.Append("," + CsvQuote(listDisplayName[n])); }
		            csv.Append("\r\n");
		        }
		    }
		    SendFile("text/csv", "calendar.csv", csv.ToString());
		}

		// One event, "ID" or "ID/n" for calendar n.
		private void ExportIcal(string arg) {
		    // "15" picks item 15 in calendar 0 and "15/2" item 15 in calendar 2. A non-number, an
		    // index out of range or an ID not among the loaded items leaves item null.
		    string[] a = (arg ?? "").Split('/');
		    int id, n = 0;
		    SPListItem item = null;
		    if (int.TryParse(a[0], out id) && (a.Length == 1 || int.TryParse(a[1], out n)) && n >= 0 && n < nbrLists) {
		        foreach (SPListItem li in listItems[n]) {
		            // Only the items already loaded for the visible grid are searched; with a
		            // repeated ID the last match wins.
		            if (li.ID == id) { item = li; }
		        }
		    }
		    // The argument comes from the posted form, so it is HTML-encoded before it goes into
		    // the error text.
		    if (item == null) { lit += "<br>iCal Export: no event " + HttpUtility.HtmlEncode(arg); return; }

		    DateTime start = Convert.ToDateTime(item[startTimeField]), end = item[endTimeField] == null ? start : Convert.ToDateTime(item[endTimeField]);
		    bool allDay = hasAllDayField && item["fAllDayEvent"] != null && Convert.ToBoolean(item["fAllDayEvent"]);
		    StringBuilder ics = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//AEColorCalendar//" + version + "//EN\r\nBEGIN:VEVENT\r\n");
		    // The list GUID plus the item ID gives the same UID on every export of the event.
		    ics.Append("UID:" + listGuid[n] + "-" + id + "\r\n");
		    // DTSTAMP is UTC and marked with Z; the start and end below carry no Z and are written
		    // as local floating times.
		    ics.Append("DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\n");
		    if (allDay) {
		        // An all-day event uses dates with an exclusive DTEND: an event ending on the 5th
		        // gets DTEND on the 6th.
		        ics.Append("DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd") + "\r\nDTEND;VALUE=DATE:" + end.Date.AddDays(1).ToString("yyyyMMdd") + "\r\n");
		    } else {
		        ics.Append("DTSTART:" + start.ToString("yyyyMMdd'T'HHmmss") + "\r\nDTEND:" + end.ToString("yyyyMMdd'T'HHmmss") + "\r\n");
		    }
		    ics.Append("SUMMARY:" + IcalText(ItemText(item, titleColumn)) + "\r\nLOCATION:" + IcalText(ItemText(item, "Location")) + "\r\n");
		    ics.Append("DESCRIPTION:" + IcalText(ItemText(item, description)) + "\r\n");
		    ics.Append("END:VEVENT\r\nEND:VCALENDAR\r\n");
		    SendFile("text/calendar", "event" + id + ".ics", ics.ToString());
		}
    }
}
