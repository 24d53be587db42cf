/*
 * Holds the settings and license-checking parts of a SharePoint calendar web part. Public
 * properties marked Personalizable and WebBrowsable store their values through protected backing
 * fields, so SharePoint saves them and shows them in the tool pane; CreateEditorParts adds a
 * custom editor for the same values. The license path works in layers: ReadLicenseFile returns the
 * trimmed text of a key file or an empty string, and VerifyKeyV2 parses a key into eight
 * dash-separated fields plus a Base32 signature. It decodes the signature with Base32DecodeV2 and
 * checks it against a SHA-256 digest through EcDsaP256. FarmCode and FarmServerCount cache farm
 * facts in static fields shared by every instance in the process. When trace is on, the helpers
 * append HTML diagnostic fragments to the dmp string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;




namespace AEColorCalendarWebpart

{
	public partial class AEColorCalendar : System.Web.UI.WebControls.WebParts.WebPart
	{
		
		/// <summary>
		/// X and Y coordinates of the verifying public point, in Base64; VerifyKeyV2 decodes both
		/// with Convert.FromBase64String on every call and passes them to EcDsaP256.VerifyDigest.
		/// </summary>
		private const string LicV2PubX = ("2s3o0I/vD4i8S0cBJRR3r5oBU71XZV7mYbF4OOcBSAU=");
		private const string LicV2PubY = ("uYAaQc6AvhnpjnloEuyXYdLevihgnHxkHl5LNir6KoE=");
		private const string LIC_V2_VER = "5";
		/// <summary>
		/// Each Base32 character carries 5 bits, so 103 characters give 515 bits: 512 bits fill the
		/// 64 bytes the signature needs, and the 3 leftover bits must be zero for Base32DecodeV2 to
		/// accept the token.
		/// </summary>
		private const int LIC_V2_TOKEN_LEN = 103;
		
		public const string version = "2.1.74";
		
		// ~ ~ ~ Private Variables ~ ~ ~
		protected int _MinRowHeight;
		/// <summary>
		/// Backing fields for the personalizable properties below; every accessor reads or writes
		/// its field directly with no range or null checks, so values such as negative sizes pass
		/// through unchanged.
		/// </summary>
		protected bool _UseEditView;
		protected bool _CropTitles;
		protected bool _ShowEndTime;
		protected bool _IcalExport;
		protected bool _HideWeekend;
		protected bool _HideSunday;
		protected bool _HideOtherMonths;
		protected bool _WeekView;
		protected bool _Center;
		/// <summary>
		/// Defaults to legendlayouts.none, the enum's first (zero) member, until personalization
		/// supplies a value.
		/// </summary>
		protected legendlayouts _CategoryLegend;

		protected bool _OpenDayView;
		protected bool _AddNewItem;
		protected bool _OpenCalendar;
		protected bool _PrintButton;
		protected bool _ExportEnabled;
		protected bool _AlertMe;
		protected string _SiteName = "";
		protected string _ListName = "";
		protected string _ViewName = "";
		protected int _CalendarWidth;
		protected int _CalendarHeight;
		protected string _CategoryColumn = "";
		protected string _CategoryColors = "";
		protected string _StatusColumn = "";
		protected string _StatusColors = "";
		protected bool _UseDetailsView;
		protected bool _DetailsViewPopup;
		protected bool _ShowTitles;
		protected bool _ShowTimes;
		protected bool _Modern;
		protected string _FieldTemplate = "";
		protected string _TooltipTemplate = "";
		/// <summary>
		/// Defaults to legendposition.top, the enum's zero member.
		/// </summary>
		protected legendposition _LegendPosition;
		protected int _NbrItems;
		protected string _CalendarStartDate = "";
		protected string _DayViewLink = "";
		protected string _DetailViewLink = "";
		protected string _TitleColor = "";
		protected string _DayHeaderColor = "";
		protected string _WeekdayColor = "";
		protected string _TodayColor = "";
		protected string _OtherMonthsColor = "";
		protected string _Localization = "";
		protected string _Options = "";
		protected string _LicenseKey = "";
		/// <summary>
		/// Stays DateTime.MinValue until a saved value is loaded.
		/// </summary>
		protected DateTime _InstallDate;
		private int Licensed = 0;

		/// <summary>
		/// When true, VerifyKeyV2 and ReadLicenseFile append &lt;li&gt;/&lt;br&gt; HTML fragments
		/// describing each step to dmp.
		/// </summary>
		private bool trace = false;
		private bool externalSite = false;
		private DateTime calendarDate;
		private bool listOK = true;
		private uint spfirstDow = 1;
		private bool isListAuthor;
		private int minRowHeight = 0;
		private string[] columns = new string[] { };
		private string[] tipColumns = new string[] { };
		private bool SP2010 = false;
		private string[] catsPassed = new string[] { };
		private string[] statsPassed = new string[] { };
		private bool dashDateSeparator = false;
		private bool tinyBox = false;
		HiddenField tboxCurDate;
		private int backToFirstDayOfWeek;
		private string[] localeString;
		private int nbrFilterConnections;
		private DateTime siteNow;
		private DateTime siteToday;
		private bool customListType = false;
		private bool customWeekend = false;
		private bool hideOtherMonthDays;
		private int titleFontSize;
		private int SPVersion;
		private bool openBoxOnClick;
		private bool ExportClicked = false;
		private bool useListFields;
		private bool detailTrace;
		private bool showAllifEmptyFilters;
		private SPList myList;
		private int nbrLists;
		private bool weekView;
		private bool weekButton;
		private bool isDisabled;
		private bool openDayAddItem;
		private uint rowLimit;
		private bool showWeekNumbers;
		private int dayRenderCount;
		private bool exportTrace;
		private bool hasColorColumn;
		private bool userIsAnonymous;
		private bool useSessionState;
		private bool calendarColorCode;
		private bool isExternalList = false;
		private bool monthChanged;
		private bool logging;
		private int SPBuild;
		private bool listFilter = false;
		private bool compact;
		private bool modern;
		private bool isTile;
        private bool isSPFx = false;
        private int calendarWidth;
		private bool hideWeekend;
		private bool hideSunday;
		private bool showEndTime;
		private bool addNewItem;
		private SPWeb myWeb;
		// Site values
		private legendposition legendPosition;
		private bool showPhotos;
		private bool prevNextUseFont;
		/// <summary>
		/// Static cache for FarmCode: null means not yet computed, "" means the farm id was empty
		/// or could not be read, and anything else is the 8-character code; it is shared by all
		/// instances in the process.
		/// </summary>
		private static string _FarmCode = null;
		/// <summary>
		/// Static cache for FarmServerCount: -2 means not yet computed, -1 means unknown, and 1 or
		/// more is the server count.
		/// </summary>
		private static int _FarmServerCount = -2;
		/// <summary>
		/// Collects the trace diagnostics as one growing HTML string.
		/// </summary>
		private string dmp = "";
		private string lit = "";
		private List<IFilterValues> filterProviders = new List<IFilterValues>();
		private string myConnField;
		private Calendar cv;
		private bool cvOk = false;
		private string siteName = "";
		private string viewName = "";
		private string categoryColumn = "";
		private string statusColumn = "";
		private bool showTimes;
		private string fTemplate = "";
		private string tooltipTemplate = "";
		private int itemsPerDay;
		private string dayviewLink = "";
		private string detailViewLink = "";
		private ArrayList catNames = new ArrayList();
		private ArrayList catColors = new ArrayList();
		private ArrayList catFontColors = new ArrayList();
		private string defaultCategoryColor = "";
		private string defaultCategoryFontColor = "";
		private ArrayList statNames = new ArrayList();
		private ArrayList statColors = new ArrayList();
		// Options
		private string timeFormat = "";
		private int newFlagDays = -1;
		private string weekendStyle = "";
		private string iconType = "png";
		private string iconPath = "/_layouts/images/";
		private string iconStyle = "";
		private string registerLink = "";
		private string soldOut = "";
		private string multiDayColor = "";
		private string detailPopupTitle = "";
		private string boxCss = "";
		private string boxBorder = "";
		private string cellStyle = "";
		private string dayStyle = "";
		private string timStyle = "";
		private string audienceColumn = "";
		private bool allowAnonymousUsers;
		private string filterWildcard = "";
		private string titleColumn = "Title";
		private string description = "Description";
		private string morePeriod = "day";
		private string showMore = "more..";
		private string startTimeField = "EventDate";
		private string endTimeField = "EndDate";
		private string moreMaximized = "";
		private int tinyBoxHeight = 8;
		private bool moreExpand;
		private int capacity = -1;
		// Lists and request
		private string staPassed = "";
		private bool hasAllDayField;
		private string layoutsPath = "/_layouts/";
		private uint webLCID;
		private string calendarURL = "";
		private string calendarWebUrl = "";
		private string newItemURL = "";
		private string[] calendarNames = new string[] { };
		private string[] viewNames = new string[] { };
		private string[] listDisplayName = new string[] { };
		private Guid[] listGuid = new Guid[] { };
		private string[] calendarUrl = new string[] { };
		private string[] detailsViewURL = new string[] { };
		private SPListItemCollection[] listItems = new SPListItemCollection[] { };
		private string[] filterConnectionColumn = new string[] { };
		private string[] filterConnectionValues = new string[] { };

		private IWebPartField myProvider; // the provider
		private bool myFieldReceived; // a boolean that tells whether the provider's field has been sent

		

		/// <summary>
		/// WebBrowsable makes each property editable in the tool pane, and Personalizable makes
		/// SharePoint save its value; the getter and setter only move the value to and from its
		/// backing field.
		/// </summary>
		[WebDescription("Enter the name of the site"), WebBrowsable(true), Personalizable(), WebDisplayName("Site Name")]
		public string SiteName {
			get { return _SiteName; }
			set { _SiteName = value; }
		}

		[WebDisplayName("Calendar Name(s)"), Personalizable(), WebBrowsable(true), WebDescription("Enter the name(s) of the Sharepoint calendar(s)")]
		public string ListName {
			get { return _ListName; }
			set { _ListName = value; }
		}
		[WebDescription("Enter the name of the List View (optional)"), WebBrowsable(true), WebDisplayName("View Name"), Personalizable()]
		public string ViewName
		{
			get { return _ViewName; }
			set { _ViewName = value; }
		}

		[WebBrowsable(true), Personalizable(), WebDisplayName("Calendar width (px)"), WebDescription("Enter the Calendar width in pixels. Enter '0' for a 100% width")]
		public int CalendarWidth {
			get { return _CalendarWidth; }
			set { _CalendarWidth = value; }
		}
		[WebDescription("Enter the Calendar height in pixels"), WebBrowsable(true), Personalizable(), WebDisplayName("Calendar height (px)")]
		public int CalendarHeight {
			get { return _CalendarHeight; }
			set { _CalendarHeight = value; }
		}

		[WebDisplayName("Calendar Row height (px)"), Personalizable(), WebDescription("Enter the minimum height of a Calendar row in pixels. Set to zero for automatic scaling"), WebBrowsable(true)]
		public int MinRowHeight {
			get { return _MinRowHeight; }
			set { _MinRowHeight = value; }
		}
		[Personalizable(), WebBrowsable(true), WebDisplayName("Category Column"), WebDescription("Enter the name of the Calendar column to be used for the Category")]
		public string CategoryColumn {
			get { return _CategoryColumn; }
			set { _CategoryColumn = value; }
		}
		[WebDescription("Enter the desired Category color codings"), Personalizable(), WebBrowsable(true), WebDisplayName("Category Colors")]
		public string CategoryColors {
			get { return _CategoryColors; }
			set { _CategoryColors = value; }
		}
		[WebBrowsable(true), Personalizable(), WebDescription("optionally enter the name of the Calendar column to be used for the item status"), WebDisplayName("Status Column")]
		public string StatusColumn {
			get { return _StatusColumn; }
			set { _StatusColumn = value; }
		}
		[Personalizable(), WebDescription("Enter the desired Status color codings"), WebBrowsable(true), WebDisplayName("Status Colors")]
		public string StatusColors {
			get { return _StatusColors; }
			set { _StatusColors = value; }
		}
		[WebDescription("display the title as a link to the calendar detail view page"), WebDisplayName("Show Details View Link"), Personalizable(), WebBrowsable(true)]
		public bool UseDetailsView {
			get { return _UseDetailsView; }
			set { _UseDetailsView = value; }
		}

		[WebDescription("either open the apppointment in View or in Edit mode"), Personalizable(), WebDisplayName("Open Link in Edit View"), WebBrowsable(true)]
		public bool UseEditView {
			get { return _UseEditView; }
			set { _UseEditView = value; }
		}

		[WebBrowsable(true), Personalizable(), WebDisplayName("Show Details View as Popup"), WebDescription("display the detail view in a SP 2010 popup dialog (SP 2010 only)")]
		public bool DetailsViewPopup {
			get { return _DetailsViewPopup; }
			set { _DetailsViewPopup = value; }
		}
		[WebBrowsable(true), WebDescription("display or hide the title of the appointments in the calendar"), Personalizable(), WebDisplayName("Show Appointment Titles")]
		public bool ShowTitles {
			get { return _ShowTitles; }
			set { _ShowTitles = value; }
		}

		[Personalizable(), WebDisplayName("Truncate Appointment Titles"), WebDescription("truncate the title of the appointments to save vertical space"), WebBrowsable(true)]
		public bool CropTitles {
			get { return _CropTitles; }
			set { _CropTitles = value; }
		}
		[WebDisplayName("Show Appointment Start Time"), WebDescription("display or hide the start time of the appointments in the calendar"), Personalizable(), WebBrowsable(true)]
		public bool ShowTimes {
			get { return _ShowTimes; }
			set { _ShowTimes = value; }
		}

		[WebBrowsable(true), Personalizable(), WebDescription("display or hide the end time of the appointments in the calendar"), WebDisplayName("Show Appointment End Time")]
		public bool ShowEndTime {
			get { return _ShowEndTime; }
			set { _ShowEndTime = value; }
		}
		[WebDisplayName("Enable iCalendar Export"), WebDescription("display or hide the iCalendar Export Icon"), WebBrowsable(true), Personalizable()]
		public bool IcalExport {
			get { return _IcalExport; }
			set { _IcalExport = value; }
		}

		[Personalizable(), WebDescription("display or hide the weekends in the calendar"), WebBrowsable(true), WebDisplayName("Hide Weekends")]
		public bool HideWeekend {
			get { return _HideWeekend; }
			set { _HideWeekend = value; }
		}
		[WebDescription("display or hide the Sundays"), WebDisplayName("Hide Sundays"), Personalizable(), WebBrowsable(true)]
		public bool HideSunday {
			get { return _HideSunday; }
			set { _HideSunday = value; }
		}

		[WebBrowsable(true), WebDisplayName("Hide Other Month entries"), WebDescription("display or hide the events belonging to the previous or to the next month"), Personalizable()]
		public bool HideOtherMonths {
			get { return _HideOtherMonths; }
			set { _HideOtherMonths = value; }
		}
		[WebDescription("switch between Month and Week View"), WebBrowsable(true), WebDisplayName("Week View"), Personalizable()]
		public bool WeekView {
			get { return _WeekView; }
			set { _WeekView = value; }
		}
		[WebDisplayName("Center Web Part"), WebDescription("Horizontally center the web part in the available space"), WebBrowsable(true), Personalizable()]
		public bool Center {
			get { return _Center; }
			set { _Center = value; }
		}

		[Personalizable(), WebDescription("Enable the¨'modern' calendar layout"), WebBrowsable(true), WebDisplayName("Modern Layout")]
		public bool Modern {
			get { return _Modern; }
			set { _Modern = value; }
		}
		[WebDisplayName("Show Additional Columns"), WebDescription("optionally enter the additional column(s) to be displayed"), Personalizable(), WebBrowsable(true)]
		public string FieldTemplate {
			get { return _FieldTemplate; }
			set { _FieldTemplate = value; }
		}

		[WebDescription("optionally enter the column(s) to be displayed in the tooltip"), Personalizable(), WebBrowsable(true), WebDisplayName("Tooltip Template")]
		public string TooltipTemplate {
			get { return _TooltipTemplate; }
			set { _TooltipTemplate = value; }
		}
		[Personalizable(), WebDescription("display or hide the Category colors legend"), WebBrowsable(true), WebDisplayName("Category Colors Legend")]
		public legendlayouts CategoryLegend {
			get { return _CategoryLegend; }
			set { _CategoryLegend = value; }
		}
		[WebBrowsable(true), WebDescription("either display the Category legend at the top or at the bottom"), WebDisplayName("Category Legend Position"), Personalizable()]
		public legendposition LegendPosition {
			get { return _LegendPosition; }
			set { _LegendPosition = value; }
		}
		[Personalizable(), WebDescription("Enter the maximum number of appointments to be displayed per day "), WebBrowsable(true), WebDisplayName("Nbr. of calendar items")]
		public int NbrItems {
			get { return _NbrItems; }
			set { _NbrItems = value; }
		}
		[WebDisplayName("Calendar Start Date"), WebBrowsable(true), WebDescription("optionally enter the date (mm/dd/yy) to be used as the initial calendar date"), Personalizable()]
		public string CalendarStartDate {
			get { return _CalendarStartDate; }
			set { _CalendarStartDate = value; }
		}
		[WebDisplayName("Show 'Day View' Links"), WebBrowsable(true), Personalizable(), WebDescription("display or hide the 'open Day View' links")]
		public bool OpenDayView {
			get { return _OpenDayView; }
			set { _OpenDayView = value; }
		}
		[Personalizable(), WebBrowsable(true), WebDisplayName("'Day View' Link URL"), WebDescription("optionally enter a custom 'Day View' URL to override the link to the default Sharepoint calendar day view page")]
		public string DayViewLink {
			get { return _DayViewLink; }
			set { _DayViewLink = value; }
		}
		[Personalizable(), WebDisplayName("'Detail View' Link URL"), WebDescription("optionally enter a custom 'Detail View' URL to override the link to the default Sharepoint calendar event detail page"), WebBrowsable(true)]
		public string DetailViewLink {
			get { return _DetailViewLink; }
			set { _DetailViewLink = value; }
		}

		[WebDescription("display or hide the 'Add new Calendar Item' link"), WebDisplayName("Show 'Add New Item' Button"), Personalizable(), WebBrowsable(true)]
		public bool AddNewItem {
			get { return _AddNewItem; }
			set { _AddNewItem = value; }
		}
		[Personalizable(), WebDescription("display or hide the 'Open Calendar' link which leads to the underlying Sharepoint calendar"), WebBrowsable(true), WebDisplayName("Show 'Open Calendar' Button")]
		public bool OpenCalendar {
			get { return _OpenCalendar; }
			set { _OpenCalendar = value; }
		}

		[WebBrowsable(true), WebDescription("display or hide the 'Print Calendar' link"), WebDisplayName("Show 'Print Calendar' Button"), Personalizable()]
		public bool PrintButton {
			get { return _PrintButton; }
			set { _PrintButton = value; }
		}
		[Personalizable(), WebDescription("Show/hide the Excel/CSV Export button"), WebBrowsable(true), WebDisplayName("Show 'Export' Button")]
		public bool ExportEnabled
		{
			get { return _ExportEnabled; }
			set { _ExportEnabled = value; }
		}
		[WebDisplayName("Show 'Alert Me' Button"), WebBrowsable(true), WebDescription("Show/hide the 'Alert Me' buttons"), Personalizable()]
		public bool AlertMe {
			get { return _AlertMe; }
			set { _AlertMe = value; }
		}

		[WebDisplayName("Title Colors"), WebDescription("Enter the desired Title foreground and background colors"), WebBrowsable(true), Personalizable()]
		public string TitleColor {
			get { return _TitleColor; }
			set { _TitleColor = value; }
		}
		[Personalizable(), WebDisplayName("Day Header Colors"), WebDescription("Enter the desired Day Header foreground and background colors"), WebBrowsable(true)]
		public string DayHeaderColor {
			get { return _DayHeaderColor; }
			set { _DayHeaderColor = value; }
		}
		[WebDisplayName("Weekday Color"), WebDescription("Enter the desired background color for the weekdays"), Personalizable(), WebBrowsable(true)]
		public string WeekdayColor {
			get { return _WeekdayColor; }
			set { _WeekdayColor = value; }
		}

		[Personalizable(), WebDisplayName("Current Day Color"), WebDescription("Enter the desired background color for the current day"), WebBrowsable(true)]
		public string TodayColor {
			get { return _TodayColor; }
			set { _TodayColor = value; }
		}
		[WebDescription("Enter the desired background color for the previous and the next month"), WebBrowsable(true), Personalizable(), WebDisplayName("Other Months Color")]
		public string OtherMonthsColor {
			get { return _OtherMonthsColor; }
			set { _OtherMonthsColor = value; }
		}
		[WebBrowsable(true), WebDisplayName("Localization"), WebDescription("Enter the localized UI strings (All day/Print/Add new item/Open calendar/Week of)"), Personalizable()]
		public string Localization {
			get { return _Localization; }
			set { _Localization = value; }
		}

		[WebDisplayName("Options"), WebBrowsable(true), Personalizable(), WebDescription("Enter additional web part options as needed")]
		public string Options {
			get { return _Options; }
			set { _Options = value; }
		}

		[WebDisplayName("License Key"), WebBrowsable(true), Personalizable(), WebDescription("Enter your Product License Key")]
		public string LicenseKey {
			get { return _LicenseKey; }
			set { _LicenseKey = value; }
		}

		/// <summary>
		/// Personalizable but WebBrowsable(false): the value is saved with the web part but hidden
		/// from the tool pane, so only code can set it.
		/// </summary>
		[WebDisplayName("Install Date"), Personalizable(), WebBrowsable(false)]
		public DateTime InstallDate {
			get { return _InstallDate; }
			set { _InstallDate = value; }
		}

		/// <summary>
		/// Takes the farm Guid in "N" format (32 hex digits, no dashes) and keeps the first 8,
		/// uppercased; for example a Guid starting 1a2b3c4d gives "1A2B3C4D", which is the same
		/// format IsHex8Upper checks for a key's FARMCODE field. An empty Guid or any exception
		/// stores "", and that result is cached too, so a failed lookup is not retried for the life
		/// of the process.
		/// </summary>
		private static string FarmCode() {
			if (_FarmCode != null) { return _FarmCode; }
			try {
				Guid f = SPFarm.Local.Id;
				_FarmCode = (f == Guid.Empty) ? "" : f.ToString("N").Substring(0, 8).ToUpperInvariant();
			} catch { _FarmCode = ""; }
			return _FarmCode;
		}
		/// <summary>
		/// The &gt;= -1 guard treats both -1 and any positive count as cached, so only the initial
		/// -2 triggers a lookup. A count of zero or an exception is stored as -1 and never retried.
		/// </summary>
		private static int FarmServerCount() {
			if (_FarmServerCount >= -1) { return _FarmServerCount; }
			try {
				int n = SPFarm.Local.Servers.Count;
				_FarmServerCount = (n >= 1) ? n : -1;
			} catch { _FarmServerCount = -1; }
			return _FarmServerCount;
		}

		/// <summary>
		/// Maps tier 0, 1 and 2 to labels; any other number, including negatives, gives "unknown".
		/// </summary>
		private static string TierName(int tier) {
			switch (tier) {
				case 0: return "Dev Farm (single all-in-one server)";
				case 1: return "Simple Farm (SQL server + frontend)";
				case 2: return "Multi Farm";
				default: return "unknown";
			}
		}

		/// <summary>
		/// Labels the farm by server count: 1 gives "1 server - Dev Farm", 2 gives "2 servers -
		/// Simple Farm", 3 or more gives, for example, "3 servers - Multi Farm". A zero count
		/// cannot reach here, because FarmServerCount turns it into -1, which is reported as
		/// unknown.
		/// </summary>
		private static string FarmDesc() {
			int n = FarmServerCount();
			if (n < 0) { return "farm size unknown"; }
			if (n == 1) { return n + " server - Dev Farm"; }
			if (n == 2) { return n + " servers - Simple Farm"; }
			return n + " servers - Multi Farm";
		}
		// Decode the Base32 token (A-Z2-7) into bytes. Null on
		// a bad alphabet char or non-zero pad bits.
		private static byte[] Base32DecodeV2(string s) {
			char[] alpha = { (char)65, (char)66, (char)67, (char)68, (char)69, (char)70, (char)71, (char)72, (char)73, (char)74, (char)75, (char)76, (char)77, (char)78, (char)79, (char)80, (char)81, (char)82, (char)83, (char)84, (char)85, (char)86, (char)87, (char)88, (char)89, (char)90, (char)50, (char)51, (char)52, (char)53, (char)54, (char)55 }; // A-Z2-7
			// acc is a bit accumulator and bits counts the bits in it not yet emitted. Each
			// character shifts in 5 bits, and once 8 or more are pending the top 8 of them are
			// written out as a byte. For example, two characters add 10 bits, so one byte is
			// emitted and 2 bits stay pending. Older bits shift off the top of the long, which
			// does no harm because only the low bits + 8 bits are ever read.
			long acc = 0; int bits = 0;
			List<byte> outL = new List<byte>();
			for (int i = 0; i < s.Length; i++) {
				// IndexOf returns -1 for any character outside the 32-character alphabet,
				// including lowercase letters and '=' padding; this makes the whole decode return
				// null. VerifyKeyV2 uppercases the token first, so lowercase input reaches here
				// already converted.
				int v = new string(alpha).IndexOf(s[i]);
				if (v < 0) { return null; }
				acc = (acc << 5) | (uint)v; bits += 5;
				if (bits >= 8) { bits -= 8; outL.Add((byte)((acc >> bits) & 0xFF)); }
			}
			// Leftover bits that do not make a full byte must all be zero. This rejects encodings
			// that differ only in their trailing bits, so each byte sequence has exactly one
			// accepted token.
			if (bits > 0 && (acc & ((1L << bits) - 1L)) != (long)0UL) { return null; }
			return outL.ToArray();
		}
		// Uppercase 8-hex check
		private static bool IsHex8Upper(string s) {
			// Accepts only exactly 8 characters, each in '0'-'9' or 'A'-'F'. Lowercase hex fails,
			// and a null string would throw, since s.Length is read with no null check.
			if (s.Length != 8) { return false; }
			for (int i = 0; i < 8; i++) {
				char c = s[i];
				if (c < (char)Convert.ToInt32(48) || c > (char)Convert.ToInt32(57)) {
					// '0'-'9'
					if (c < (char)Convert.ToInt32(65) || c > (char)Convert.ToInt32(70)) { return false; }
				}	// 'A'-'F'
			}
			return true;
		}
		// v2 key verifier: parse -> SHA-256 the signed payload -> ECDSA P-256
		// verify with the embedded public point. Returns false on any failure;
		// outputs PRODUCT and the payload fields.
		private bool VerifyKeyV2(string licKey, out string product, out int cust, out int startd, out int expd, out int vers, out string farm, out int tier) {
			// C# requires every out parameter to be assigned before any return, so all are reset
			// first. On a false return they may still hold partly parsed values; for example,
			// product keeps f[0] even when it is neither "AECC" nor "AEWB".
			product = "";
			cust = 0; startd = 0; expd = 0; vers = 0;
			farm = ""; tier = 0;
			try {
				if (string.IsNullOrEmpty(licKey)) { return false; }
				licKey = licKey.Trim(); if (licKey.Length == 0) { return false; }
				// The signature is the text after the last dash, because the Base32 alphabet has
				// no '-'; everything before it is the signed payload. The payload must split into
				// exactly eight fields, so no field can itself contain a dash, which also means no
				// numeric field can be negative.
				int cut = licKey.LastIndexOf('-');
				// A result of -1 (no dash) or 0 (leading dash) would leave an empty payload, so
				// both are rejected.
				if (cut <= 0) { return false; }
				string payload = licKey.Substring(0, cut);                       // signed text
				// Only the token is uppercased, so a lowercase signature still decodes. The
				// payload is not changed, so its text must match the signed text exactly,
				// including case.
				string token = licKey.Substring(cut + 1).ToUpperInvariant();     // Base32 sig
				// A cheap length check before any decoding; see LIC_V2_TOKEN_LEN for why 103
				// characters yield 64 bytes.
				if (token.Length != LIC_V2_TOKEN_LEN) { return false; }       // 64-byte signature
				string[] f = payload.Split('-');
				if (f.Length != 8) { return false; }                                   // PRODUCT-VERSION-CUSTOMBY-FARMCODE-TIER-STARTDATE-EXPDATE-PRICE
				product = f[0]; if (product != "AECC" && product != "AEWB") { return false; }
				if (f[1] != "5") { return false; }                                     // VERSION
				// The ToString round-trip rejects text that int.TryParse accepts but that is not
				// in canonical form, such as "007" or "+7". Each number therefore has one textual
				// form, and any change to the text changes the signed bytes.
				if (!int.TryParse(f[2], out cust)) { return false; } if (cust < 0) { return false; } if (cust.ToString() != f[2]) { return false; } // CUSTOMBY, round-trip format
				// FARMCODE must be the literal "0" or eight uppercase hex digits, the same shape
				// that FarmCode() produces.
				farm = f[3];
				// FARMCODE = 8 uppercase hex digits or "0"
				if (farm != "0" && !IsHex8Upper(farm)) { return false; }
				// TIER, STARTDATE, EXPDATE and PRICE get the same parse-plus-round-trip check as
				// CUSTOMBY; only their numeric form is checked here, not their range or meaning.
				if (!int.TryParse(f[4], out tier)) { return false; } if (tier.ToString() != f[4]) { return false; } // TIER
				if (!int.TryParse(f[5], out startd)) { return false; } if (startd.ToString() != f[5]) { return false; } // STARTDATE
				if (!int.TryParse(f[6], out expd)) { return false; } if (expd.ToString() != f[6]) { return false; } // EXPDATE
				if (!int.TryParse(f[7], out vers)) { return false; } if (vers.ToString() != f[7]) { return false; } // PRICE
				// Returns null on a character outside the alphabet or on non-zero pad bits; the
				// extra length check keeps anything other than 64 bytes away from the verifier.
				byte[] sig = Base32DecodeV2(token);
				if (sig == null || sig.Length != 64) { return false; }
				// The signed message is the payload's UTF-8 bytes.
				byte[] digest;
				// Hashes the payload text exactly as it appears in the key after the outer Trim,
				// so any added space or case change inside the fields makes verification fail.
				using (SHA256 sha = SHA256.Create()) { digest = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(payload)); }
				// Verification uses the embedded public point only, so a key passes only if its
				// signature matches this exact payload digest.
				bool ok = EcDsaP256.VerifyDigest(digest, sig, Convert.FromBase64String(LicV2PubX), Convert.FromBase64String(LicV2PubY));
				if (!ok && trace) { dmp += "<li>ECDSA verify failed"; }
				return ok;
			} catch {
				return false;
			}
		}
		
		private string ReadLicenseFile() {
			// Reads License.txt located in the web part's feature folder
			try {
				// MapPath gives the physical folder behind the layouts virtual path. For
				// SharePoint versions 15 and 16, every "\14" in it is rewritten to "\15" or "\16"
				// to point at that version's install folder.
				string aPath = HttpContext.Current.Server.MapPath("~/_layouts");
				if (SPVersion == 15) { aPath = aPath.Replace("\\14", "\\15"); } else if (SPVersion == 16) { aPath = aPath.Replace("\\14", "\\16"); }
				if (trace) { dmp += "<li>Feature Folder=" + aPath; }
				// Cuts off the last path segment (the layouts folder) and appends the feature's
				// License.txt path to its parent; for example ...\TEMPLATE\LAYOUTS becomes
				// ...\TEMPLATE\Features\AEColorCalendarWebpart\License.txt. If there is no
				// separator, cut is -1, Substring throws, and the catch returns "".
				int cut = aPath.LastIndexOfAny(new char[] { '\\', '/' });
				String filepath = aPath.Substring(0, cut) + "\\Features\\AEColorCalendarWebpart\\License.txt";
				if (trace) { dmp += "<br>LicFile=" + filepath; }
				StreamReader sr = new StreamReader(filepath);
				string line = sr.ReadToEnd();
				// The file's whole content is trimmed and returned as one string, so surrounding
				// blank lines and spaces do not reach the key parser.
				line = line.Trim();
				if (trace) { dmp += "<br>LicKey=[" + line + "]"; }
				sr.Close();
				return (line);
			} catch (Exception e) {
				if (trace) { dmp += "<li>License File Read Error:" + e.Message; }
				return ("");
			}
		}
		// Edit pane with the web part's own editor part
		public override EditorPartCollection CreateEditorParts() {
			// Returns a collection holding one MyEditor. Its ID is built from this web part's ID
			// plus a fixed suffix, so two calendars on the same page get distinct editor IDs.
			ArrayList list = new ArrayList();
			MyEditor editor = new MyEditor();
			editor.ID = this.ID + "_editorPart";
			list.Add(editor);
			return (new EditorPartCollection(list));
		}

	}

	/// <summary>
	/// Choices for the CategoryLegend and LegendPosition properties; none and top are the zero
	/// values that new fields start with.
	/// </summary>
	public enum legendlayouts { none, horizontal, vertical }
	public enum legendposition { top, bottom }

}
