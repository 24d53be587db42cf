/*
 * Renders each day cell of an ASP.NET Calendar as one HTML fragment built from SharePoint list
 * items. It first decides whether the cell is shown at all, using the weekend, Sunday, week-view
 * and other-month rules. It then walks every item of each loaded list in listItems, keeps those
 * whose start-to-end dates cover the day and that pass the connected filters, audience groups and
 * calendar or status selections, and appends one styled event box per kept item. Box colours come
 * from the catNames/catColors and statNames/statColors collections, which must be filled before
 * the Calendar renders. Trace text collects in dmp and visible errors in lit, both shared across
 * cells, and the handler also writes tboxCurDate, dayRenderCount and sometimes tinyBox.
 */
using System;
using System.Globalization;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace AEColorCalendarWebpart
{
    public partial class AEColorCalendar : WebPart
    {
		/// <summary>
		/// Handler for the Calendar's DayRender event, run once for each day cell the Calendar
		/// renders. Everything is collected in the local calsp string, and the cell's content is
		/// replaced only at the very end, unless an early return leaves the cell hidden or as the
		/// Calendar made it.
		/// </summary>
		void cv_DayRender(object sender, DayRenderEventArgs e) {
		    // step records how far item processing got, and the outer catch reports it with the
		    // error message. For example, 'DayRender error:.../7' points at reading the title
		    // column.
		    int step = 0;
		    // When cvOk is false, the cell keeps whatever the Calendar control produced by itself.
		    if (!cvOk) { return; }

		    // **** START dayRender ****
		    CalendarDay day = e.Day;
		    TableCell cell = e.Cell;

		    // detailTrace is the more verbose trace level: besides this per-day entry, it logs
		    // each item's raw start and end text, while plain trace logs only the items that fall
		    // on the day.
		    if (detailTrace) dmp += "<li><b>DAYRENDER:" + day.Date.ToString() + "</b>";
		    DayOfWeek weekDay = day.Date.DayOfWeek;
		    // With customWeekend, Friday and Saturday are painted with weekendStyle. That value
		    // must be an HTML colour string that ColorTranslator.FromHtml can read, and the
		    // Calendar's IsWeekend flag plays no part here.
		    if (customWeekend) {
		        if (day.Date.DayOfWeek == DayOfWeek.Friday || day.Date.DayOfWeek == DayOfWeek.Saturday) {
		            cell.BackColor = System.Drawing.ColorTranslator.FromHtml(weekendStyle);
		        }
		    }

		    // Sunday is dropped only when day.IsWeekend is also true. The cell is hidden and
		    // emptied, and no items are read for it.
		    if (day.IsWeekend && hideSunday) {
		        if (day.Date.DayOfWeek == DayOfWeek.Sunday) {
		            cell.Visible = false;
		            cell.Text = String.Empty;
		            return;
		        }
		    }

		    // When hideWeekend and customWeekend are both set, Friday and Saturday are hidden
		    // instead of the days IsWeekend reports. The else branch below covers hideWeekend on
		    // its own.
		    if (hideWeekend && customWeekend) {
		        if (trace) dmp += "<li>day of week:" + day.Date + "=" + (int)weekDay;
		        if (weekDay == DayOfWeek.Friday || weekDay == DayOfWeek.Saturday) {
		            if (trace) dmp += "..skip";

		            cell.Visible = false;
		            cell.Text = String.Empty;
		            return;
		        }
		    }
		    else if (hideWeekend && day.IsWeekend) {
		        // Plain hideWeekend hides every day the Calendar marks as weekend, with the same
		        // hide-and-empty steps as above.
		        cell.Visible = false;
		        cell.Text = String.Empty;
		        return;
		    }

		    // Week view shows only seven consecutive days, starting at the date held in
		    // tboxCurDate. Every other cell of the month grid is hidden.
		    if (weekView) {
		        // this is for the week view control

		        if (String.IsNullOrEmpty(tboxCurDate.Value)) {
		            // first call
		            DateTime d = siteToday.AddDays(backToFirstDayOfWeek);
		            // On the first render the week start is the site's today shifted by
		            // backToFirstDayOfWeek days, stored as short-date text. Later renders and
		            // postbacks then read the same week start.
		            tboxCurDate.Value = d.ToShortDateString();
		        }

		        // The stored text is parsed with the current culture, so it must have been written
		        // by ToShortDateString under that same culture.
		        DateTime firstdate = DateTime.Parse(tboxCurDate.Value);

		        // get day of week
		        int dayOfWeek = Convert.ToInt32((day.Date - firstdate).TotalDays);
		        if (trace) dmp += "<li>Day=" + day.Date+ "|" + firstdate.Date+ "|" + dayOfWeek;

		        // dayOfWeek is the whole-day offset from the week start. For a week starting on
		        // the 3rd, the 3rd gives 0 and the 9th gives 6, so both are kept. The 10th gives 7
		        // and is hidden, as is any day before the start.
		        if (dayOfWeek < 0 || dayOfWeek >= 7) {
		            if (trace) dmp += " ..hide";
		            cell.Visible = false;
		            cell.Text = String.Empty;
		            return;
		        }
		    }

		    // Empty out the control in case the Calendar web control
		    // did render some content for this cell.
		    if (_HideOtherMonths && day.IsOtherMonth) {
		        // Other-month days keep the content the Calendar wrote, or get a non-breaking
		        // space when hideOtherMonthDays is set. No items are rendered for them either way.
		        if (hideOtherMonthDays) cell.Text = "&nbsp;";
		        return;
		    }

		    // From here on the cell belongs to this handler. Any child controls the Calendar added
		    // are removed before the Label holding calsp is appended at the end.
		    cell.Controls.Clear();
		    // minRowHeight sets a fixed pixel height in month view only. In week view the cell
		    // stretches to the full row height.
		    if (minRowHeight > 0 && !weekView) {
		        cell.Height = Unit.Pixel(minRowHeight);
		    }
		    else if (weekView) {
		        cell.Height = Unit.Percentage(100);
		    }

		    // modify cell layout 
		    int nbrdays = 7;
		    // nbrdays is the number of visible columns: 6 when Sunday is hidden, 5 when the
		    // weekend is hidden, otherwise 7. hideSunday wins when both flags are set.
		    if (hideSunday) { nbrdays = 6; } else if (hideWeekend) { nbrdays = 5; }

		    // Without a fixed calendarWidth, or in tile mode, widths are percentages: integer
		    // division gives 14 for seven columns and 20 for five, while a hidden Sunday uses a
		    // fixed 17. With calendarWidth 700 and seven columns, each cell gets 100 pixels.
		    if (calendarWidth == 0 || isTile) {
		        if (hideSunday) { cell.Width = Unit.Percentage(17); } else { cell.Width = Unit.Percentage(100 / nbrdays); }
		    } else {
		        cell.Width = Unit.Pixel(calendarWidth / nbrdays);
		    }

		    // approxItemWidth is the pixel width used for cropped titles. A 700-pixel calendar
		    // with 5 columns crops at 140 pixels, and a calendar with no fixed width falls back to
		    // 75.
		    int approxItemWidth = calendarWidth / nbrdays;
		    if (calendarWidth == 0) { approxItemWidth = 75; }

		    bool bAllDay = false; // an all-day event
		    bool bSubTitled = false; // do we need to add the day title?
		    // Details are omitted when titles and both times are off and titles are cropped, or
		    // whenever tinyBox is on. This flag later decides the box height and whether a click
		    // on the whole box opens the details dialog.
		    bool bOmitDetails = (!_ShowTitles && !showTimes && !showEndTime && _CropTitles);
		    if (tinyBox) bOmitDetails = true;

		    int listID = 0;
		    string lbl = "";

		    // Without a configured dayStyle, the day number is grey, or black for today. A
		    // configured style is used as it is, also for today.
		    string daystyle = dayStyle;
		    if (string.IsNullOrEmpty(dayStyle)) {
		        daystyle = "color:#808080";
		        if (day.IsToday) { daystyle = "color:#000000"; }
		    }

		    // popup link
		    string popuplink = "";
		    string popuptag = "span";
		    string popuptip = "";
		    // On SharePoint 2010-style pages with _OpenDayView, the day number becomes a clickable
		    // block. It opens a modal dialog with either the new-item form for this date or the
		    // day view.
		    if (_OpenDayView && SP2010) {
		        popuptip = " title='open Day..'";
		        DateTime thisdate = new DateTime(day.Date.Year, day.Date.Month, day.Date.Day);
		        string t1 = thisdate.ToString("d");

		        // The short-date text goes into a query string. Each '/' becomes '-' when
		        // dashDateSeparator is set, or the URL-encoded '%2F' otherwise, and any other
		        // separator the culture uses is left as it is.
		        if (dashDateSeparator) {
		            t1 = t1.Replace("/", "-");
		        } else {
		            t1 = t1.Replace("/", "%2F");
		        }

		        // openDayAddItem makes the click open newItemURL with CalendarDate preset. The
		        // page refreshes when that dialog closes.
		        if (openDayAddItem) {
		            popuplink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + newItemURL + "?CalendarDate=" + t1 + "', title:'New Event', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
		            popuptip = " title='add new event..'";
		        } else {
		            // The default target is calendarURL with CalendarPeriod=day. A dayviewLink
		            // replaces it: its {date} placeholder is filled in and the result is appended
		            // to calendarWebUrl.
		            string turl = calendarURL + "?CalendarDate=" + t1 + "&CalendarPeriod=day";
		            if (!string.IsNullOrEmpty(dayviewLink)) {
		                string td2 = dayviewLink;
		                td2 = td2.Replace("{date}", t1);
		                turl = calendarWebUrl + td2;
		            }
		            popuplink = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + turl + "', title:'Calendar', showMaximized:true})}tdql1();\"";
		        }

		        // The clickable version is a full-width div with a grey background and a pointer
		        // cursor. Because daystyle is appended after these rules, settings in it still
		        // win.
		        popuptag = "div";
		        daystyle = "width:100%;background-color:#ececec;cursor:pointer;cursor:hand;" + daystyle;
		    }

		    // render day number
		    string calsp = "\n<" + popuptag + popuptip + " class=AECCdaystyle style='" + daystyle + "'" + popuplink + ">" +
								   day.DayNumberText + "</" + popuptag + ">";

		    // itemCount counts the items that pass every filter for this day. The items-per-day
		    // limit and the final box height both use it.
		    int itemCount = 0;
		    step = 1;
		    // moreexpand turns true once the hidden overflow container has been opened. This makes
		    // it open once per cell, and it is closed after the loop.
		    bool moreexpand = false;

		    // listOK gates all item work. When it is false, the cell shows only the day number.
		    if (listOK) {
		        try // for locked documents
		        {
		            // Lists are processed in index order n. n also selects the matching entries of
		            // listDisplayName, viewNames, calendarNames, statColors, detailsViewURL,
		            // calendarUrl and listGuid.
		            for( int n = 0; n < nbrLists; n++) {
		                foreach( SPListItem li in listItems[n]) {
		                    // dayRenderCount counts every item examined in every cell, not only
		                    // the items shown, so it grows with items times rendered days.
		                    dayRenderCount++;

		                    step = 2;
		                    // A start value of the form 'prefix;#value' keeps only the part after
		                    // ';#'. A value that begins with ';#' stays whole, because only
		                    // positions above 0 are cut. Convert.ToDateTime then parses it with
		                    // the current culture.
		                    string ts1 = li[startTimeField].ToString();
		                    int ik = ts1.IndexOf( ";#" );
		                    if( ik > 0) { ts1 = ts1.Substring( ik + 2 ); }
		                    // Do standard stuff

		                    DateTime itemStart = Convert.ToDateTime(ts1);

		                    if (detailTrace) dmp += "<li>DayRender:" + ts1 + " - ";

		                    step = 3;
		                    // An empty end field leaves ts1 holding the start text. Such an item
		                    // ends when it starts and shows on its start day only.
		                    if (li[endTimeField] != null) {
		                        ts1 = li[endTimeField].ToString();
		                    }
		                    ik = ts1.IndexOf( ";#" );
		                    if( ik > 0) { ts1 = ts1.Substring( ik + 2 ); }
		                    DateTime itemEnd = Convert.ToDateTime( ts1 );

		                    step = 4;
		                    if (detailTrace) dmp += ts1;

		                    // Multi-day means strictly more than 24 hours. An item from 09:00 one
		                    // day to 09:00 the next spans exactly 1 day and does not count.
		                    bool multidayevent = (itemEnd - itemStart).TotalDays > 1;
			
		                    // Only date parts are compared, so the range is inclusive at both
		                    // ends. An item from Monday 23:00 to Wednesday 01:00 appears on
		                    // Monday, Tuesday and Wednesday.
		                    if( DateTime.Compare( itemStart.Date, day.Date.Date ) <= 0 && DateTime.Compare( day.Date.Date, itemEnd.Date ) <= 0) {
		                        // start Render
		                        if (trace) dmp += "<li><b>ID " + li.ID + "</b>=" + itemStart.ToString() + "|" + itemStart.Kind;

		                        string sflt = fTemplate;
		                        // A field template that starts with '=' is an HTML template with
		                        // {Column} placeholders, rendered after the box content. Any other
		                        // non-empty fTemplate is a ';'-separated list of extra columns.
		                        bool bTemplate = sflt.StartsWith( "=" );

		                        // With no filter connections, every item passes. With connections,
		                        // each one whose column and value are both set must pass, and
		                        // connections with an empty column or value are ignored.
		                        bool bFilter = ( nbrFilterConnections == 0);
		                        bool doFilter = false;

		                        for( int i1 = 0; i1 < nbrFilterConnections; i1++ ) {
		                            if (!string.IsNullOrEmpty( filterConnectionColumn[i1] ) && !string.IsNullOrEmpty( filterConnectionValues[i1] )) {
		                                bFilter = false;
		                                doFilter = true;
		                                // Spaces in the connected column name are written as
		                                // _x0020_, so the item field is looked up by its internal
		                                // name.
		                                string f1 = filterConnectionColumn[i1].Replace( " ", "_x0020_" );

		                                if (trace) dmp += "<br>checking filter '" + f1 + "':";

		                                try {
		                                    if (li[f1] != null) {
		                                        string fv = li[f1].ToString();
		                                        // A lookup-style value drops the text before its
		                                        // first ';#'. If more ';#' remain, the value is
		                                        // split on '#' and numeric id parts are dropped. For
		                                        // '1;#Red;#2;#Blue' this gives 'Red;#2;#Blue', then
		                                        // 'Red', '2' and 'Blue', and finally 'Red|Blue'.
		                                        if (fv.Contains(";#")) {
		                                            ik = fv.IndexOf(";#");
		                                            fv = fv.Substring(ik + 2);

		                                            // if multiple values
		                                            if (fv.Contains(";#")) {
		                                                string[] s2 = fv.Split('#');
		                                                fv = "";
		                                                for (int i2 = 0; i2 < s2.Length; i2++) {
		                                                    string v2 = s2[i2].TrimEnd(';', '#');
		                                                    // check if number
		                                                    int ix2 = 0;
		                                                    if (!Int32.TryParse(v2, out ix2)) {
		                                                        if (!string.IsNullOrEmpty(fv)) { fv += "|"; }
		                                                        fv += v2;
		                                                    }
		                                                }
		                                            }
		                                        } else if (f1 == audienceColumn) {
		                                            // replace ; with |
		                                            fv = fv.Trim(';');
		                                            fv = fv.Replace(";", "|");
		                                        }

		                                        if (trace) dmp += fv + "=" + filterConnectionValues[i1];

		                                        // Both sides are '|'-separated lists, and the
		                                        // connection passes as soon as any item value
		                                        // matches any filter value. 'Red|Blue' against
		                                        // 'Green|Blue' passes on Blue.
		                                        string[] fval = fv.Split('|');
		                                        // check list of filter conditions against each item
		                                        string[] fvals = filterConnectionValues[i1].Split('|');
		                                        for (int n1 = 0; n1 < fvals.Length; n1++) {
		                                            for (int n2 = 0; n2 < fval.Length; n2++) {
		                                                // filterWildcard '%' tests a case-insensitive
		                                                // prefix, '%%' a case-insensitive substring, and any
		                                                // other value a case-sensitive exact match.
		                                                switch (filterWildcard) {
		                                                    case "%":
		                                                        if (trace) dmp += "/startswith? " + fval[n2] + " - " + fvals[n1];
		                                                        bFilter = fval[n2].ToLower().StartsWith( fvals[n1].ToLower() );
		                                                        break;
												
		                                                    case "%%":
		                                                        if (trace) dmp += "/contains? " + fval[n2] + " - " + fvals[n1];
		                                                        bFilter = fval[n2].ToLower().Contains( fvals[n1].ToLower() );
		                                                        break;
												
		                                                    default:
		                                                        if (trace) dmp += "<br>exact? " + fval[n2] + " - " + fvals[n1];
		                                                        bFilter = fval[n2] == fvals[n1];
		                                                        if (trace) dmp += "|" + bFilter;
		                                                        break;
		                                                }

		                                                // bFilter holds only the result of the last
		                                                // comparison. The two breaks stop at the first
		                                                // match, so a later mismatch cannot overwrite it.
		                                                if (bFilter) { break; }
		                                            }

		                                            if (bFilter) { break; }
		                                        }
		                                    } else if (f1 == audienceColumn) {
		                                        // audience column is empty, show for all
		                                        bFilter = true;
		                                    }
		                                }
		                                catch (Exception e1) {
		                                    dmp = dmp + "<li>Filter Error:" + e1.Message;
		                                }

		                                if (bFilter && trace) dmp += " ..pass";

		                                // Connections combine as AND: the first failing one stops
		                                // the check and drops the item. An exception before any
		                                // comparison is written to dmp even without trace, and it
		                                // leaves bFilter false.
		                                if (!bFilter) { break; }						// one condition is enough to omit
		                            }
		                        }

		                        // An item is kept when all active connections passed, or when no
		                        // connection had both a column and a value and
		                        // showAllifEmptyFilters is set. If connections are configured but
		                        // all empty and that flag is off, nothing is shown.
		                        if (bFilter || (!doFilter && showAllifEmptyFilters)) {
		                            // This second audience check applies to a custom audience
		                            // column of people and groups. The built-in
		                            // Target_x0020_Audiences name is excluded here.
		                            if (!string.IsNullOrEmpty( audienceColumn ) && audienceColumn != "Target_x0020_Audiences") {
		                                // Audience filtering

		                                if (li[audienceColumn] != null) {
		                                    string staf = li[audienceColumn].ToString();
		                                    if (trace) dmp += "<br>Audience=" + staf;

		                                    bool bgf = false;
		                                    SPWeb web = SPContext.Current.Web;
		                                    // The raw field text is parsed into user and group
		                                    // values against the current web.
		                                    SPFieldUserValueCollection fieldValues = new SPFieldUserValueCollection(web, staf);

		                                    for (int k = 0; k < fieldValues.Count; k++) {
		                                        SPFieldUserValue fieldValue = fieldValues[k];
		                                        if (trace) dmp += "<br>- checking " + fieldValue.ToString();

		                                        // check only for groups
		                                        if (fieldValue.User == null) // It is a group
		                                        {
		                                            if (trace) dmp += "|SPgroupID=" + fieldValue.LookupId;
		                                            // Only group entries are tested. Each group is
		                                            // resolved by id from the site groups, and the item
		                                            // stays if the current user belongs to any of them,
		                                            // so entries naming individual users never make an
		                                            // item visible.
		                                            SPGroup spGroup = web.SiteGroups.GetByID(fieldValue.LookupId);
		                                            bgf = web.IsCurrentUserMemberOfGroup(spGroup.ID);
		                                            if (trace) dmp += " .. " + bgf;
		                                            if (bgf) { break; }
		                                        }
		                                    }

		                                    // Failing the group check skips the item before it is
		                                    // counted. An empty audience field bypasses this
		                                    // block, so that item shows to everyone.
		                                    if (!bgf) {
		                                        if (trace) dmp += "<br>..skipping";
		                                        continue;
		                                    } // user groups check
		                                }	// else blank audience field - show to everyone
		                            }	// audience filtering

		                            step = 6;
		                            // External list items get no numeric ID here, so listID keeps
		                            // its earlier value in this cell, or 0. Their detail links use
		                            // BdcIdentity instead.
		                            if (!isExternalList) { listID = int.Parse( li["ID"].ToString() ); }
		                            if (li[titleColumn] != null) {
		                                step = 7;
		                                lbl = li[titleColumn].ToString();
		                                int ip = lbl.IndexOf(";#");
		                                // A title taken from a lookup-like field drops its 'id;#'
		                                // prefix.
		                                if (ip > 0) lbl = lbl.Substring(ip + 2);
		                            } else { lbl = ""; }

		                            if (!bSubTitled) {
		                                step = 8;
		                                bSubTitled = true;
		                            }

		                            // When the fAllDayEvent column exists, an empty value means
		                            // not all-day. Any other value must read True or False for
		                            // Convert.ToBoolean.
		                            if (hasAllDayField && li["fAllDayEvent"] == null) {
		                                step = 9;
		                                bAllDay = false;
		                            } else if (hasAllDayField) {
		                                bAllDay =
								   Convert.ToBoolean( li["fAllDayEvent"].ToString() );
		                            }

		                            if (trace) dmp += "<br>" + itemStart.ToString() + "-" + itemEnd + "=" + lbl +
													 "|" + bAllDay + "|" + multidayevent;

		                            step = 10;
		                            string tip = "";
		                            string st = "";
		                            // st is the time line used by the default tooltip and by the
		                            // 'Time' tooltip entry. For all-day items it is the first
		                            // localeString entry plus ':', and otherwise the start and end
		                            // short times joined by '-'.
		                            if (bAllDay) {
		                                if (!string.IsNullOrEmpty( localeString[0] )) {
		                                    st = localeString[0] + ":";
		                                }
		                            } else {
		                                st = itemStart.ToShortTimeString() + "-" + itemEnd.ToShortTimeString();
		                            }

		                            step = 11;
		                            // The default tooltip holds one line each for time, title
		                            // without apostrophes, location, the list display name when
		                            // more than one list is loaded, and description. A
		                            // tooltipTemplate later replaces all of it.
		                            tip = st + "\n" + lbl.Replace( "'", "" ) + "\n";

		                            // reg1 turns <br/> and <br /> into spaces, and reg2 then
		                            // strips every remaining tag lazily. 'A<br/>B <b>C</b>'
		                            // becomes 'A B C'.
		                            var reg1 =
					   new System.Text.RegularExpressions.Regex( @"<br\s*/>",
						System.Text.RegularExpressions.RegexOptions.IgnoreCase |
						System.Text.RegularExpressions.RegexOptions.Multiline );
		                            var reg2 =
					   new System.Text.RegularExpressions.Regex( @"<.*?>",
						System.Text.RegularExpressions.RegexOptions.IgnoreCase |
						System.Text.RegularExpressions.RegexOptions.Multiline );


		                            // A missing Location field throws and is swallowed, which
		                            // leaves loc empty and the tooltip without a location line.
		                            // Apostrophes in loc are backslash-escaped.
		                            string loc = "";
		                            try {
		                                step = 12;
		                                loc = li["Location"].ToString();
		                                loc = reg1.Replace( loc, " " );
		                                loc = reg2.Replace( loc, string.Empty );
		                                loc = loc.Replace( "'", "\\'" );
		                                tip = tip + loc + "\n";
		                            } catch { }

		                            if (nbrLists > 1) { 
		                                tip += listDisplayName[n]; 
		                            }

		                            // The field named by description is cleaned the same way, but
		                            // apostrophes become backticks. A missing field leaves desc
		                            // empty.
		                            string desc = "";
		                            try {
		                                step = 13;
		                                desc = li[description].ToString();
		                                desc = reg1.Replace( desc, " " );
		                                desc = reg2.Replace( desc, string.Empty );
		                                desc = desc.Replace("'", "`");

		                                tip = tip + "\n" + desc;
		                            }
		                            catch { }

		                            step = 14;
		                            // s2 collects the inline CSS for the event box, starting from
		                            // boxBorder. boxcolor is the title link's font colour and
		                            // stays empty unless a category match or a default supplies
		                            // one.
		                            string s2 = boxBorder;
		                            string boxcolor = "";
		                            // With categoryColumn 'View', the colour key is the name of
		                            // the view that list n came from, not a field value.
		                            bool isView = (categoryColumn == "View");

		                            // Category Color Code
		                            try {
		                                string cc = "";
		                                if (trace) dmp += "<br>Category Column=" + categoryColumn;

		                                if (isView) {
		                                    cc = viewNames[n];
		                                } else if (li[categoryColumn] != null) {
		                                    // Category
		                                    cc = li[categoryColumn].ToString();
		                                }

		                                if (!String.IsNullOrEmpty( cc )) {
		                                    if (trace) dmp += "<br>cat=" + cc;

		                                    // For Attendees, only the text up to and including the
		                                    // first ';#' is removed.
		                                    if (categoryColumn == "Attendees") {
		                                        // multiple values, get first one only
		                                        ik = cc.IndexOf(";#");
		                                        cc = cc.Substring(ik + 2);
		                                    } else if (!isView && !categoryColumn.Contains(":") && li.Fields.GetFieldByInternalName(categoryColumn).Type == SPFieldType.Calculated) {
		                                        cc = cc.Remove(0, cc.IndexOf("#") + 1);
		                                    } else if (cc.StartsWith(";#") && cc.EndsWith(";#")) {
		                                        cc = cc.Replace(";#", ",");
		                                        cc = cc.Trim(',');
		                                        int ix = cc.IndexOf(",");
		                                        if (ix > 0) { cc = cc.Substring( 0, ix ); }		
		                                    } else if (cc.Contains(";#")) {
		                                        // multiple values, remove ids
		                                        ik = cc.IndexOf(";#");
		                                        cc = cc.Substring(ik + 2);

		                                        // For several lookup values, only the first
		                                        // non-numeric part is kept: '1;#Red;#2;#Blue' gives
		                                        // 'Red'.
		                                        if (cc.Contains(";#")) {
		                                            string[] s1 = cc.Split('#');
		                                            cc = "";
		                                            for (int k = 0; k < s1.Length; k++) {
		                                                string cc1 = s1[k].TrimEnd(';', '#');

		                                                // check if number
		                                                int ix = 0;
		                                                if (!Int32.TryParse(cc1, out ix)) {
		                                                    if (!string.IsNullOrEmpty(cc)) { break; }
		                                                    cc += cc1;
		                                                }
		                                            }
		                                        }
		                                    } else if (cc.Contains("|")) {
		                                        // multiple values, remove internal info fields
		                                        string[] s4 = cc.Split(';');
		                                        // A value containing '|' is split on ';'. Only
		                                        // segments whose text from the '|' onward is exactly
		                                        // 37 characters long contribute their part before
		                                        // the '|', and those parts are joined with ';'. If
		                                        // none qualify, the value stays unchanged.
		                                        string s3 = "";
		                                        for (int k = 0; k < s4.Length; k++) {
		                                            int x = s4[k].IndexOf("|");
		                                            if (trace) dmp += "<li>Category meta check:" + (s4[k].Length - x);

		                                            if (s4[k].Length - x == 37) {
		                                                if (!string.IsNullOrEmpty( s3 )) { s3 += ";"; }
		                                                s3 += s4[k].Substring( 0, x );
		                                            }
		                                        }

		                                        if (!String.IsNullOrEmpty( s3 )) {
		                                            cc = s3;
		                                        }
		                                    }

		                                    // Moderation status codes 0, 1 and 2 become
		                                    // 'approved', 'rejected' and 'pending', so they can
		                                    // match category names. Other values pass through
		                                    // unchanged.
		                                    if (categoryColumn == "_ModerationStatus") {
		                                        if (trace) dmp += "..Moderation Status";

		                                        if (cc == "0") {
		                                            cc = "approved";
		                                        } else if (cc == "1") {
		                                            cc = "rejected";
		                                        } else if (cc == "2") {
		                                            cc = "pending";
		                                        }
		                                    }

		                                    // Colours are chosen in this order. A name found in
		                                    // catNames takes its background and font colour from
		                                    // the parallel catColors and catFontColors. Otherwise
		                                    // a Color field value is used, HTML-encoded and with
		                                    // no font colour. Otherwise defaultCategoryColor and
		                                    // its font colour apply. The name lookup is an exact,
		                                    // case-sensitive match.
		                                    int cati = catNames.IndexOf(cc);
		                                    if (cati >= 0) {
		                                        s2 = s2 + ";background-color:" + (string)catColors[cati];
		                                        boxcolor = (string)catFontColors[cati];
		                                    } else if (hasColorColumn && li["Color"] != null) {
		                                        s2 = s2 + ";background-color:" + SPHttpUtility.HtmlEncode(li["Color"].ToString());
		                                    } else if (!string.IsNullOrEmpty(defaultCategoryColor)) {
		                                        s2 = s2 + ";background-color:" + defaultCategoryColor;
		                                        boxcolor = defaultCategoryFontColor;
		                                    }


		                                    if (trace) dmp += "/" + cc + "=" + s2;
		                                } else if (!string.IsNullOrEmpty(defaultCategoryColor)) {
		                                    // An item with no category value still gets the
		                                    // default colours when defaultCategoryColor is set.
		                                    // Failing that, it gets a light grey background if it
		                                    // is all-day.
		                                    s2 = s2 + ";background-color:" + defaultCategoryColor;
		                                    boxcolor = defaultCategoryFontColor;
		                                } else if (bAllDay) {
		                                    s2 += ";background-color:#e7e7e7";
		                                }
		                            } catch (Exception ec1) {
		                                // Category errors are visible only in the trace. The box
		                                // keeps whatever s2 had reached.
		                                if (trace) {
		                                    dmp += "<li>Category Error:" + ec1.Message + "<br>" + ec1.StackTrace;
		                                }
		                            }

		                            try {
		                                // nbrLists is at least 1 inside this loop, so calendar
		                                // colour coding depends only on calendarColorCode and on
		                                // categories not coming from views. Otherwise the status
		                                // column, if set, drives the left border.
		                                if (nbrLists > 0 && !isView && calendarColorCode) {        // multiple calendars with
		                                    // When staPassed is set, the item stays only if some
		                                    // entry of statsPassed is found in statNames at
		                                    // position n. Skipped items are not counted.
		                                    if (!String.IsNullOrEmpty(staPassed)) {
		                                        bool bp1 = false;
		                                        for( int x = 0; x < statsPassed.Length; x++) {
		                                            int d1 = statNames.IndexOf(statsPassed[x]);
		                                            if (trace) dmp += "<br>Calendar Filter=" + d1;
		                                            if (n == d1) { bp1 = true; }
		                                        }

		                                        if (!bp1) { continue; }
		                                    }

		                                    // With listFilter, the border colour is found through
		                                    // the calendar's name in statNames. Otherwise
		                                    // statColors is indexed by list position directly, and
		                                    // lists beyond the end of statColors get no border.
		                                    if (listFilter) {
		                                        int is1 = statNames.IndexOf(calendarNames[n]);

		                                        if (trace) dmp += "<br>Calendar Color=" + calendarNames[n] + "|" + is1 + "|" + (string)statColors[is1];

		                                        if (is1 >= 0) {
		                                            s2 = s2 + ";border-left:7px solid " + (string) statColors[is1] + " !important";
		                                        }
		                                    } else {
		                                        if (statColors.Count > n) {
		                                            s2 = s2 + ";border-left:7px solid " + (string) statColors[n] + " !important";
		                                        }
		                                    }
		                                } else if (!string.IsNullOrEmpty(statusColumn)) {
		                                    // item Status
		                                    string stat = "";
		                                    if (li[statusColumn] != null) {
		                                        stat = li[statusColumn].ToString();
		                                    }

		                                    if (!String.IsNullOrEmpty( stat )) {
		                                        if (trace) dmp += "<br>Status=" + stat;

		                                        // Status text is normalised like the category:
		                                        // calculated values lose everything up to the first
		                                        // '#', and Boolean values become Yes or No. Wrapped
		                                        // lists keep their first entry, lookups keep the
		                                        // part after the first ';#', and '|' values keep
		                                        // their parts from qualifying segments.
		                                        if (li.Fields.GetFieldByInternalName(statusColumn).Type == SPFieldType.Calculated) {
		                                            stat = stat.Remove(0, stat.IndexOf("#")+1);
		                                        }
		                                        else if( li.Fields.GetField( statusColumn ).Type == SPFieldType.Boolean ) {
		                                            if( stat == "True" ) {
		                                                stat = "Yes";
		                                            } else {
		                                                stat = "No";
		                                            }
		                                        } else if (stat.StartsWith( ";#" ) && stat.EndsWith( ";#" )) {
		                                            stat = stat.Replace(";#", ",");
		                                            stat = stat.Trim(',');
		                                            int ix = stat.IndexOf(",");
		                                            if (ix > 0) { stat = stat.Substring(0, ix); }
		                                        } else if (stat.Contains(";#")) {
		                                            ik = stat.IndexOf(";#");
		                                            stat = stat.Substring(ik + 2);
		                                        } else if (stat.Contains("|")) {
		                                            // multiple values, remove internal info fields
		                                            string[] s6 = stat.Split(';');
		                                            string s3 = "";
		                                            for (int k = 0; k < s6.Length; k++) {
		                                                int x = s6[k].IndexOf("|");
		                                                if (trace) dmp += "<li>Status meta check:" + (s6[k].Length - x);

		                                                if (s6[k].Length - x == 37) {
		                                                    if (!string.IsNullOrEmpty(s3)) { s3 += ";"; }
		                                                    s3 += s6[k].Substring(0, x);
		                                                }
		                                            }

		                                            if (!String.IsNullOrEmpty(s3)) {
		                                                stat = s3; 
		                                            }
		                                        }

		                                        if (statusColumn == "_ModerationStatus") {
		                                            if (trace) dmp += "..Moderation Status";

		                                            if (stat == "0") {stat = "approved"; }
		                                            else if (stat == "1") { stat = "rejected"; }
		                                            else if (stat == "2") { stat = "pending"; }
		                                        }

		                                        // A status found in statNames adds a 7-pixel left
		                                        // border in its statColors colour. It is marked
		                                        // !important so it wins over stylesheet rules for
		                                        // the box.
		                                        int stati = statNames.IndexOf(stat);
		                                        if (stati >= 0) { 
		                                            s2 = s2 + ";border-left:7px solid " + (string)statColors[stati] + " !important";
		                                        }
		                                        if (trace) dmp += "/Status=" + stat + ":" + statColors[stati];
		                                    }

		                                    // A status selection in staPassed skips items whose
		                                    // normalised status is not listed. An item with no
		                                    // status has an empty stat and is skipped unless an
		                                    // empty entry is listed.
		                                    if (!String.IsNullOrEmpty(staPassed)) {
		                                        bool bo1 = false;
		                                        for (int x = 0; x < statsPassed.Length; x++) {
		                                            if (statsPassed[x] == stat) { bo1 = true; }
		                                        }

		                                        if (!bo1) { continue; }
		                                    }
		                                }
		                            } catch( Exception st1) {
		                                if (trace) dmp += "<br>Status Error:" + st1.Message;
		                            }

		                            // The counter rises before the limit test. With itemsPerDay 3,
		                            // the fourth passing item is the first to trigger overflow
		                            // handling.
		                            itemCount++;

		                            // limit number of items per day
		                            if (itemsPerDay > 0 && itemCount > (itemsPerDay)) {
		                                // step 5 is set only here, so an error reported with /5
		                                // comes from building the overflow link.
		                                step = 5;
		                                DateTime thisDay = new DateTime(itemStart.Year, itemStart.Month, itemStart.Day);
		                                // The short-date text gets the same '/' replacement as the
		                                // day-view link. morePeriod chooses the period the
		                                // calendar page opens with.
		                                string slink = thisDay.ToString("d");

		                                if (dashDateSeparator) {
		                                    slink = slink.Replace("/", "-");
		                                } else {
		                                    slink = slink.Replace("/", "%2F");
		                                }

		                                string lnk = calendarURL + "?CalendarDate=" + slink + "&CalendarPeriod=" + morePeriod;

		                                string dgd = ""; string dgd1 = "";
		                                // On SharePoint 2010-style pages the link opens a modal
		                                // dialog, with moreMaximized appended to its options, and
		                                // the href is just '#'. Otherwise the href is the calendar
		                                // URL itself.
		                                if (SP2010) {
		                                    dgd = " onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + lnk + "', title:'Calendar'" +
																	   moreMaximized + "})}tdql1();\"";
		                                    dgd1 = "#";
		                                } else { dgd = ""; dgd1 = lnk; }

		                                // With moreExpand, overflow items are still rendered,
		                                // inside a hidden div that is opened once per cell after
		                                // an expand button. Its ids join the month and day digits,
		                                // so month 3 and day 12 give '312'. Without moreExpand, a
		                                // plain show-more link ends all rendering for the cell.
		                                if (moreExpand) {
		                                    if (!moreexpand) {
		                                        string mx = day.Date.Month.ToString() + day.Date.Day.ToString();
		                                        calsp = calsp + "<a class=AECCshowmore href='javascript:moreExpand(" + mx +
															   ");'><img id='aeccExpandButton" + mx + "' border=0 src='/_layouts/images/expandbttn.gif' title='expand/collapse'> " + showMore + "</a><div id='aeccMoreExpand" + mx + "' style='display:none'>";
		                                    }

		                                    moreexpand = true;
		                                } else {
		                                    calsp = calsp + "<a class=AECCshowmore href='" + dgd1 + "'" + dgd +
																	 ">" + showMore + "</a>";
		                                    // Setting n to nbrLists makes the outer for loop end
		                                    // after this break, so items of later lists are not
		                                    // rendered either.
		                                    n = nbrLists;	// the later lists end here too
		                                    break;
		                                }
		                            }

		                            // temp becomes the item's link target. An empty temp means the
		                            // box gets no anchor and no click handler.
		                            string temp = "";
		                            if (_UseDetailsView) {
		                                // Detail links are built only with _UseDetailsView, and
		                                // only for signed-in users unless allowAnonymousUsers is
		                                // set.
		                                if (allowAnonymousUsers || !userIsAnonymous) {
		                                    // A custom detailViewLink other than 'Register' is a
		                                    // URL template. {title} and {location} are escaped
		                                    // with Uri.EscapeDataString, dates and times use the
		                                    // current culture, and {ed} uses the invariant short
		                                    // date.
		                                    if (!string.IsNullOrEmpty(detailViewLink) && detailViewLink != "Register") {
		                                        // replace all values by columns using {}

		                                        temp = detailViewLink;
		                                        temp = temp.Replace("{id}", listID.ToString());
		                                        temp = temp.Replace("{title}", Uri.EscapeDataString(lbl));
		                                        temp = temp.Replace("{location}", Uri.EscapeDataString(loc));
		                                        temp = temp.Replace("{startdate}", itemStart.ToShortDateString());
		                                        temp = temp.Replace("{enddate}", itemEnd.ToShortDateString());
		                                        temp = temp.Replace("{starttime}", itemStart.ToShortTimeString());
		                                        temp = temp.Replace("{endtime}", itemEnd.ToShortTimeString());
		                                        temp = temp.Replace("{startdatetime}", itemStart.ToString());
		                                        temp = temp.Replace("{enddatetime}", itemEnd.ToString());
		                                        temp = temp.Replace("{ed}", string.Format( CultureInfo.InvariantCulture, "{0:d}", itemStart ));
		                                    } else {
		                                        // External list items are addressed by BdcIdentity
		                                        // and carry the current page's path and query as
		                                        // Source.
		                                        if( isExternalList ) {
		                                            // external list
		                                            temp = detailsViewURL[n] + "?ID=" + li["BdcIdentity"] + "&Source=" +
														   System.Web.HttpContext.Current.Request.Url.PathAndQuery;
		                                        } else {
		                                            // standard lists
		                                            temp = detailsViewURL[n] + "?ID=" + listID;
		                                            if (li.Fields.ContainsField("fRecurrence")) {
		                                                // handle recurring events
		                                                try {
		                                                    SPField rapp = li.Fields.GetFieldByInternalName(
																			   "fRecurrence");
		                                                    if (trace) dmp += "<br>fRecurrence=" + li[rapp.ToString()].ToString();
		                                                    // When fRecurrence reads 'True' and EventType is not
		                                                    // '4', the ID gets '.0.', the start as a sortable
		                                                    // date-time and 'Z', as in 'ID=5.0.<start>Z'.
		                                                    // All-day items use the start date at midnight
		                                                    // unconverted, and others are converted to UTC
		                                                    // first.
		                                                    if (li[rapp.ToString()].ToString() == "True") {
		                                                        bool bEventType = false;
		                                                        if (li.Fields.ContainsField("EventType")) {
		                                                            rapp = li.Fields.GetFieldByInternalName("EventType");
		                                                            if (trace) dmp += "|EventType=" + li[rapp.ToString()].ToString();
		                                                            bEventType = li[rapp.ToString()].ToString() == "4";
		                                                        }

		                                                        if (!bEventType) {		// Exception
		                                                            if (bAllDay) {
		                                                                temp = temp + ".0." +
																	string.Format( "{0:s}", itemStart.Date ) + "Z";
		                                                            } else {
		                                                                temp = temp + ".0." +
																	string.Format( "{0:s}", itemStart.ToUniversalTime() ) + "Z";
		                                                            }
		                                                        }
		                                                    }
		                                                } catch (Exception eRecurring) {
		                                                    dmp += "<br>Recurrence Error:" + eRecurring.Message;
		                                                }
		                                            }

		                                            // Source is left out under SPFx. In the other case
		                                            // each '&' in it is encoded as %26, so the current
		                                            // query string stays inside the Source value.
		                                            if ( !isSPFx ) {
		                                                temp = temp + "&Source=" + System.Web.HttpContext.Current.Request.Url.PathAndQuery.Replace( "&", "%26" );
		                                            }
		                                        }
		                                    }
		                                }
		                            }

		                            try {
		                                if (li["URL"] != null) {
		                                    temp = li["URL"].ToString();
		                                    int i8 = temp.IndexOf(",");
		                                    if (i8 >= 0) {
		                                        temp = temp.Substring(0, i8);
		                                    }
		                                    // use first value
		                                    int i1 = temp.IndexOf(";#");
		                                    if (i1 > 0) {
		                                        temp = temp.Substring(i1 + 2);
		                                    }
		                                    // the link goes into href and onclick attributes: quotes escaped, then encoded
		                                    temp = SPHttpUtility.HtmlEncode(temp.Replace("'", "%27").Replace("\"", "%22"));

		                                    if (trace) dmp += "<br>URL=" + temp;
		                                }
		                            } catch {}

		                            // A trailing '/tiny' on the template switches on tinyBox. That
		                            // is an instance field, so it stays on for later items and
		                            // cells rendered by this object. The marker is removed from
		                            // this item's copy of the template only.
		                            if (!String.IsNullOrEmpty(sflt) && sflt.EndsWith( "/tiny" )) { tinyBox = true; sflt = sflt.Replace("/tiny", ""); }
		                            string extra = "";
		                            int itemCapacity = capacity;
		                            // Non-template text is a ';'-separated list of columns whose
		                            // values are joined with <br/> into extra. Columns with no
		                            // value are skipped and add no separator.
		                            if (!String.IsNullOrEmpty(sflt) && !bTemplate) {
		                                columns = sflt.Split(';');
		                                int ct = 0;

		                                for (int i = 0; i < columns.Length; i++) {
		                                    try {
		                                        if (li[columns[i]] != null) {
		                                            if (ct > 0) extra += "<br/>";
		                                            string extra1 = li[columns[i]].ToString();
		                                            if (trace) dmp += "<br>Extra=" + extra1;
		                                            // EventDate and EndDate show only the parsed times
		                                            // of the item, not the raw field text.
		                                            if (columns[i] == "EventDate") {
		                                                extra1 = itemStart.ToShortTimeString();
		                                            } else if (columns[i] == "EndDate") {
		                                                extra1 = itemEnd.ToShortTimeString();
		                                            } else if (columns[i] == "Capacity") {
		                                                itemCapacity = int.Parse(extra1);
		                                                if (!string.IsNullOrEmpty(registerLink)) {
		                                                    // hide seats
		                                                    extra1 = ""; 
		                                                }
		                                            } else if (li.Fields.GetField(columns[i]).Type ==
											 SPFieldType.URL) {
		                                                // Urls - take base url, ignore description
		                                                string extra2 = extra1;
		                                                ik = extra1.IndexOf(",");
		                                                if (ik >= 0) {
		                                                    extra2 = extra1.Substring(ik + 1);
		                                                    extra1 = extra1.Substring(0, ik);
		                                                }

		                                                extra1 = SPHttpUtility.HtmlEncode(extra1);
		                                                extra2 = SPHttpUtility.HtmlEncode(extra2);

		                                                if (extra1.EndsWith( ".png" ) || extra1.EndsWith( ".gif" ) || extra1.EndsWith( ".jpg" )) {
		                                                    // image
		                                                    extra1 = "<img src='" + extra1 + "'>";
		                                                } else {
		                                                    extra1 = "<a href='" + extra1 + "' target=_blank>" + extra2 + "</a>";
		                                                }
		                                            } else if( li.Fields.GetField( columns[i] ).Type == SPFieldType.Boolean ) {
		                                                if( extra1 == "True" ) {
		                                                    extra1 = "Yes";
		                                                } else {
		                                                    extra1 = "No";
		                                                }
		                                            } else if (li.Fields.GetField(columns[i]).Type ==
											 SPFieldType.DateTime) {
		                                                // Date-time values drop a midnight time written as
		                                                // '00:00:00', leaving the date text.
		                                                extra1 = extra1.Replace("00:00:00", "");
		                                            } else if( li.Fields.GetField( columns[i] ).Type == SPFieldType.Recurrence ) {
		                                                // recurring events
		                                                if( extra1 == "True" ) {
		                                                    extra1 = "<img src='/_layouts/images/recur.gif' border=0 title='recurring'>";
		                                                } else {
		                                                    extra1 = "";
		                                                }
		                                            } else {
		                                                if (trace) dmp += "|type=" + li.Fields.GetField(columns[i]).Type;
		                                                // Other fields drop a 'n;#' prefix, and a value
		                                                // starting with ';#' becomes a comma list. A value
		                                                // with further ';#' parts is split on ';' with
		                                                // numeric '#n' parts removed: '1;#Red;#2;#Blue' ends
		                                                // as 'Red, Blue'.
		                                                ik = extra1.IndexOf(";#");
		                                                if (ik > 0) extra1 = extra1.Substring(ik + 2);

		                                                if (extra1.StartsWith( ";#" )) {
		                                                    extra1 = extra1.Replace(";#", ",");
		                                                    extra1 = extra1.Trim(',');
		                                                } else if (extra1.Contains( ";#" )) {
		                                                    string[] ex = extra1.Split(';');
		                                                    extra1 = "";
		                                                    for( int i1 = 0; i1 < ex.Length; i1++) {
		                                                        if (ex[i1].StartsWith("#")) {
		                                                            string ex1 = ex[i1].Substring(1);
		                                                            int xi = 0;
		                                                            if (!Int32.TryParse(ex1, out xi)) {
		                                                                if (i1 > 0) { extra1 += ", "; }
		                                                                extra1 += ex1;
		                                                            }
		                                                        } else {
		                                                            if (i1 > 0) { extra1 += ", "; }
		                                                            extra1 += ex[i1];
		                                                        }
		                                                    }
		                                                } else if (extra1.Contains("|")) {
		                                                    // Values with '|' keep the text before '|' from
		                                                    // segments whose suffix from the '|' is 37
		                                                    // characters, joined by ', '.
		                                                    string[] ex = extra1.Split(';');
		                                                    string ex1 = "";
		                                                    for (int i1 = 0; i1 < ex.Length; i1++) {
		                                                        int x = ex[i1].IndexOf("|");
		                                                        if (trace) dmp += "<li>filter meta check:" + (ex[i1].Length - x);

		                                                        if (ex[i1].Length - x == 37) {
		                                                            if (!string.IsNullOrEmpty(ex1)) { ex1 += ", "; }
		                                                            ex1 += ex[i1].Substring(0, x);
		                                                        }
		                                                    }

		                                                    if (!String.IsNullOrEmpty(ex1)) {
		                                                        extra1 = ex1;
		                                                    }
		                                                }

		                                                // Note and Calculated values are inserted as HTML
		                                                // without encoding, so markup stored in them
		                                                // renders. All other values are HTML-encoded first.
		                                                SPFieldType extraType = li.Fields.GetField(columns[i]).Type;
		                                                if (extraType != SPFieldType.Note && extraType != SPFieldType.Calculated) {
		                                                    extra1 = SPHttpUtility.HtmlEncode(extra1);
		                                                }

		                                                if (extra1.EndsWith( ".png" ) || extra1.EndsWith( ".gif" ) || extra1.EndsWith( ".jpg" )) {
		                                                    // image
		                                                    extra1 = "<img vspace=3 src='" + extra1 + "'>";
		                                                }
		                                            }

		                                            // attachments
		                                            if (columns[i] == "Attachments") {
		                                                // When Attachments reads 'True', it is replaced by
		                                                // the files themselves. With showPhotos, image files
		                                                // are put in front as full-width images, so they
		                                                // appear in reverse attachment order, and other
		                                                // files become paperclip links after them.
		                                                if( extra1 == "True") {
		                                                    extra1 = "";

		                                                    foreach (String attachment in li.Attachments) {
		                                                        string attachmentUrl = SPHttpUtility.HtmlEncode(li.Attachments.UrlPrefix + attachment);
		                                                        // The extension includes its dot and is lower-cased,
		                                                        // then searched for inside '.bmp.gif.jpg.png.jpeg'.
		                                                        string extension = attachment.Substring(attachment.LastIndexOf('.')).ToLower();
		                                                        if (trace) dmp += "<br>Attachment=" + attachmentUrl + "|" + showPhotos + "|" + ".bmp.gif.jpg.png.jpeg".IndexOf(extension);

		                                                        if (showPhotos && ".bmp.gif.jpg.png.jpeg".IndexOf(extension) >= 0)
		                                                        {
		                                                            extra1 = "<img src='" + attachmentUrl + "' style='width:100%'>" + extra1;
		                                                        }
		                                                        else
		                                                        {
		                                                            extra1 = extra1 + "<a href='" + attachmentUrl + "' target=_blank title='view " + SPHttpUtility.HtmlEncode(attachment.Replace("'","")) + "..'><img src='/_layouts/images/attach.gif' border=0 /></a>&nbsp;";
		                                                        }
		                                                    }
		                                                }else{
		                                                    extra1 = "";
		                                                }
		                                            }

		                                            extra += extra1;
		                                            ct++;
		                                        }
		                                    }
		                                    catch (Exception ec) {
		                                        // A failing column is reported in the visible lit
		                                        // text only when one list is loaded. With trace, its
		                                        // stack trace goes to dmp.
		                                        if( nbrLists == 1 ) { 
		                                            lit += "<br>'Additional' Columns Error:<b>" + columns[i] + "</b>" +
														 ec.Message;
		                                        }

		                                        if (trace) {
		                                            dmp += "Additional Columns Error:" + columns[i] + "</b>" +
													 ec.Message + "<br>" + ec.StackTrace;
		                                        }
		                                    }
		                                }
		                            }

		                            // Tooltips
		                            if (!string.IsNullOrEmpty(tooltipTemplate)) {
		                                if (trace) dmp += "<li>Tooltip:";
		                                // A tooltipTemplate replaces the default tooltip with
		                                // ';'-separated entries, each optionally prefixed by a
		                                // label ending in ':' that stays in front of the value.
		                                // 'Due:EndDate' gives a line 'Due:' plus the end date.
		                                tip = "";
		                                tipColumns = tooltipTemplate.Split(';');
		                                int ct = 0;

		                                for (int i = 0; i < tipColumns.Length; i++) {
		                                    try {
		                                        bool bDate1 = false;
		                                        bool bTime1 = false;

		                                        string tipc = tipColumns[i];
		                                        string tipn = "";
		                                        if (tipc.Contains( ":" )) {
		                                            int t9 = tipc.IndexOf(":");
		                                            tipn = tipc.Substring( 0, t9 + 1 );
		                                            tipc = tipc.Substring( t9 + 1 );
		                                        }

		                                        // StartDate and EndDate read the 'Start Time' and
		                                        // 'End Time' fields and show their date part.
		                                        // StartTime and EndTime show their time part.
		                                        if( tipc == "StartDate" ) {
		                                            tipc = "Start Time";
		                                            bDate1 = true;
		                                        } else if (tipc == "EndDate") {
		                                            tipc = "End Time";
		                                            bDate1 = true;
		                                        } else if (tipc == "StartTime") {
		                                            tipc = "Start Time";
		                                            bTime1 = true;
		                                        } else if (tipc == "EndTime") {
		                                            tipc = "End Time";
		                                            bTime1 = true;
		                                        }
		                                        // fix spaces in column name
		                                        if (tipc != "Start Time" && tipc != "End Time") {
		                                            // Other names become internal names: spaces turn
		                                            // into _x0020_, and '~' stands for ':' because the
		                                            // first ':' already separates the label.
		                                            tipc = tipc.Replace( " ", "_x0020_" );
		                                            tipc = tipc.Replace( "~", ":" );
		                                        }

		                                        // An entry whose field is empty is skipped, so no
		                                        // blank line or label appears. 'Time' prints st, and
		                                        // the description column reuses the cleaned desc.
		                                        if ( tipc == "Time" || li[tipc] != null) {
		                                            if (trace) {
		                                                dmp += "<br>-" +
														tipc + "=";
		                                            }

		                                            if (ct > 0) {
		                                                tip = tip + "\n";
		                                            }
		                                            if (!string.IsNullOrEmpty(tipn)) {
		                                                tip = tip + tipn;
		                                            }

		                                            if ( tipc == "Time" ) {
		                                                tip += st;
		                                            } else if ( tipc == description ) {
		                                                tip += desc;
		                                            } else {
		                                                string tp1 = li[tipc].ToString();
		                                                // Date and time entries are parsed back from the
		                                                // field text with the current culture, then
		                                                // shortened.
		                                                if (bDate1) {
		                                                    DateTime tDate = DateTime.Parse( tp1 );
		                                                    tp1 = tDate.ToShortDateString();
		                                                } else if (bTime1) {
		                                                    DateTime tDate = DateTime.Parse( tp1 );
		                                                    tp1 = tDate.ToShortTimeString();
		                                                } else {
		                                                    // Other values drop a 'n;#' prefix, and a leading
		                                                    // ';#' list becomes comma-separated.
		                                                    int ik1 = tp1.IndexOf( ";#" );
		                                                    if( ik1 > 0 ) { tp1 = tp1.Substring( ik1 + 2 ); }

		                                                    if (tp1.StartsWith( ";#" )) {
		                                                        tp1 = tp1.Replace(";#", ",");
		                                                        tp1 = tp1.Trim(',');
		                                                    }
		                                                }

		                                                if (trace) dmp += tp1;
		                                                tip += tp1;
		                                            }

		                                            ct++;
		                                        }
		                                    }
		                                    catch (Exception ec) {
		                                        // A failing entry is reported in lit, and the
		                                        // tooltip keeps the lines already added.
		                                        lit += "<br>Tooltip Column Error:<b>" + tipColumns[i] + "</b>" +
													ec.Message;
		                                        if (trace) dmp = dmp + "<li>" + ec.StackTrace;
		                                    }
		                                }
		                            }

		                            // When modal dialogs are off (not SP2010, or no
		                            // _DetailsViewPopup), a click anywhere on the box navigates to
		                            // temp.
		                            string onClick = "";
		                            if (temp != "") {
		                                if( !SP2010 || !_DetailsViewPopup ) {
		                                    onClick = " onClick='window.location.href = \"" + temp + "\"'";
		                                    s2 += ";cursor:hand;cursor:pointer";
		                                }
		                            }

		                            // Apostrophes become &#39; because the tooltip sits in a
		                            // single-quoted title attribute.
		                            tip = tip.Replace( "'", "&#39;" );

		                            // Items that continue into the next day lose their right
		                            // border and padding, and items that began on an earlier day
		                            // lose their left border, so the boxes in consecutive cells
		                            // join up.
		                            if (itemEnd.Date > day.Date.Date) {
		                                s2 += ";border-right:none;padding-right:0px;margin-right:0px";
		                            }

		                            if (itemStart.Date < day.Date.Date) {
		                                s2 += ";border-left:none;padding-left:2px;margin-left:0px";
		                            }

		                            // multiDayColor adds a 4-pixel top border to items lasting
		                            // more than a day.
		                            if (multidayevent && !string.IsNullOrEmpty(multiDayColor)) {
		                                s2 = s2 + ";border-top:4px solid " + multiDayColor + " !important";
		                            }

		                            // ttl2 is the dialog title: 'Details - ' plus the title
		                            // without quotes. A detailPopupTitle replaces it for every
		                            // item.
		                            string ttl2 = "Details - " + lbl.Replace("'", "").Replace("\"", "&quot;");
		                            if( !string.IsNullOrEmpty( detailPopupTitle)) {
		                                ttl2 = detailPopupTitle;
		                            }

		                            // When details are omitted or openBoxOnClick is set, the whole
		                            // box opens temp in a modal dialog that refreshes the page on
		                            // close. This replaces any navigation onClick set above, and
		                            // temp is cleared so no anchor is added.
		                            if (temp != "") {
		                                if ( SP2010 || _DetailsViewPopup ) {            // without this a second window opens
		                                    if (bOmitDetails || openBoxOnClick) {
		                                        // popup dialog
		                                        onClick = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" +
												 temp + "', title:'" + ttl2 + "', dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";

		                                        s2 += ";cursor:hand";
		                                        if (trace) dmp += "<br>opening URL in modal dialog..";
		                                        temp = "";
		                                    }
		                                }
		                            }

		                            // Every box carries the '[~]' marker, which is replaced after
		                            // the loop by a height rule, or by nothing, once the item
		                            // count is known. boxCss and s2 come after the fixed padding
		                            // so they can override it.
		                            calsp = calsp + "<div class=AECCevent style='[~]padding:2px;margin:2px;position:relative;margin-top:1px;" + boxCss + ";" + s2 +
								  "' title='" + tip + "' " + onClick + ">";

		                            // The alert icon opens SubNew.aspx for this list and item.
		                            // stopPropagation keeps the click from also firing the box's
		                            // own onclick.
		                            if (_AlertMe) {
		                                var link = calendarUrl[n] + layoutsPath + "SubNew.aspx?List=" + listGuid[n] + "&ID=" + li.ID;
		                                calsp = calsp + "<img src='/_layouts/images/alertme.png' style='position:absolute;top:1px;right:3px;z-index:999;cursor:pointer' title='Alert me..' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" +
									link + "', title:'New Alert'})}tdql1();event.stopPropagation();\">";
		                            }

		                            // start hyperlink
		                            if (temp != "") {
		                                string fc2 = "";
		                                if (!string.IsNullOrEmpty(boxcolor)) {
		                                    fc2 = " style='color:" + boxcolor + "'";
		                                }

		                                // The anchor takes the category font colour when one was
		                                // found.
		                                calsp = calsp + "<a" + fc2 + " class=AECClinkstyle ";
		                                if (SP2010 && _DetailsViewPopup) {
		                                    // popup pdf in full screen
		                                    string showmax = "";
		                                    // PDF targets open maximized in the modal dialog, and
		                                    // ccwpRefreshCallback runs when the dialog closes.
		                                    if (temp.ToLower().EndsWith(".pdf")) {
		                                        showmax = "showMaximized:true,width:100,height:100,";
		                                    }

		                                    // Under SPFx, the page's openModal function is used
		                                    // instead of SP.UI.ModalDialog.
		                                    if ( isSPFx ) {
		                                        calsp += "onclick=\"openModal('" + temp + "','Details');\" href='#'>";
		                                    } else { 
		                                        calsp = calsp + "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + temp + "', title:'" + ttl2 +
											   "'," + showmax + "dialogReturnValueCallback:ccwpRefreshCallback})}tdql1();\" href=\"#\">";
		                                    }
		                                } else {
		                                    calsp = calsp + "href='" + temp + "'>";
		                                }
		                            }

		                            // show times
		                            if (showTimes) {
		                                // only for event calendars
		                                string ts = timStyle;
		                                if (compact) {
		                                    ts = "white-space:nowrap;" + ts;
		                                }

		                                if (!string.IsNullOrEmpty(ts)) {
		                                    ts = " style='" + ts + "'";
		                                }
		                                calsp = calsp + "<span class=AECCtimestyle" + ts + ">";

		                                bool bShowTime1 = true;
		                                // All-day items show localeString[0], or nothing when that
		                                // string is empty; in that case no line break follows the
		                                // time span.
		                                if (bAllDay) {
		                                    if (!string.IsNullOrEmpty(localeString[0])) {
		                                        calsp = calsp + localeString[0];
		                                    } else {
		                                        bShowTime1 = false;
		                                    }
		                                } else {
		                                    // A set timeFormat is used as a .NET format string, so
		                                    // 'HH:mm' gives '09:30'. Otherwise the short time is
		                                    // shortened: '9:00 AM' becomes '9:00a', and '9a' in
		                                    // compact mode.
		                                    string tFormat = "";
		                                    if (!string.IsNullOrEmpty(timeFormat)) {
		                                        tFormat = string.Format( "{0:" + timeFormat + "}", itemStart );
		                                    } else {
		                                        tFormat = itemStart.ToShortTimeString();
		                                        tFormat = tFormat.Replace(" AM", "a");
		                                        tFormat = tFormat.Replace(" PM", "p");
		                                        if (compact) { tFormat = tFormat.Replace(":00", ""); }
		                                    }

		                                    // span it
		                                    calsp = calsp + tFormat;
		                                    // showEndTime appends ' - ' and the end time in the
		                                    // same format.
		                                    if( showEndTime ) {
		                                        if( !string.IsNullOrEmpty(timeFormat)) {
		                                            tFormat =string.Format( "{0:" + timeFormat + "}", itemEnd );
		                                        } else {
		                                            tFormat = itemEnd.ToShortTimeString();
		                                            tFormat = tFormat.Replace(" AM", "a");
		                                            tFormat = tFormat.Replace(" PM", "p");
		                                            if (compact) { tFormat = tFormat.Replace(":00", ""); }

		                                        }

		                                        // span it
		                                        calsp = calsp + " - " + tFormat;
		                                    }
		                                }

		                                calsp += "</span>";
		                                // The New flag shows when the item was modified within
		                                // newFlagDays days. The comparison is against today's
		                                // midnight, so with 2, an item modified at any time two
		                                // days ago still qualifies; a negative value turns the
		                                // flag off. webLCID selects the image's language folder.
		                                if (newFlagDays >= 0) {
		                                    var ModDate = DateTime.Parse(li["Modified"].ToString());
		                                    if (ModDate.AddDays(newFlagDays) >= DateTime.Today) {
		                                        calsp = calsp + "<img src='/_layouts/" + webLCID +
													  "/images/new.gif' alt='New' title='New' class='ms-newgif' border=0 />";
		                                    }
		                                }

		                                // Compact mode keeps time and title on one line. Otherwise
		                                // a break follows the time when there is a title or titles
		                                // are off.
		                                if (compact) {
		                                    calsp += "&nbsp;";
		                                } else if (!string.IsNullOrEmpty(lbl) || !_ShowTitles) {
		                                    if( bShowTime1 ) { calsp += "<br/>"; }
		                                }
		                            } else {
		                                // Without times, a box showing neither title nor extra
		                                // columns gets a small spacer line, unless details are
		                                // omitted.
		                                if (!ShowTitles && extra == "" && !bOmitDetails) {
		                                    calsp += "<span style='font-size:5pt'>&nbsp;&nbsp;&nbsp;</span><br/>";
		                                }
		                            }

		                            // When times are hidden, the New flag is placed here, in front
		                            // of the title.
		                            if (_ShowTitles) {
		                                if (!showTimes && newFlagDays >= 0) {
		                                    var ModDate = DateTime.Parse(li["Modified"].ToString());
		                                    if (ModDate.AddDays(newFlagDays) >= DateTime.Today) {
		                                        calsp = calsp + "<img src='/_layouts/" + webLCID +
											   "/images/new.gif' alt='New' title='New' class='ms-newgif' border=0 />";
		                                    }
		                                }

		                                // Cropped titles are cut to one 15-pixel line of
		                                // approxItemWidth pixels. Uncropped titles are left out
		                                // when a template is in use, since the template can place
		                                // {Title} itself.
		                                if (_CropTitles) {
		                                    calsp = calsp + "<div style='width:" + approxItemWidth + "px;height:15px;overflow:hidden;white-space:nowrap'>" + SPHttpUtility.HtmlEncode(lbl) + "</div>";
		                                } else {
		                                    if (!bTemplate) {
		                                        calsp = calsp + "<span class=AECCtitlestyle>" + SPHttpUtility.HtmlEncode(lbl) + "</span>";
		                                    }
		                                }
		                            }

		                            // The anchor closes before the extra columns, so only the time
		                            // and the title are clickable.
		                            if (temp != "") {
		                                calsp += "</a>";
		                            }

		                            // extra stuff
		                            if( extra != "" ) {
		                                // A line break separates extra columns from an uncropped
		                                // title; a cropped title already ends in its own div.
		                                if (!_CropTitles && _ShowTitles) {
		                                    calsp += "<br/>";
		                                }

		                                calsp = calsp + "<span class=AECCextra>" + extra + "</span>&nbsp;";
		                            }

		                            // {Title} is filled with the encoded item title first. Then
		                            // each visible field of myList whose display title appears as
		                            // {Name} or {Name/icon} is replaced by this item's value, and
		                            // the leading '=' is dropped when the result is appended.
		                            if( bTemplate ) {
		                                sflt = sflt.Replace("{Title}", SPHttpUtility.HtmlEncode(lbl));
		                                // go thru columns
		                                foreach( SPField aField in myList.Fields ) {
		                                    // Hidden fields are never substituted. An error in one
		                                    // field is reported in lit while the remaining fields
		                                    // continue.
		                                    if( !aField.Hidden ) {
		                                        try {
		                                            string fieldName = aField.Title;
		                                            if (detailTrace) dmp = dmp + "<li><b>" + aField.InternalName + "|" + fieldName + "|" + aField.FieldValueType + "=</b>";
		                                            if( sflt.Contains( "{" + fieldName + "}" ) || sflt.Contains( ("{" + fieldName + "/icon}")) ) {
		                                                if (trace) dmp = dmp + "<br>" + aField.InternalName + "|"+ fieldName + "|" + aField.FieldValueType +"=";

		                                                string lbl1 = "";
		                                                if (li[aField.InternalName] != null) {
		                                                    lbl1 = li[aField.InternalName].ToString();
		                                                }

		                                                if (trace) dmp += lbl1;

		                                                // Values drop a 'n;#' prefix, and a leading ';#'
		                                                // list becomes comma-separated. Note and Calculated
		                                                // values stay unencoded, as for the extra columns.
		                                                int i1 = lbl1.IndexOf( ";#" );
		                                                if( i1 > 0 ) { lbl1 = lbl1.Substring( i1 + 2 ); }

		                                                if( lbl1.StartsWith( ";#" ) ) {
		                                                    lbl1 = lbl1.Replace(";#", ",");
		                                                    lbl1 = lbl1.Trim(',');
		                                                }

		                                                if( aField.Type != SPFieldType.Note && aField.Type != SPFieldType.Calculated ) {
		                                                    lbl1 = SPHttpUtility.HtmlEncode( lbl1 );
		                                                }

		                                                // {Name/icon} turns the value into an icon. With
		                                                // iconType 'fontawesome' it becomes an 'fa fa-value'
		                                                // element. Otherwise iconType is added as extension
		                                                // when the value has no dot, and iconPath is
		                                                // prefixed unless it starts with 'http', so 'alert'
		                                                // with 'png' becomes iconPath + 'alert.png'. An
		                                                // empty value simply removes the placeholder.
		                                                if( sflt.Contains( ("{" + fieldName + "/icon}") ) ) {
		                                                    // display picture/icon
		                                                    if( !string.IsNullOrEmpty(lbl1) ) {
		                                                        if( iconType == "fontawesome" ) {
		                                                            lbl1 = "<i class='fa fa-" + lbl1 + "' style='" + iconStyle + "'></i>";
		                                                        } else { 
		                                                            // display icon
		                                                            if( !lbl1.Contains( "." ) ) { 
		                                                                lbl1 = lbl1 + "." + iconType; 
		                                                            }

		                                                            if( !lbl1.StartsWith( "http" ) ) { 
		                                                                lbl1 = iconPath + lbl1; 
		                                                            }

		                                                            lbl1 = "<img src='" + lbl1 + "'>";
		                                                        }
		                                                    }

		                                                    sflt = sflt.Replace( ( "{" + fieldName + "/icon}" ), lbl1 );
		                                                } else {
		                                                    sflt = sflt.Replace( ( "{" + fieldName + "}" ), lbl1 );
		                                                }
		                                            }
		                                        } catch (Exception e1) {
		                                            lit = lit + "<br>Field Template Error '" + aField.Title + "': " + e1.Message + "<br>";
		                                        }
		                                    }
		                                }

		                                calsp += sflt.Substring(1);
		                            }

		                            // The iCal icon posts back with '__ICAL' as event target and
		                            // the item id as argument, plus '/n' when several lists are
		                            // loaded. Returning false stops the normal click action.
		                            if (_IcalExport) {
		                                string cc = "";
		                                if (nbrLists > 1) { cc = "/" + n; }

		                                // iCal
		                                string ical = " <img src='" + iconPath +
										  "iCal.gif' class=AECCical style='cursor:pointer' ONCLICK=\"javascript:__doPostBack('__ICAL', '" +
										  li.ID + cc +
										  "');_spFormOnSubmitCalled = false;javascript:return false;\" title='export..' alt='export..'>";

		                                calsp += ical;
		                            }

		                            // registration
		                            if( !string.IsNullOrEmpty( registerLink ) && itemStart > DateTime.Now ) {
		                                // Registration appears only for future items when
		                                // registerLink is set. It queries the AEAttendees list of
		                                // myWeb twice per item: first for the current user's
		                                // registration, then for the total count.
		                                SPList aelist = myWeb.Lists["AEAttendees"];
		                                SPQuery evquery = new SPQuery();

		                                // The CAML query matches EventID by lookup id, Attendee
		                                // against the current user through <UserID/>, and
		                                // EventDate on its date part only. Each occurrence date of
		                                // an event is therefore counted separately.
		                                evquery.Query = "<Where><And><And><Eq><FieldRef Name='EventID' LookupId='TRUE'/><Value Type='Text'>" + li.ID +
										"</Value></Eq><Eq><FieldRef Name='Attendee' /><Value Type='Integer'><UserID Type='Integer'/></Value></Eq></And><Eq><FieldRef Name='EventDate' /><Value IncludeTimeValue='FALSE' Type='DateTime'>" +
										SPUtility.CreateISO8601DateTimeFromSystemDateTime( itemStart ) + "</Value></Eq></And></Where>";

		                                SPListItemCollection eitems = aelist.GetItems( evquery );
		                                // if not yet attending ..
		                                if (eitems.Count == 0) {
		                                    // check capacity
		                                    SPQuery registerquery = new SPQuery();
		                                    // An already registered user sees no button. Otherwise
		                                    // the total count is compared with itemCapacity, which
		                                    // comes from the Capacity column or the capacity
		                                    // setting; a negative capacity means unlimited seats.
		                                    registerquery.Query = "<Where><And><Eq><FieldRef Name='EventID' LookupId='TRUE'/><Value Type='Text'>" + li.ID + 
                                        "</Value></Eq><Eq><FieldRef Name='EventDate' /><Value IncludeTimeValue='FALSE' Type='DateTime'>" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(itemStart) + "</Value></Eq></And></Where>";
		                                    int nbrAttendees = aelist.GetItems( registerquery ).Count;
		                                    if (trace) dmp += "<br>Nbr.Attendees=" + nbrAttendees;
		                                    // check capacity column
		                                    if (itemCapacity >= 0 && nbrAttendees >= itemCapacity) {
		                                        // over capacity
		                                        if (!string.IsNullOrEmpty(soldOut)) {
		                                            // A full event shows the soldOut text only when one
		                                            // is configured.
		                                            calsp = calsp + "<div class=AEEventRegisterSoldOut>" + soldOut + "</div>";
		                                        }
		                                    } else {
		                                        // registerLink's {id} and {ed} placeholders get the
		                                        // item id and the invariant short start date. The
		                                        // seat limit is appended as '&seats=', so
		                                        // registerLink needs to contain a query string
		                                        // already.
		                                        string rl1 = registerLink.Replace( "{id}", li.ID.ToString() ).Replace( "{ed}",
											   string.Format( CultureInfo.InvariantCulture, "{0:d}", itemStart ));
		                                        calsp = calsp + "<div class=AEEventRegisterButton title='Register..' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" +
												 rl1 + "&seats=" + itemCapacity +
												 "', title:'Register',dialogReturnValueCallback:ccwpRefreshCallback})}tdql1();\" href='#'>Register</div>";
		                                    }
		                                }

		                            }

		                            // Closes the event box opened with class AECCevent.
		                            calsp += "</div>";
		                        }
		                    }
		                }          // end of DR iteration
		            }

		            // populate table cell

		            if (moreexpand) {
		                // Closes the hidden overflow container opened when the items-per-day limit
		                // was first passed.
		                calsp += "</div>";
		            }

		            // tinyBox, or more than one item with details omitted, gives each box
		            // tinyBoxHeight pixels. A single item with details omitted gets 13 pixels, and
		            // otherwise the marker is simply removed. With tinyBoxHeight 6, two
		            // omitted-detail items render as two 6-pixel bars.
		            if( tinyBox || ( itemCount > 1 && bOmitDetails ) ) {
		                calsp = calsp.Replace( "[~]", "height:" + tinyBoxHeight + "px;" );
		            } else if( itemCount == 1 && bOmitDetails  ) {
		                calsp = calsp.Replace("[~]", "height:13px;");
		            } else { calsp = calsp.Replace( "[~]", "" ); }

		        } catch ( Exception ex ) {
		            // An unhandled error stops this cell's items and is shown in lit with the last
		            // step value. calsp keeps what was built so far and is still added to the cell
		            // below.
		            lit = lit + "<br>DayRender error:" + ex.Message + "/" + step;
		            if ( trace ) {
		                dmp = dmp + "<li>" + ex.StackTrace;
		            }
		        }
		    } // if listOk
    
		    // The fragment goes in as a Label's Text, which ASP.NET writes without encoding, so
		    // calsp must already be valid HTML.
		    Label calendarLiteral = new Label();
		    calendarLiteral.Text = calsp;
		    cell.Controls.Add( calendarLiteral );
		    // cellStyle comes last in the style attribute, so it can set its own padding.
		    cell.Attributes.Add( "style", "padding-left:0px;padding-right:0px;padding-top:0px;" + cellStyle );
		}
    }
}
