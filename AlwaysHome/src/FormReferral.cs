/*
 * Dialog that shows the code passed to SetReferralCode in a borderless, read-only TextBoxLabel
 * above an OK button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormReferral : Form
	{
		private Label lblReferral;

		private TextBoxLabel tblReferralCode;

		private Button btnOK;

		public FormReferral()
		{
			InitializeComponent();
		}

		public void SetReferralCode(string code)
		{
			tblReferralCode.Text = code;
		}

		private void InitializeComponent()
		{
			lblReferral = new Label();
			tblReferralCode = new TextBoxLabel();
			btnOK = new Button();
			SuspendLayout();
			lblReferral.Location = new Point(12, 12);
			lblReferral.Name = "lblReferral";
			lblReferral.Size = new Size(260, 20);
			lblReferral.Text = "Your referral code:";
			tblReferralCode.BorderStyle = BorderStyle.None;
			tblReferralCode.Location = new Point(12, 38);
			tblReferralCode.Name = "tblReferralCode";
			tblReferralCode.ReadOnly = true;
			tblReferralCode.Size = new Size(260, 24);
			btnOK.DialogResult = DialogResult.OK;
			btnOK.Location = new Point(105, 70);
			btnOK.Name = "btnOK";
			btnOK.Size = new Size(75, 23);
			btnOK.Text = "OK";
			base.AcceptButton = btnOK;
			base.ClientSize = new Size(284, 105);
			base.Controls.Add(btnOK);
			base.Controls.Add(tblReferralCode);
			base.Controls.Add(lblReferral);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormReferral";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "Referral Code";
			ResumeLayout(false);
		}
	}
}
