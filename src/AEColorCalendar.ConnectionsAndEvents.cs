/*
 * Lets the calendar web part act as a connection consumer and respond to navigation events. When a
 * filter provider connects, it finds the target web and list from the site setting, the "list"
 * query string or the configured list name. It then offers either every list field or the view's
 * fields, plus any audience column, to the provider as filter parameters. A field provider's value
 * comes back through a callback that sets myConnField and myFieldReceived. Month changes update
 * calendarDate and the hidden date box, stepping by one week in week view, and can save the month
 * in session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace AEColorCalendarWebpart
{
    public partial class AEColorCalendar : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Because AllowsMultipleConnections is true, this runs once for each connected provider,
        /// and each provider is added to filterProviders.
        /// </summary>
        [ConnectionConsumer("Filter Values", "AEColorCalendarFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            dmp += "<li>Set Consumer Filter Connection (IFilterValues)";
            LogEvent("CC START LOGGING..");
            filterProviders.Add(filterProvider);

            if (filterProvider != null)
            {
                List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();
                SPSite siteToRun = null;
                SPWeb webToRun = null;
                bool usingContextSite = false;
                // A value starting with "http" is opened as its own site collection. Any other
                // non-empty value is a web under the current site collection, and an empty value
                // uses the current web.
                if (!String.IsNullOrEmpty(_SiteName))
                { if (_SiteName.StartsWith("http"))
                    {
                        // Tells the finally block to dispose the SPSite, since this method created
                        // it.
                        externalSite = true;
                        siteToRun = new SPSite(_SiteName);
                        webToRun = siteToRun.OpenWeb();
                    }
                    else
                    {
                        try
                        {
                            usingContextSite = true;
                            siteToRun = SPContext.Current.Site;
                            webToRun = siteToRun.OpenWeb(_SiteName);
                        }
                        catch (Exception e) { lit += "Site Name Error:" + e.Message; return; }
                    }
                }
                else
                { webToRun = SPContext.Current.Web; }

                try {
                string lName = _ListName;

                // A "list" query-string value takes precedence over the configured list name.
                if (HttpContext.Current.Request.QueryString["list"] != null)
                { lName = HttpContext.Current.Request.QueryString["list"]; }

                // Reduces the name to the bare list title. For example, "!Events|x;y" loses the
                // "!" to give "Events|x;y", the part before "|" gives "Events|x", and the part
                // before ";" gives "Events".
                if (lName.StartsWith("!"))
                { lName = lName.Substring(1);}

                if (lName.Contains("|"))
                    { lName = lName.Split('|')[0]; }

                    string[] nameBits = lName.Split(';');
                    lName = nameBits[0];
                
                SPList l = webToRun.Lists[lName];
                SPView lView = null;
                // An empty viewName uses the list's default view.
                if (!String.IsNullOrEmpty(viewName))
                {
                    lView = l.Views[viewName];
                }
                else
                { lView = l.DefaultView; }
                dmp += ":" + lView.Url;
                // Every list field becomes a parameter, hidden and read-only fields included. The
                // Hidden and ReadOnlyField checks only decide what goes into the trace.
                if (useListFields || _Options.Contains("listfields=1"))
                {
                    foreach (SPField f in l.Fields)
                    {
                        if ((!f.Hidden) && (!f.ReadOnlyField) && detailTrace)
                        { dmp += "<br>+ " + f.InternalName;  }
                        // Encoded spaces are decoded, so "Event_x0020_Type" is offered as "Event
                        // Type".
                        consumerParameters.Add(new ConsumerParameter(f.InternalName.Replace("_x0020_", " "),
                                               ConsumerParameterCapabilities.SupportsMultipleValues |
                                               ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsEmptyValue));
                    }
                }
                else
                {
                    foreach (string s in lView.ViewFields)
                    {
                        if (detailTrace)
                            dmp += "<br>- " + s;
                        consumerParameters.Add(new ConsumerParameter(s.Replace("_x0020_", " "),
                                               ConsumerParameterCapabilities.SupportsMultipleValues |
                                               ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsEmptyValue));
                    }
                    // Only the first matching field is added. A field named "Audience" overrides
                    // the configured audienceColumn, which keeps the later check consistent.
                    foreach (SPField f in l.Fields)
                    {
                        if (f.InternalName == "Audience" || f.InternalName == audienceColumn)
                        {
                            if (f.InternalName == "Audience") { audienceColumn = "Audience"; }
                            consumerParameters.Add(new ConsumerParameter(audienceColumn.Replace("_x0020_", " "),
                                   ConsumerParameterCapabilities.SupportsMultipleValues |
                                   ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsEmptyValue));
                            break;
                        }
                    }
                }

                filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(consumerParameters));
                } finally {
                // The web is disposed when it was opened here. The SPSite is disposed only when
                // externalSite is set.
                if (!String.IsNullOrEmpty(siteName) || usingContextSite)
                {
                    if (externalSite) { siteToRun.Dispose(); }
                    webToRun.Dispose();
                }
                }
            }
        }

        /// <summary>
        /// Null values are ignored. Any non-null value is cast to string and recorded, with
        /// myFieldReceived marking that a value arrived.
        /// </summary>
        void ReceiveField(object objField)
        {
            if (objField != null)
            {
                myConnField = (string)objField;
                this.myFieldReceived = true;
                dmp += "<li>Date received via connection="+myConnField;
            }

        }

        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            // The value is not returned directly; the provider delivers it later through
            // ReceiveField.
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        /// <summary>
        /// When logging is on, each call opens, appends a timestamped line to aelog.txt in the
        /// layouts folder, and closes the file. Elevated privileges run the write under the
        /// application pool identity.
        /// </summary>
        void LogEvent(string message)
        {
            if (logging)
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    StreamWriter w = new StreamWriter(HttpContext.Current.Server.MapPath("~/_layouts") + "\\aelog.txt", true);
                    w.WriteLine(DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + ":" + message);
                    w.Flush();
                    w.Close();
                });
            }
        }

             /// <summary>
             /// Only records the click in ExportClicked; no export happens in this handler.
             /// </summary>
             void Export_Click(object sender, EventArgs e)
        {
            if (trace)  
                dmp += "<li>Export clicked for " + calendarDate + "|" + tboxCurDate.Value;
            ExportClicked = true;
        }

        void cv_MonthChanged(object sender, MonthChangedEventArgs e)
        {
            if (trace) { dmp += "<li><b>MonthChanged</b><br>New Date=" + e.NewDate.ToShortDateString(); }
            monthChanged = true;
            // In week view, each month-navigation click is treated as a one-week step. The
            // direction comes from comparing the new and previous dates.
            if (weekView)
            {
                int forwardbackward = 1;
                if (e.NewDate < e.PreviousDate)
                { forwardbackward = -1; }

                // An empty date box is first filled with siteToday shifted by
                // backToFirstDayOfWeek, so there is a starting week to step from.
                if (String.IsNullOrEmpty(tboxCurDate.Value))
                {
                    DateTime d = siteToday.AddDays(backToFirstDayOfWeek);
                    tboxCurDate.Value = d.ToShortDateString();
                }
                DateTime newTboxDate = DateTime.Parse(tboxCurDate.Value);
                 if (trace){dmp += "|TBOX=" + tboxCurDate.Value; }
                newTboxDate = newTboxDate.AddDays(forwardbackward * 7);
                tboxCurDate.Value = newTboxDate.ToShortDateString();
                if (trace) { dmp += "|" + newTboxDate.ToShortDateString(); }
                // If the step stays in the same month, for example from the 10th to the 17th, the
                // calendar stays on the previous month. If it crosses into another month, for
                // example from the 28th to the 4th, calendarDate follows e.NewDate.
                if (newTboxDate.Month == e.PreviousDate.Month)
                { if(trace){dmp+="|STAY";}
                    calendarDate = e.PreviousDate;
                    cv.VisibleDate = calendarDate;
                }
                else
                {calendarDate = e.NewDate; 
                    if(trace){dmp+="|MOVE ON";}}

             
            }
            else
            {
                calendarDate = e.NewDate;
                tboxCurDate.Value = e.NewDate.ToShortDateString();
            }
            // Saves e.NewDate's year and month, even in week view when the shown month stays the
            // same.
            if (useSessionState ) // remember the month
            {
                HttpContext.Current.Session["year"]=e.NewDate.Year;
                HttpContext.Current.Session["month"]=e.NewDate.Month;
            }
        }
    }
}
