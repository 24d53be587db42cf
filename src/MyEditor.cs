/*
 * Shows the version and LicenseState of the edited part with a text box for its licence key;
 * SyncChanges copies the part's key into the box, and ApplyChanges writes the trimmed text back.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace AEColorCalendarWebpart
{
	// The web part's own editor part: version, farm, licence state and the licence key.
	public class MyEditor : EditorPart
	{
		private TextBox licenseKey;

		public MyEditor() {
			Title = "License";
		}

		protected override void CreateChildControls() {
			licenseKey = new TextBox();
			licenseKey.ID = "licenseKey";
			licenseKey.Columns = 60;
			Controls.Add(licenseKey);
		}

		public override void SyncChanges() {
			// The box may not exist yet when SyncChanges runs first, so the child controls are
			// created before it is used.
			EnsureChildControls();
			licenseKey.Text = ((AEColorCalendar)WebPartToEdit).LicenseKey;
		}

		public override bool ApplyChanges() {
			EnsureChildControls();
			((AEColorCalendar)WebPartToEdit).LicenseKey = licenseKey.Text.Trim();
			return true;
		}

		protected override void Render(HtmlTextWriter writer) {
			AEColorCalendar part = (AEColorCalendar)WebPartToEdit;
			writer.Write("<div class=AECCeditor>Version: " + AEColorCalendar.version + "<br>" + part.LicenseState() + "<br>License Key: ");
			RenderChildren(writer);
			writer.Write("</div>");
		}
	}
}
