/*
 * Renders calendar pages from web part attributes and checks their HTML with substring and regex
 * asserts. Each test builds a page with PageHost.Page, fetches it with PageHost.Get and follows
 * postbacks with Response.Post, so the shown month or week moves only through those posts and the
 * session cookie. The expected titles, days and colors rely on the events the test lists hold for
 * March and April 2030.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Shared attribute prefix for a March 2030 page; the trailing space lets each test append
        /// more attributes directly.
        /// </summary>
        const string March = "ListName=\"Calendar\" CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" ShowTimes=\"true\" ";

        [Fact]
        public void MonthShowsEventsInTheirCellsWithColorsTimesAndColumns()
        {
            // Category colors take "background,text", and "*" is the fallback for categories not
            // listed; NbrItems caps the events shown in one day cell.
            Response r = PageHost.Get(PageHost.Page("month", March +
                "ShowEndTime=\"true\" UseDetailsView=\"true\" CategoryColumn=\"Category\" CategoryColors=\"Meeting=#4f81bd,white;Travel=#9bbb59;*=#dddddd\" " +
                "StatusColumn=\"Status\" StatusColors=\"Confirmed=green;Tentative=orange\" FieldTemplate=\"Location\" NbrItems=\"2\" " +
                "TitleColor=\"white,navy\" TodayColor=\"yellow\" OtherMonthsColor=\"#eeeeee\" CalendarWidth=\"700\" MinRowHeight=\"80\" Options=\"timeformat=HH:mm\""));
            Assert.Equal(200, r.Status);
            Assert.Contains("March 2030", r.Body);
            string day5 = r.Day(5);
            Assert.Contains("Board meeting", day5);
            Assert.Contains("09:00 - 10:30", day5);
            Assert.Contains("Room 1, east", day5);
            // Meeting's "#4f81bd,white" pair sets both the background and the text color of the
            // event.
            Assert.Contains("background-color:#4f81bd", day5);
            Assert.Contains("color:white", day5);
            // Status colors appear as a 7px left border, here Confirmed mapped to green.
            Assert.Contains("border-left:7px solid green", day5);
            // The event on day 19 has no listed category, so the "*" color is expected.
            Assert.Contains("background-color:#dddddd", r.Day(19));
            // A multi-day event must appear in each of its days, 11 to 13, and stop before 14.
            foreach (int d in new[] { 11, 12, 13 }) { Assert.Contains("Trip", r.Day(d)); }
            Assert.DoesNotContain("Trip", r.Day(14));
            Assert.Contains("border-left:7px solid orange", r.Day(11));
            // With NbrItems=2 the third event of day 21, Retro, is replaced by the "more.." link.
            Assert.Contains("more..", r.Day(21));
            Assert.DoesNotContain("Retro", r.Day(21));
            // TitleColor "white,navy" gives navy as the title background, and the page writes it
            // as "Navy"; the other-months color is likewise expected upper-cased.
            Assert.Contains("background-color:Navy", r.Body);
            Assert.Contains("background-color:#EEEEEE", r.Body);
            // CalendarWidth 700 spread over 7 day columns gives 700 / 7 = 100px per column.
            Assert.Contains("width:100px", r.Body);
            Assert.Contains("height:80px", r.Body);
        }

        /// <summary>
        /// Joins the abbr attribute of each day header cell with spaces, so the test can compare
        /// the visible weekday columns in order.
        /// </summary>
        static string DayNames(Response r) { return string.Join(" ", Regex.Matches(r.Body, "<th abbr=\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value)); }

        [Fact]
        public void HiddenDaysAndMissingListsOrColumnsAreLeftOut()
        {
            Response noWeekend = PageHost.Get(PageHost.Page("noweekend", March + "HideWeekend=\"true\""));
            // March 2030 runs from a Friday to a Sunday and so spans six Sunday-first weeks:
            // hiding the weekend leaves 6 × 5 = 30 cells.
            Assert.Equal(30, noWeekend.Cells().Count);
            Assert.Equal("Monday Tuesday Wednesday Thursday Friday", DayNames(noWeekend));
            Response noSunday = PageHost.Get(PageHost.Page("nosunday", March + "HideSunday=\"true\""));
            // Hiding only Sunday leaves 6 × 6 = 36 cells; the last week still shows as the 31st is
            // a Sunday.
            Assert.Equal(36, noSunday.Cells().Count);
            Assert.Equal("Monday Tuesday Wednesday Thursday Friday Saturday", DayNames(noSunday));
            // The weekendstyle option makes Friday and Saturday the weekend, so HideWeekend then
            // leaves Sunday to Thursday, again 6 × 5 cells.
            Response noFriSat = PageHost.Get(PageHost.Page("nofrisat", March + "HideWeekend=\"true\" Options=\"weekendstyle=#eeeeee\""));
            Assert.Equal(30, noFriSat.Cells().Count);
            Assert.Equal("Sunday Monday Tuesday Wednesday Thursday", DayNames(noFriSat));
            // With other months hidden only March's 31 days get cells.
            Assert.Equal(31, PageHost.Get(PageHost.Page("noothers", March + "HideOtherMonths=\"true\"")).Cells().Count);
            // "Calendar|Nope;Gone" asks for the view Nope of Calendar and a second list Gone; both
            // errors must appear in the page while it still answers 200.
            Response missing = PageHost.Get(PageHost.Page("missing", March.Replace("\"Calendar\"", "\"Calendar|Nope;Gone\"") + "CategoryColumn=\"Kind\""));
            Assert.Equal(200, missing.Status);
            Assert.Contains("The view 'Nope' does not exist.", missing.Body);
            Assert.Contains("List 'Gone' does not exist", missing.Body);
            // A missing category column gives a message but the events still render.
            Response column = PageHost.Get(PageHost.Page("nocolumn", March + "CategoryColumn=\"Kind\""));
            Assert.Contains("Column 'Kind' not found in Calendar", column.Body);
            Assert.Contains("Board meeting", column.Body);
        }

        [Fact]
        public void LegendShowsEachCategoryOnItsColorAtTopOrBottom()
        {
            string colors = "CategoryColumn=\"Category\" CategoryColors=\"Meeting=#4f81bd,white;Travel=#9bbb59\" ";
            Response top = PageHost.Get(PageHost.Page("legendtop", March + colors + "CategoryLegend=\"vertical\" LegendPosition=\"top\""));
            // InRange from 0 also requires the legend to be present; its start must come before
            // the calendar control.
            Assert.InRange(top.Body.IndexOf("AECClegend"), 0, top.Body.IndexOf("id=\"cal_cv\""));
            // The vertical legend puts each category in its own row, drawn in its own colors.
            Assert.Contains("background-color:#4f81bd;color:white'>Meeting</td></tr><tr><td style='padding:2px 6px;background-color:#9bbb59'>Travel</td>", top.Body);
            Response bottom = PageHost.Get(PageHost.Page("legendbottom", March + colors + "CategoryLegend=\"horizontal\" LegendPosition=\"bottom\""));
            Assert.True(bottom.Body.IndexOf("AECClegend") > bottom.Body.IndexOf("id=\"cal_cv\""));
            // The horizontal legend puts the categories in adjacent cells of one row.
            Assert.Contains(">Meeting</td><td", bottom.Body);
            Assert.DoesNotContain("AECClegend", PageHost.Get(PageHost.Page("legendnone", March + colors + "CategoryLegend=\"none\"")).Body);
        }

        [Fact]
        public void SeveralCalendarsAreColoredByCalendarOrderNameOrView()
        {
            // StatusColors is keyed by calendar name here, so the tests show whether lists are
            // matched by position or by name.
            string calendars = "CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" StatusColors=\"Calendar=blue;Holidays=red\" ";
            // Without "!" the colors go by position: the first entry, blue, colors the first list,
            // Holidays (day 20), and red colors Calendar (day 5).
            Response byOrder = PageHost.Get(PageHost.Page("multiorder", calendars + "ListName=\"Holidays;Calendar|Meetings\""));
            Assert.Contains("border-left:7px solid blue", byOrder.Day(20));
            Assert.Contains("Holidays", Regex.Match(byOrder.Day(20), "title='([^']*)'").Groups[1].Value);
            Assert.Contains("border-left:7px solid red", byOrder.Day(5));
            // Calendar is read through its Meetings view, which leaves out the Trip event.
            Assert.DoesNotContain("Trip", byOrder.Day(11));
            // The "!" prefix switches to matching by name, so Holidays gets red and Calendar blue.
            Response byName = PageHost.Get(PageHost.Page("multiname", calendars + "ListName=\"!Holidays;Calendar|Meetings\""));
            Assert.Contains("border-left:7px solid red", byName.Day(20));
            Assert.Contains("border-left:7px solid blue", byName.Day(5));
            // With CategoryColumn "View" the color comes from the view each event was read
            // through: Meetings for Calendar, the default All Items for Holidays.
            Response byView = PageHost.Get(PageHost.Page("multiview", calendars + "ListName=\"Holidays;Calendar|Meetings\" CategoryColumn=\"View\" CategoryColors=\"Meetings=#123456;All Items=#654321\""));
            Assert.Contains("background-color:#123456", byView.Day(5));
            Assert.Contains("background-color:#654321", byView.Day(20));
        }

        /// <summary>
        /// Pulls the "V&lt;digits&gt;" postback argument from the link labelled "&gt;" that posts
        /// back to cal$cv.
        /// </summary>
        static string NextMonth(Response r) { return Regex.Match(r.Body, "__doPostBack\\('cal\\$cv','(V\\d+)'\\)\" style=\"[^\"]*\">&gt;").Groups[1].Value; }

        [Fact]
        public void NextMonthShowsItsEventsAndTheSessionRemembersIt()
        {
            Response march = PageHost.Get(PageHost.Page("navigate", March + "Options=\"usesessionstate=1\""));
            Response april = march.Post("cal$cv", NextMonth(march));
            Assert.Contains("April 2030", april.Body);
            Assert.Contains("April review", april.Day(9));
            // Sent with the cookie of the April response, a fresh GET still shows April because
            // usesessionstate keeps the month in the session; without it the page falls back to
            // March.
            Assert.Contains("April 2030", PageHost.Get(march.Url, april.Cookie).Body);
            Assert.Contains("March 2030", PageHost.Get(march.Url).Body);
        }

        [Fact]
        public void WeekViewShowsOneWeekAndStepsAWeekAcrossMonthEnds()
        {
            // 3/12/2030 is a Tuesday, so the shown week starts on Sunday 3/10; the fifth
            // slash-separated Localization field gives the week caption.
            Response week = PageHost.Get(PageHost.Page("week", "ListName=\"Calendar\" ShowTitles=\"true\" WeekView=\"true\" CalendarStartDate=\"03/12/2030\" Localization=\"////Woche vom\""));
            Assert.Equal(7, week.Cells().Count);
            Assert.Contains("Woche vom 3/10/2030", week.Body);
            Assert.Contains("Trip", week.Body);
            Response next = week.Post("cal$cv", NextMonth(week));
            Assert.Contains("Woche vom 3/17/2030", next.Body);
            Assert.Contains("Launch", next.Body);
            Assert.DoesNotContain("Trip", next.Body);
            // Three more steps go 3/17 → 3/24 → 3/31 → 4/7, crossing the month end while keeping
            // seven cells.
            for (int i = 0; i < 3; i++) { next = next.Post("cal$cv", NextMonth(next)); }
            Assert.Contains("Woche vom 4/7/2030", next.Body);
            Assert.Contains("April review", next.Body);
            Assert.Equal(7, next.Cells().Count);
        }

        [Fact]
        public void EventsLinkToTheirDetailsWithTooltipsDayViewAlertsAndTemplates()
        {
            Response r = PageHost.Get(PageHost.Page("details", March + "UseDetailsView=\"true\" UseEditView=\"true\" DetailsViewPopup=\"true\" AlertMe=\"true\" " +
                "TooltipTemplate=\"Where:Location;Time\" OpenDayView=\"true\" DayViewLink=\"/day.aspx?d={date}\" FieldTemplate=\"=at {Location} {Icon/icon}\""));
            string day5 = r.Day(5);
            Assert.Contains("/Lists/Calendar/EditForm.aspx?ID=1", day5);
            Assert.Contains("showModalDialog({url:'/Lists/Calendar/EditForm.aspx?ID=1", day5);
            // The tooltip template puts "Where:" before the location and the event's time on a new
            // line.
            Assert.Contains("title='Where:Room 1, east\n9:00 AM-10:30 AM'", day5);
            // {date} in DayViewLink is filled with the URL-encoded day (3/5/2030 becomes
            // 3%2F5%2F2030) and the link is made absolute on the request host.
            Assert.Contains("url:'http://localhost/day.aspx?d=3%2F5%2F2030'", day5);
            Assert.Contains("SubNew.aspx?List=11111111-2222-3333-4444-555555555555&ID=1", day5);
            // A template starting with "=" is literal text with {column} placeholders; "Icon/icon"
            // renders that column as an image.
            Assert.Contains("at Room 1, east <img src='/_layouts/images/star.png'>", day5);

            Response custom = PageHost.Get(PageHost.Page("detailslink", March + "UseDetailsView=\"true\" DetailViewLink=\"/event.aspx?id={id}&t={title}\" FieldTemplate=\"Location/tiny\""));
            // {id} and {title} in DetailViewLink are filled per event, with the title URL-encoded
            // (space as %20, quote as %22).
            Assert.Contains("href='/event.aspx?id=1&t=Board%20meeting'", custom.Day(5));
            Assert.Contains("url:'/event.aspx?id=5&t=Planning%20%22Q2%22'", custom.Day(21));
            Assert.Contains("url:'http://intranet/wiki/Saint_Patrick%27s_Day'", custom.Day(19));
            // The "/tiny" suffix on FieldTemplate gives the extra field an 8px line in an
            // AECCextra span.
            Assert.Contains("height:8px;", custom.Day(5));
            Assert.Contains("<span class=AECCextra>Room 1, east</span>", custom.Day(5));
            Assert.DoesNotContain("Columns Error", custom.Body);
        }

        [Fact]
        public void ToolbarShowsTheLinksThatAreOnWithLocalizedLabels()
        {
            // Localization fields are, in order, the all-day, print, new-item and calendar labels;
            // the toolbar must use the last three.
            Response r = PageHost.Get(PageHost.Page("toolbar", March + "AddNewItem=\"true\" OpenCalendar=\"true\" PrintButton=\"true\" Localization=\"Ganztags/Drucken/Neu/Kalender\""));
            Assert.Contains("<a class=AECCtoolbar href='/Lists/Calendar/NewForm.aspx'>Neu</a>", r.Body);
            Assert.Contains("<a class=AECCtoolbar href='/Lists/Calendar/calendar.aspx'>Kalender</a>", r.Body);
            Assert.Contains("<a class=AECCtoolbar href='javascript:window.print()'>Drucken</a>", r.Body);
            // With only PrintButton on, the English default label shows and the other toolbar
            // links are absent.
            Response some = PageHost.Get(PageHost.Page("toolbarprint", March + "PrintButton=\"true\""));
            Assert.Contains(">Print</a>", some.Body);
            Assert.DoesNotContain("NewForm.aspx'>", some.Body);
            Assert.DoesNotContain("calendar.aspx'>", some.Body);
        }
    }
}
