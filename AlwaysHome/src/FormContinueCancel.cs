/*
 * A fixed confirmation dialog: getDialog puts the given text in its label, and ShowDialog then
 * returns OK for Continue or Enter, and Cancel for Cancel or Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormContinueCancel : Form
	{
		private Label lblContent;

		private Button btnContinue;

		private Button btnCancel;

		public FormContinueCancel()
		{
			InitializeComponent();
		}

		public static FormContinueCancel getDialog(string content)
		{
			FormContinueCancel formContinueCancel = new FormContinueCancel();
			formContinueCancel.lblContent.Text = content;
			return formContinueCancel;
		}

		private void InitializeComponent()
		{
			lblContent = new Label();
			btnContinue = new Button();
			btnCancel = new Button();
			SuspendLayout();
			lblContent.Location = new Point(12, 12);
			lblContent.Name = "lblContent";
			lblContent.Size = new Size(320, 80);
			btnContinue.DialogResult = DialogResult.OK;
			btnContinue.Location = new Point(176, 100);
			btnContinue.Name = "btnContinue";
			btnContinue.Size = new Size(75, 23);
			btnContinue.Text = "Continue";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(257, 100);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(75, 23);
			btnCancel.Text = "Cancel";
			base.AcceptButton = btnContinue;
			base.CancelButton = btnCancel;
			base.ClientSize = new Size(344, 135);
			base.Controls.Add(btnCancel);
			base.Controls.Add(btnContinue);
			base.Controls.Add(lblContent);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormContinueCancel";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "AlwaysHome";
			ResumeLayout(false);
		}
	}
}
