/*
 * Checks the CSV export button and the iCal postback against both test lists for March 2030.
 */
using System;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class ExportTests
    {
        const string Both = "ListName=\"Calendar;Holidays\" CalendarStartDate=\"03/01/2030\" ";

        [Fact]
        public void ExportButtonDownloadsTheMonthAsQuotedCsv()
        {
            Response page = PageHost.Get(PageHost.Page("export", Both + "ExportEnabled=\"true\" CategoryColumn=\"Category\" StatusColumn=\"Status\""));
            // Posts the export button's field to start the download instead of a page.
            Response csv = page.Post("", "", "cal$export", "Export");
            Assert.StartsWith("text/csv", csv.Header("Content-Type"));
            Assert.Contains("filename=calendar.csv", csv.Header("Content-Disposition"));
            string[] lines = csv.Body.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("Title,Start Time,End Time,Location,Category,Status,Calendar", lines[0]);
            // A field containing a comma is quoted, times are "yyyy-MM-dd HH:mm" and the last
            // column names the source list.
            Assert.Contains("Board meeting,2030-03-05 09:00,2030-03-05 10:30,\"Room 1, east\",Meeting,Confirmed,Calendar", lines);
            // Quotes inside a field are doubled and the field quoted.
            Assert.Contains("\"Planning \"\"Q2\"\"\",2030-03-21 10:00,2030-03-21 11:00,,Meeting,Confirmed,Calendar", lines);
            // An all-day event is written 00:00 to 23:59, with empty category and status for a
            // list without those columns.
            Assert.Contains("Spring Day,2030-03-20 00:00,2030-03-20 23:59,,,,Holidays", lines);
            Assert.DoesNotContain("April review", csv.Body);
            // Ten lines: the header and nine March events; April events are left out.
            Assert.Equal(10, lines.Length);
        }

        [Fact]
        public void IcalIconDownloadsTheEventEscapedWithAllDayDates()
        {
            Response page = PageHost.Get(PageHost.Page("ical", Both + "IcalExport=\"true\""));
            // The argument is an item id and, after the slash, the list's position in ListName.
            Assert.Contains("__doPostBack('__ICAL', '1/0')", page.Body);
            Response ics = page.Post("__ICAL", "1/0");
            Assert.StartsWith("text/calendar", ics.Header("Content-Type"));
            Assert.Contains("attachment", ics.Header("Content-Disposition"));
            Assert.StartsWith("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n", ics.Body);
            Assert.Contains("\r\nBEGIN:VEVENT\r\nUID:11111111-2222-3333-4444-555555555555-1\r\nDTSTAMP:", ics.Body);
            Assert.Contains("\r\nDTSTART:20300305T090000\r\nDTEND:20300305T103000\r\n", ics.Body);
            // Commas and semicolons in text values are escaped with a backslash.
            Assert.Contains("\r\nSUMMARY:Board meeting\r\nLOCATION:Room 1\\, east\r\nDESCRIPTION:He said \"hi\"\\; then left\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", ics.Body);

            Response allDay = page.Post("__ICAL", "1/1");
            // Event 1 of the second list, Holidays, is all-day, so it uses DATE values with the
            // end on the following day, 20 to 21.
            Assert.Contains("\r\nDTSTART;VALUE=DATE:20300320\r\nDTEND;VALUE=DATE:20300321\r\nSUMMARY:Spring Day\r\n", allDay.Body);

            // An unknown event gives an error message and still renders the calendar instead of
            // failing.
            Response missing = page.Post("__ICAL", "99/0");
            Assert.Equal(200, missing.Status);
            Assert.Contains("iCal Export: no event 99/0", missing.Body);
            Assert.Contains("id=\"cal_cv\"", missing.Body);
        }
    }
}
