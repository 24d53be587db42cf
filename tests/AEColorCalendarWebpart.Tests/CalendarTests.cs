using System;
using System.Linq;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    public class CalendarTests
    {
        const string March = "ListName=\"Calendar\" CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" ShowTimes=\"true\" ";

        // Job 1
        [Fact]
        public void MonthShowsEventsInTheirCellsWithColorsTimesAndColumns()
        {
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
            Assert.Contains("background-color:#4f81bd", day5);
            Assert.Contains("color:white", day5);
            Assert.Contains("border-left:7px solid green", day5);
            Assert.Contains("background-color:#dddddd", r.Day(19));
            foreach (int d in new[] { 11, 12, 13 }) { Assert.Contains("Trip", r.Day(d)); }
            Assert.DoesNotContain("Trip", r.Day(14));
            Assert.Contains("border-left:7px solid orange", r.Day(11));
            Assert.Contains("more..", r.Day(21));
            Assert.DoesNotContain("Retro", r.Day(21));
            Assert.Contains("background-color:Navy", r.Body);
            Assert.Contains("background-color:#EEEEEE", r.Body);
            Assert.Contains("width:100px", r.Body);
            Assert.Contains("height:80px", r.Body);
        }
    }
}
