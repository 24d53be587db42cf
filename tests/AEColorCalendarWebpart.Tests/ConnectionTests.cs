/*
 * Checks how the query string feeds the calendar as connected values: filter narrows events by
 * column values, status by the status column and date picks the month shown. Filter matching is
 * exact by default and prefix or substring, case-insensitive, under the filterwildcard option.
 */
using System;
using System.IO;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class ConnectionTests
    {
        const string March = "ListName=\"Calendar\" CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" ";

        [Fact]
        public void ConnectedFilterShowsOnlyMatchingEvents()
        {
            // The logging option writes aelog.txt under the application's _layouts folder, checked
            // below.
            string url = PageHost.Page("filter", March + "Options=\"logging=1;trace=1\"");
            // A filter is "column:value", with several accepted values separated by "|".
            Response r = PageHost.Get(url + "?filter=Category:Travel|Deadline");
            Assert.Contains("Trip", r.Body);
            Assert.Contains("Launch", r.Body);
            Assert.DoesNotContain("Board meeting", r.Body);
            // An empty filter value shows no events unless showallifemptyfilters is set.
            Assert.DoesNotContain("Board meeting", PageHost.Get(url + "?filter=Category:").Body);
            Assert.Contains("CC START LOGGING..", File.ReadAllText(Path.Combine(PageHost.AppDir, "_layouts", "aelog.txt")));
            Assert.Contains("Board meeting", PageHost.Get(PageHost.Page("filterall", March + "Options=\"showallifemptyfilters=1\"") + "?filter=Category:").Body);
        }

        [Fact]
        public void FilterMatchesExactlyByPrefixOrBySubstring()
        {
            string exact = PageHost.Page("filterexact", March), prefix = PageHost.Page("filterprefix", March + "Options=\"filterwildcard=%\""),
                contains = PageHost.Page("filtercontains", March + "Options=\"filterwildcard=%%\"");
            Assert.DoesNotContain("Board meeting", PageHost.Get(exact + "?filter=Category:Meet").Body);
            // "%" makes a value a case-insensitive prefix, so "meet" matches Meeting but "eet"
            // does not.
            Assert.Contains("Board meeting", PageHost.Get(prefix + "?filter=Category:meet").Body);
            Assert.DoesNotContain("Board meeting", PageHost.Get(prefix + "?filter=Category:eet").Body);
            // "%%" matches anywhere in the value regardless of case.
            Assert.Contains("Board meeting", PageHost.Get(contains + "?filter=Category:EET").Body);
        }

        [Fact]
        public void AudienceAndStatusParameterLimitTheEvents()
        {
            // The audience column hides events aimed at an audience the current user is not in;
            // events with no audience still show.
            Response audience = PageHost.Get(PageHost.Page("audience", March + "Options=\"audiencecolumn=Audience\""));
            Assert.Contains("Sales only", audience.Body);
            Assert.DoesNotContain("Engineering only", audience.Body);
            Assert.Contains("Board meeting", audience.Body);
            Response status = PageHost.Get(PageHost.Page("status", March + "StatusColumn=\"Status\"") + "?status=Tentative");
            Assert.Contains("Trip", status.Body);
            Assert.DoesNotContain("Board meeting", status.Body);
            // The status filter acts before NbrItems=1, so Retro is the only event left on day 21
            // and no "more.." link is needed.
            Response limited = PageHost.Get(PageHost.Page("statuslimit", March + "StatusColumn=\"Status\" NbrItems=\"1\"") + "?status=Tentative");
            Assert.Contains("Retro", limited.Day(21));
            Assert.DoesNotContain("more..", limited.Day(21));
        }

        [Fact]
        public void ConnectedDateOpensItsMonth()
        {
            // An ISO date in the query string opens the month that contains it.
            Response r = PageHost.Get(PageHost.Page("date", March) + "?date=2030-04-15");
            Assert.Contains("April 2030", r.Body);
            Assert.Contains("April review", r.Day(9));
        }
    }
}
