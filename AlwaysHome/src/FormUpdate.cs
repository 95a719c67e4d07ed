/*
 * Fetches version data from the server, fills the current and latest version labels, and enables
 * Download only once a URL is known. The three string fields keep the last good answer between
 * calls. CheckForceUpdate calls getUpdateInfo first, so every forced-update check also refreshes
 * the labels.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
	/// <summary>
	/// Made once and shown many times, so closing a modeless one only hides it.
	/// </summary>
	public class FormUpdate : Form
	{
		private Label lblCurrentVersion;

		private Label lblLatestVersion;

		private Button btnDownload;

		/// <summary>
		/// Empty until a successful answer; an empty minVersion never forces an update.
		/// </summary>
		private string latestVersion = "";

		private string minVersion = "";

		private string url = "";

		public FormUpdate()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Asks the server in use (the host while none is chosen) for
		/// {"code":0,"version","min_version","url"}; an empty or failed answer keeps what was known.
		/// </summary>
		public void getUpdateInfo()
		{
			string ip = AppConstant.current_use_server_ip;
			if (ip == "")
			{
				ip = AppConstant.host;
			}
			string response = UserHttpManager.getInstance().getUpdateInfo(ip);
			if (response.Length > 0)
			{
				JObject json = JObject.Parse(response);
				// A missing code, or any code other than 0, leaves the three fields as they were.
				if (json["code"] != null && json["code"].ToString() == "0")
				{
					latestVersion = json["version"].ToString();
					minVersion = json["min_version"].ToString();
					url = json["url"].ToString();
				}
			}
			lblCurrentVersion.Text = "Current version: " + Application.ProductVersion;
			lblLatestVersion.Text = "Latest version: " + latestVersion;
			btnDownload.Enabled = url.Length > 0;
		}

		/// <summary>
		/// True when the running version is older than the oldest version the server allows.
		/// </summary>
		public bool CheckForceUpdate()
		{
			getUpdateInfo();
			return minVersion.Length > 0 && new Version(Application.ProductVersion) < new Version(minVersion);
		}

		private void btnDownload_Click(object sender, EventArgs e)
		{
			Process.Start(url);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only a user close of a form shown with Show becomes a hide; a ShowDialog close or a
			// shutdown ends normally.
			if (!base.Modal && e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}

		private void InitializeComponent()
		{
			lblCurrentVersion = new Label();
			lblLatestVersion = new Label();
			btnDownload = new Button();
			SuspendLayout();
			lblCurrentVersion.Location = new Point(12, 12);
			lblCurrentVersion.Name = "lblCurrentVersion";
			lblCurrentVersion.Size = new Size(260, 20);
			lblCurrentVersion.Text = "Current version: ";
			lblLatestVersion.Location = new Point(12, 38);
			lblLatestVersion.Name = "lblLatestVersion";
			lblLatestVersion.Size = new Size(260, 20);
			lblLatestVersion.Text = "Latest version: ";
			btnDownload.Enabled = false;
			btnDownload.Location = new Point(92, 70);
			btnDownload.Name = "btnDownload";
			btnDownload.Size = new Size(100, 23);
			btnDownload.Text = "Download";
			btnDownload.Click += new EventHandler(btnDownload_Click);
			base.ClientSize = new Size(284, 105);
			base.Controls.Add(btnDownload);
			base.Controls.Add(lblLatestVersion);
			base.Controls.Add(lblCurrentVersion);
			base.Font = new Font("Cambria", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
			base.FormBorderStyle = FormBorderStyle.FixedDialog;
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "FormUpdate";
			base.StartPosition = FormStartPosition.CenterScreen;
			Text = "Check update";
			ResumeLayout(false);
		}
	}
}
