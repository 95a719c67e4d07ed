/*
 * A fixed-size About dialog that fills its label with the application's product name and version
 * on two lines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormAbout : Form
	{
		private Label lblProduct;

		private Button btnOK;

		public FormAbout()
		{
			InitializeComponent();
			lblProduct.Text = Application.ProductName + "\r\nVersion " + Application.ProductVersion;
		}

		private void InitializeComponent()
		{
			lblProduct = new Label();
			btnOK = new Button();
			SuspendLayout();
			lblProduct.Location = new Point(12, 12);
			lblProduct.Name = "lblProduct";
			lblProduct.Size = new Size(260, 50);
			lblProduct.TextAlign = ContentAlignment.MiddleCenter;
			btnOK.DialogResult = DialogResult.OK;
			btnOK.Location = new Point(105, 70);
			btnOK.Name = "btnOK";
			btnOK.Size = new Size(75, 23);
			btnOK.Text = "OK";
			base.AcceptButton = btnOK;
			base.ClientSize = new Size(284, 105);
			base.Controls.Add(btnOK);
			base.Controls.Add(lblProduct);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormAbout";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "About";
			ResumeLayout(false);
		}
	}
}
