/*
 * Covers the trial countdown, refused license keys from the attribute, the license file and the
 * editor, and what renders once the trial ends. Trial age comes from an InstallDate written into
 * the page's personalization file before the first request.
 */
using System;
using System.IO;
using Xunit;

namespace AEColorCalendarWebpart.Tests
{
    // No key passes here: the tests run inside the trial.
    public class LicenseTests
    {
        const string March = "ListName=\"Calendar\" CalendarStartDate=\"03/01/2030\" ShowTitles=\"true\" ";
        static readonly string Signature = new string('A', 103);

        // InstallDate as the host page keeps it, in App_Data/<page file name>.personalization.
        static string Installed(string page, int daysAgo)
        {
            // Dates are written in invariant yyyy-MM-dd, counted back from today.
            File.WriteAllText(Path.Combine(PageHost.AppDir, "App_Data", page + ".personalization"), "InstallDate=" + DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "\n");
            return page;
        }

        [Fact]
        public void TrialRunsThirtyDaysThenOnlyTheMessageRenders()
        {
            // Installed 29 days ago leaves 30 − 29 = 1 day; at 30 days the trial has expired.
            Response lastDay = PageHost.Get(Installed(PageHost.Page("trial", March), 29));
            Assert.Contains("Trial version: 1 days left", lastDay.Body);
            Assert.Contains("Board meeting", lastDay.Body);
            Response expired = PageHost.Get(Installed(PageHost.Page("expired", March + "IcalExport=\"true\""), 30));
            Assert.Contains("The trial period has expired", expired.Body);
            Assert.DoesNotContain("cal_cv", expired.Body);
            Assert.DoesNotContain("Board meeting", expired.Body);
            // After expiry an iCal postback must not produce calendar data either.
            Assert.DoesNotContain("BEGIN:VCALENDAR", expired.Post("__ICAL", "1").Body);
        }

        [Fact]
        public void RefusedKeysShowWhyAndFallBackToTheTrial()
        {
            // no signature token, a wrong product, and a well-formed key whose signature fails
            string[] keys = { "not-a-key", "XXXX-5-1-0-0-20200101-0-0-" + Signature, "AECC-5-1-DEADBEEF-2-20200101-0-0-" + Signature };
            for (int i = 0; i < keys.Length; i++)
            {
                Response r = PageHost.Get(PageHost.Page("key" + i, March + "LicenseKey=\"" + keys[i] + "\""));
                Assert.Contains("License Key Error: the key is not valid", r.Body);
                Assert.Contains("Trial version: 30 days left", r.Body);
                Assert.Contains("Board meeting", r.Body);
            }
        }

        [Fact]
        public void KeyIsReadFromTheLicenseFile()
        {
            string folder = Path.Combine(PageHost.AppDir, "Features", "AEColorCalendarWebpart");
            Directory.CreateDirectory(folder);
            // Written before the page is requested; the finally block removes the Features folder
            // so later tests run without a key file.
            File.WriteAllText(Path.Combine(folder, "License.txt"), "AECC-5-1-0-2-20200101-0-0-" + Signature + "\n");
            try
            {
                Response r = PageHost.Get(PageHost.Page("licensefile", March));
                Assert.Contains("License Key Error: the key is not valid", r.Body);
                Assert.Contains("Trial version:", r.Body);
            }
            finally { Directory.Delete(Path.Combine(PageHost.AppDir, "Features"), true); }
        }

        [Fact]
        public void EditorShowsVersionFarmAndStateAndAppliesAKey()
        {
            // Installed 5 days ago leaves 25 trial days.
            Response editor = PageHost.Get(Installed(PageHost.Page("editor", March), 5) + "?edit=1");
            Assert.Contains("Version: 2.1.74", editor.Body);
            Assert.Contains("Farm: A1B2C3D4 (3 servers - Multi Farm)", editor.Body);
            Assert.Contains("Trial: 25 days left", editor.Body);
            Assert.DoesNotContain("License Key Error", editor.Body);
            string key = "AECC-5-1-0-2-20200101-0-0-" + Signature;
            // Posts the key through the editor's licenseKey field; the refused key stays in the
            // box and the trial count is unchanged.
            Response applied = editor.Post("", "", "cal_editorPart$licenseKey", key);
            Assert.Contains("License Key Error: the key is not valid", applied.Body);
            Assert.Contains("value=\"" + key + "\"", applied.Body);
            Assert.Contains("Trial: 25 days left", applied.Body);
            // A later plain GET still shows the key error, so the applied key was kept for the
            // page.
            Assert.Contains("License Key Error: the key is not valid", PageHost.Get("editor.aspx").Body);
        }
    }
}
