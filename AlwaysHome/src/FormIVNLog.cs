/*
 * A read-only log viewer: a caller fills the text box through SetText, Copy puts that text on the
 * clipboard, and Close shuts the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormIVNLog : Form
	{
		private IContainer components;

		private RichTextBox rtbIVNLog;

		private Button btnIVNLogCopy;

		private Button btnIVNLogClose;

		public FormIVNLog()
		{
			InitializeComponent();
		}

		private void btnIVNLogClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void btnIVNLogCopy_Click(object sender, EventArgs e)
		{
			// Empty text is skipped because Clipboard.SetText throws on an empty string.
			if (rtbIVNLog.Text.Length > 0)
			{
				Clipboard.SetText(rtbIVNLog.Text);
			}
		}

		public void SetText(string txt)
		{
			rtbIVNLog.Text = txt;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The form is fixed size, with maximize and minimize turned off, and it opens centred on
		/// its parent.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(FormIVNLog));
			rtbIVNLog = new RichTextBox();
			btnIVNLogCopy = new Button();
			btnIVNLogClose = new Button();
			SuspendLayout();
			rtbIVNLog.BorderStyle = BorderStyle.FixedSingle;
			rtbIVNLog.Location = new Point(12, 12);
			rtbIVNLog.Name = "rtbIVNLog";
			rtbIVNLog.ReadOnly = true;
			rtbIVNLog.Size = new Size(600, 265);
			rtbIVNLog.TabIndex = 0;
			rtbIVNLog.Text = "";
			btnIVNLogCopy.Location = new Point(407, 283);
			btnIVNLogCopy.Name = "btnIVNLogCopy";
			btnIVNLogCopy.Size = new Size(124, 23);
			btnIVNLogCopy.TabIndex = 1;
			btnIVNLogCopy.Text = "Copy to Clipboard";
			btnIVNLogCopy.UseVisualStyleBackColor = true;
			btnIVNLogCopy.Click += new EventHandler(btnIVNLogCopy_Click);
			btnIVNLogClose.Location = new Point(537, 283);
			btnIVNLogClose.Name = "btnIVNLogClose";
			btnIVNLogClose.Size = new Size(75, 23);
			btnIVNLogClose.TabIndex = 2;
			btnIVNLogClose.Text = "Close";
			btnIVNLogClose.UseVisualStyleBackColor = true;
			btnIVNLogClose.Click += new EventHandler(btnIVNLogClose_Click);
			base.AutoScaleDimensions = new SizeF(7f, 14f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(624, 318);
			base.Controls.Add(btnIVNLogClose);
			base.Controls.Add(btnIVNLogCopy);
			base.Controls.Add(rtbIVNLog);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormIVNLog";
			base.StartPosition = FormStartPosition.CenterParent;
			Text = "IVNLog";
			ResumeLayout(false);
		}
	}
}
