/*
 * Renders calendar pages with chosen web part attributes against the tests' site data and checks
 * the HTML: registration links and sold-out labels on particular days, and where trace output and
 * field errors land relative to the calendar.
 */
using System;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Shared attributes for a March calendar; tests append their own attributes and may change
        /// the year.
        /// </summary>
        const string March = "ListName=\"Calendar\" CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" ";

        [Fact]
        public void FutureEventsOfferRegistrationUntilSoldOutOrRegistered()
        {
            // Moving the year to 2099 keeps the events in the future, and the register link
            // template holds the {id} and {ed} placeholders.
            Response r = PageHost.Get(PageHost.Page("register", March.Replace("2030", "2099") + "FieldTemplate=\"Capacity\" " +
                "Options=\"registerlink=/Lists/AEAttendees/NewForm.aspx?EventID={id}&EventDate={ed};soldout=Sold out\""));
            // The expanded link must carry the event ID, its date and a seats parameter.
            Assert.Contains("url:'/Lists/AEAttendees/NewForm.aspx?EventID=22&EventDate=03/22/2099&seats=5'", r.Day(22));
            Assert.Contains("Sold out", r.Day(28));
            Assert.DoesNotContain(">Register<", r.Day(28));
            Assert.DoesNotContain(">Register<", r.Day(29));
            Assert.DoesNotContain("Sold out", r.Day(29));
            // The expected link on the 30th still appears with seats=-1.
            Assert.Contains("EventID=23&EventDate=03/30/2099&seats=-1'", r.Day(30));
        }

        [Fact]
        public void TraceShowsUnderTheCalendarAndErrorsAbove()
        {
            Response r = PageHost.Get(PageHost.Page("trace", March + "FieldTemplate=\"Nonexistent\" Options=\"trace=1\""));
            // The calendar's container position splits the page into what is rendered above and
            // below it.
            int calendar = r.Body.IndexOf("id=\"cal_cv\"");
            // The lower bound 0 also requires the error to be present, not only earlier than the
            // calendar.
            Assert.InRange(r.Body.IndexOf("'Additional' Columns Error:<b>Nonexistent</b>"), 0, calendar);
            Assert.True(r.Body.IndexOf("<ul class=AECCtrace>") > calendar);
            Assert.Contains("<li><b>ID 1</b>", r.Body);
            // A page without the trace option must carry no trace list at all.
            Assert.DoesNotContain("AECCtrace", PageHost.Get(PageHost.Page("notrace", March)).Body);
        }
    }
}
