/*
 * A fixed dialog saying that plans are sold on the web site; clicking its link opens the purchase
 * page in the browser and closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormBuyPlan : Form
	{
		private Label lblBuyPlan;

		private LinkLabel lblOpenPurchase;

		public FormBuyPlan()
		{
			InitializeComponent();
		}

		private void lblOpenPurchase_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("https://www.talvalin.example/website/purchase/");
			Close();
		}

		private void InitializeComponent()
		{
			lblBuyPlan = new Label();
			lblOpenPurchase = new LinkLabel();
			SuspendLayout();
			lblBuyPlan.Location = new Point(12, 12);
			lblBuyPlan.Name = "lblBuyPlan";
			lblBuyPlan.Size = new Size(260, 40);
			lblBuyPlan.Text = "Subscription plans are sold on our web site.";
			lblOpenPurchase.Location = new Point(12, 60);
			lblOpenPurchase.Name = "lblOpenPurchase";
			lblOpenPurchase.Size = new Size(260, 25);
			lblOpenPurchase.TabStop = true;
			lblOpenPurchase.Text = "Open the purchase page";
			lblOpenPurchase.TextAlign = ContentAlignment.MiddleCenter;
			lblOpenPurchase.LinkClicked += new LinkLabelLinkClickedEventHandler(lblOpenPurchase_LinkClicked);
			base.ClientSize = new Size(284, 100);
			base.Controls.Add(lblOpenPurchase);
			base.Controls.Add(lblBuyPlan);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormBuyPlan";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "Buy a subscription";
			ResumeLayout(false);
		}
	}
}
