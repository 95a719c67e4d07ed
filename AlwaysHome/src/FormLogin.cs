/*
 * Signs the user in, keeps the login state in an encrypted user.dat file under local application
 * data, and runs the tray icon menu. The constructor decrypts that file and loads the saved
 * account into the text boxes and into shared AppConstant fields, restoring the session only when
 * a saved cookie and token exist. A successful login calls SaveConstant to write the full session
 * back to the file. ClearLoginInfo rewrites the file at logout. Both writers truncate the file, so
 * they depend on the constructor having created it first.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AlwaysHome
{
	public class FormLogin : FormCommonBase
	{
		/// <summary>
		/// Set after a successful login and cleared at logout; read and written only through
		/// getIsLogin and setIsLogin.
		/// </summary>
		private bool isLogin;

		private IContainer components;

		private PictureBox pictureBoxLoginLogo;

		private CheckBox checkBoxSavePassword;

		private TextBoxEx textBoxAccount;

		private TextBoxEx textBoxPassword;

		private Button btnLogin;

		private NotifyIcon notifyIcon1;

		private ContextMenuStrip contextMenuStrip1;

		private ToolStripMenuItem checkUpdateToolStripMenuItem;

		private ToolStripMenuItem logoutToolStripMenuItem;

		private ToolStripMenuItem exitToolStripMenuItem;

		private LinkLabel lblSignup;

		private LinkLabel lblResetPassword;

		private ToolStripMenuItem aboutToolStripMenuItem;

		/// <summary>
		/// Folder that holds user.dat; the constructor creates it when it is missing.
		/// </summary>
		private string loginPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\TalvaLin";

		private object isLoginLock = new object();

		public FormLogin()
		{
			InitializeComponent();
			// Creating the folder and an empty file means the reader below never meets a missing
			// path, and the Truncate writers later find the file in place.
			if (!Directory.Exists(loginPath))
			{
				Directory.CreateDirectory(loginPath);
			}
			string userDataPath = loginPath + "\\user.dat";
			if (!File.Exists(userDataPath))
			{
				File.Create(userDataPath).Dispose();
			}
			StreamReader streamReader = new StreamReader(userDataPath, Encoding.ASCII);
			string json = Utils.DecryptDES(streamReader.ReadToEnd(), "readywok");
			streamReader.Close();
			bool isLoggedIn = false;
			string cookie = "";
			string csrfToken = "";
			// A first run decrypts an empty file, and parsing is skipped when decryption yields no
			// text.
			if (json.Length > 0)
			{
				JsonTextReader jsonTextReader = new JsonTextReader(new StringReader(json));
				while (jsonTextReader.Read())
				{
					if (jsonTextReader.Value != null)
					{
						// Each check matches a property name, then calls ReadAsString to advance
						// to its value, so every value is read only under its own key.
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("username"))
						{
							textBoxAccount.Text = jsonTextReader.ReadAsString();
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("password"))
						{
							textBoxPassword.Text = jsonTextReader.ReadAsString();
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("cookie"))
						{
							cookie = jsonTextReader.ReadAsString();
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("csrftoken"))
						{
							csrfToken = jsonTextReader.ReadAsString();
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("current_ip"))
						{
							AppConstant.current_use_server_ip = jsonTextReader.ReadAsString();
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("start_time"))
						{
							// A timestamp with no zone is taken as UTC and kept as UTC.
							AppConstant.startTime = DateTime.Parse(jsonTextReader.ReadAsString(), CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
						}
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("expire_time"))
						{
							AppConstant.expireTime = DateTime.Parse(jsonTextReader.ReadAsString(), CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
						}
						// AppConstant.save_password changes only when the key is present; a value
						// other than "1" leaves the checkbox as designed.
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("isSave"))
						{
							if (jsonTextReader.ReadAsString().Equals("1"))
							{
								checkBoxSavePassword.Checked = true;
								AppConstant.save_password = true;
							}
							else
							{
								AppConstant.save_password = false;
							}
						}
						// Short-circuiting means ReadAsString runs only for the isLoggedIn key, so
						// no other token is consumed here.
						if (jsonTextReader.TokenType == JsonToken.PropertyName && jsonTextReader.Value.ToString().Equals("isLoggedIn") && jsonTextReader.ReadAsString().Equals("1"))
						{
							isLoggedIn = true;
						}
					}
				}
				jsonTextReader.Close();
			}
			AppConstant.deviceIdentifier = DeviceInfo.getDeviceInfo().DeviceIdentifier;
			// The session is restored only when the file says logged in and both cookie and token
			// are non-empty. A file written by ClearLoginInfo has none of these, so the user must
			// log in again.
			if (isLoggedIn && cookie.Length > 0 && csrfToken.Length > 0)
			{
				AppConstant.COOKIE = cookie;
				AppConstant.CSRFTOKEN = csrfToken;
				AppConstant.username = textBoxAccount.Text;
				AppConstant.password = textBoxPassword.Text;
			}
		}

		/// <summary>
		/// Access to the flag goes through isLoginLock, so a reader and a writer on different
		/// threads never overlap.
		/// </summary>
		public bool getIsLogin()
		{
			lock (isLoginLock)
			{
				return isLogin;
			}
		}

		public void setIsLogin(bool value)
		{
			lock (isLoginLock)
			{
				isLogin = value;
			}
		}

		public static bool IsEmail(string str_Email)
		{
			// The match ignores case, using the pattern held in AppConstant.
			return Regex.IsMatch(str_Email, AppConstant.EMAIL_PARTTEN, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// Writes every session field to user.dat, overwriting the file. isLoggedIn is always "1"
		/// here, so the next start restores this session.
		/// </summary>
		public void SaveConstant()
		{
			StringBuilder stringBuilder = new StringBuilder();
			StringWriter textWriter = new StringWriter(stringBuilder);
			using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
			{
				jsonWriter.Formatting = Formatting.Indented;
				jsonWriter.WriteStartObject();
				jsonWriter.WritePropertyName("username");
				jsonWriter.WriteValue(AppConstant.username);
				// isSave is written only when it is set. Without it, the constructor leaves
				// AppConstant.save_password unchanged on the next load.
				if (AppConstant.save_password)
				{
					jsonWriter.WritePropertyName("isSave");
					jsonWriter.WriteValue("1");
				}
				// A restored session hands the password to the helper's start line, so it is kept
				// while logged in; ClearLoginInfo drops it at logout unless it is remembered.
				jsonWriter.WritePropertyName("password");
				jsonWriter.WriteValue(AppConstant.password);
				jsonWriter.WritePropertyName("cookie");
				jsonWriter.WriteValue(AppConstant.COOKIE);
				jsonWriter.WritePropertyName("csrftoken");
				jsonWriter.WriteValue(AppConstant.CSRFTOKEN);
				jsonWriter.WritePropertyName("isLoggedIn");
				jsonWriter.WriteValue("1");
				jsonWriter.WritePropertyName("start_time");
				jsonWriter.WriteValue(AppConstant.startTime);
				jsonWriter.WritePropertyName("expire_time");
				jsonWriter.WriteValue(AppConstant.expireTime);
				jsonWriter.WritePropertyName("current_ip");
				jsonWriter.WriteValue(AppConstant.current_use_server_ip);
			}
			// Truncate throws if the file is gone, so this relies on the constructor having
			// created it.
			FileStream stream = new FileStream(loginPath + "\\user.dat", FileMode.Truncate, FileAccess.Write);
			StreamWriter streamWriter = new StreamWriter(stream);
			streamWriter.Write(Utils.EncryptDES(stringBuilder.ToString(), "readywok"));
			streamWriter.Close();
			stream.Close();
			textWriter.Close();
		}

		private void btnLogin_Click(object sender, EventArgs e)
		{
			// The wait cursor doubles as a busy flag, so a second click is ignored while a login
			// is running. Every branch below resets it.
			if (base.Cursor != Cursors.WaitCursor)
			{
				base.Cursor = Cursors.WaitCursor;
				// A forced update blocks login and shows the update dialog instead.
				if (Program.updateForm.CheckForceUpdate())
				{
					NativeWindow nativeWindow = new NativeWindow();
					nativeWindow.AssignHandle(base.Handle);
					Program.updateForm.ShowDialog();
					nativeWindow.ReleaseHandle();
					base.Cursor = Cursors.Default;
				}
				else
				{
					string username = textBoxAccount.Text.Trim();
					string password = textBoxPassword.Text.Trim();
					if (!IsEmail(username))
					{
						MessageBox.Show("Incorrect email address, please double check.");
						base.Cursor = Cursors.Default;
					}
					else if (password.Length == 0)
					{
						MessageBox.Show("Please input your password.");
						base.Cursor = Cursors.Default;
					}
					else
					{
						// -1 means no connection and 3 means bad credentials. Any other result is
						// treated as success.
						int loginResult = UserHttpManager.getInstance().Login(username, password);
						if (loginResult == -1)
						{
							MessageBox.Show("Can not connect to service. Please check your network and try again. If this problem persist, please contact support@talvalin.example");
							base.Cursor = Cursors.Default;
						}
						else if (loginResult == 3)
						{
							MessageBox.Show("Email or Password incorrect");
							base.Cursor = Cursors.Default;
						}
						else
						{
							AppConstant.save_password = checkBoxSavePassword.Checked;
							AppConstant.username = username;
							AppConstant.password = password;
							// Shared state is filled before saving, because SaveConstant reads
							// only AppConstant.
							SaveConstant();
							Program.frontForm = Program.homeForm;
							Program.homeForm.Show();
							base.Cursor = Cursors.Default;
							Hide();
							setIsLogin(true);
						}
					}
				}
			}
		}

		public void ClearLoginInfo()
		{
			StringBuilder stringBuilder = new StringBuilder();
			StringWriter textWriter = new StringWriter(stringBuilder);
			using (JsonWriter jsonWriter = new JsonTextWriter(textWriter))
			{
				jsonWriter.Formatting = Formatting.Indented;
				jsonWriter.WriteStartObject();
				// Only a remembered account keeps its username, password, isSave flag and server
				// IP. Otherwise an empty object is written.
				if (checkBoxSavePassword.Checked)
				{
					jsonWriter.WritePropertyName("username");
					jsonWriter.WriteValue(AppConstant.username);
					jsonWriter.WritePropertyName("password");
					jsonWriter.WriteValue(AppConstant.password);
					jsonWriter.WritePropertyName("isSave");
					jsonWriter.WriteValue("1");
					jsonWriter.WritePropertyName("current_ip");
					jsonWriter.WriteValue(AppConstant.current_use_server_ip);
				}
				// The object is closed before writing, since the file is written inside the using
				// block.
				jsonWriter.WriteEndObject();
				FileStream stream = new FileStream(loginPath + "\\user.dat", FileMode.Truncate, FileAccess.Write);
				StreamWriter streamWriter = new StreamWriter(stream);
				streamWriter.Write(Utils.EncryptDES(stringBuilder.ToString(), "readywok"));
				streamWriter.Close();
				stream.Close();
			}
		}

		private void checkUpdateToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Program.updateForm.getUpdateInfo();
			Program.updateForm.Show();
		}

		/// <summary>
		/// The order is: end the server session, clear the flag, stop IVN, then swap back to the
		/// login form. The tray then restores the login form.
		/// </summary>
		private void logoutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			UserHttpManager.getInstance().Logout();
			setIsLogin(false);
			Program.homeForm.StopIVN();
			Program.homeForm.Hide();
			Program.loginForm.ClearLoginInfo();
			Program.loginForm.Show();
			Program.frontForm = Program.loginForm;
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e)
		{
			if (Program.homeForm.IsIVNRunning)
			{
				Program.homeForm.StopIVN();
			}
			// Kill ends the process at once, with no closing events or disposal. That is why IVN
			// is stopped first.
			Process.GetCurrentProcess().Kill();
		}

		private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
		{
			// A left click restores whichever form is in front. A right click opens the context
			// menu.
			if (e.Button == MouseButtons.Left)
			{
				Program.frontForm.Show();
				Program.frontForm.WindowState = FormWindowState.Normal;
			}
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			FormAbout formAbout = new FormAbout();
			formAbout.ShowDialog();
		}

		/// <summary>
		/// Opens the sign-up page through the shell's default handler.
		/// </summary>
		private void lblSignup_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("https://www.talvalin.example/website/register/");
		}

		/// <summary>
		/// Opens the password-reset page through the shell's default handler.
		/// </summary>
		private void lblResetPassword_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			Process.Start("https://www.talvalin.example/website/password-reset/");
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
		/// Each SetChildIndex call moves its control to index 0. The last one called,
		/// lblResetPassword, ends on top, and all of them sit above controls already in the
		/// collection.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AlwaysHome.FormLogin));
			this.pictureBoxLoginLogo = new System.Windows.Forms.PictureBox();
			this.checkBoxSavePassword = new System.Windows.Forms.CheckBox();
			this.textBoxAccount = new AlwaysHome.TextBoxEx();
			this.textBoxPassword = new AlwaysHome.TextBoxEx();
			this.btnLogin = new System.Windows.Forms.Button();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.checkUpdateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.logoutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.lblSignup = new System.Windows.Forms.LinkLabel();
			this.lblResetPassword = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoginLogo)).BeginInit();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// pictureBoxLoginLogo
			this.pictureBoxLoginLogo.BackColor = System.Drawing.Color.Transparent;
			this.pictureBoxLoginLogo.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxLoginLogo.Image")));
			this.pictureBoxLoginLogo.Location = new System.Drawing.Point(130, 76);
			this.pictureBoxLoginLogo.Name = "pictureBoxLoginLogo";
			this.pictureBoxLoginLogo.Size = new System.Drawing.Size(100, 70);
			this.pictureBoxLoginLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBoxLoginLogo.TabIndex = 0;
			this.pictureBoxLoginLogo.TabStop = false;
			// checkBoxSavePassword
			this.checkBoxSavePassword.BackColor = System.Drawing.Color.Transparent;
			this.checkBoxSavePassword.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.checkBoxSavePassword.ForeColor = System.Drawing.Color.DodgerBlue;
			this.checkBoxSavePassword.Location = new System.Drawing.Point(70, 310);
			this.checkBoxSavePassword.Name = "checkBoxSavePassword";
			this.checkBoxSavePassword.Size = new System.Drawing.Size(220, 25);
			this.checkBoxSavePassword.TabIndex = 3;
			this.checkBoxSavePassword.Text = "Remember password";
			this.checkBoxSavePassword.UseVisualStyleBackColor = false;
			// textBoxAccount
			this.textBoxAccount.BackGroundText = "username";
			this.textBoxAccount.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxAccount.Location = new System.Drawing.Point(50, 200);
			this.textBoxAccount.Name = "textBoxAccount";
			this.textBoxAccount.Size = new System.Drawing.Size(260, 30);
			this.textBoxAccount.TabIndex = 4;
			// textBoxPassword
			this.textBoxPassword.BackGroundText = "password";
			this.textBoxPassword.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxPassword.Location = new System.Drawing.Point(50, 260);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.Size = new System.Drawing.Size(260, 30);
			this.textBoxPassword.TabIndex = 5;
			// btnLogin
			this.btnLogin.BackColor = System.Drawing.SystemColors.Control;
			this.btnLogin.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnLogin.ForeColor = System.Drawing.SystemColors.ControlText;
			this.btnLogin.Location = new System.Drawing.Point(50, 412);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new System.Drawing.Size(260, 30);
			this.btnLogin.TabIndex = 6;
			this.btnLogin.Text = "login";
			this.btnLogin.UseVisualStyleBackColor = false;
			this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
			// notifyIcon1
			this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Text = "AlwaysHome";
			this.notifyIcon1.Visible = true;
			this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
			// contextMenuStrip1
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.checkUpdateToolStripMenuItem,
            this.logoutToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.exitToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(157, 92);
			// checkUpdateToolStripMenuItem
			this.checkUpdateToolStripMenuItem.Name = "checkUpdateToolStripMenuItem";
			this.checkUpdateToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
			this.checkUpdateToolStripMenuItem.Text = "Check update";
			this.checkUpdateToolStripMenuItem.Click += new System.EventHandler(this.checkUpdateToolStripMenuItem_Click);
			// logoutToolStripMenuItem
			this.logoutToolStripMenuItem.Name = "logoutToolStripMenuItem";
			this.logoutToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
			this.logoutToolStripMenuItem.Text = "Logout";
			this.logoutToolStripMenuItem.Click += new System.EventHandler(this.logoutToolStripMenuItem_Click);
			// aboutToolStripMenuItem
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
			this.aboutToolStripMenuItem.Text = "About";
			this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
			// exitToolStripMenuItem
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
			this.exitToolStripMenuItem.Text = "Exit";
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// lblSignup
			this.lblSignup.ActiveLinkColor = System.Drawing.Color.DodgerBlue;
			this.lblSignup.BackColor = System.Drawing.Color.Transparent;
			this.lblSignup.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblSignup.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
			this.lblSignup.LinkColor = System.Drawing.Color.DodgerBlue;
			this.lblSignup.Location = new System.Drawing.Point(50, 495);
			this.lblSignup.Name = "lblSignup";
			this.lblSignup.Size = new System.Drawing.Size(260, 25);
			this.lblSignup.TabIndex = 7;
			this.lblSignup.TabStop = true;
			this.lblSignup.Text = "Not a member? Sign up";
			this.lblSignup.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblSignup.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblSignup_LinkClicked);
			// lblResetPassword
			this.lblResetPassword.ActiveLinkColor = System.Drawing.Color.DodgerBlue;
			this.lblResetPassword.BackColor = System.Drawing.Color.Transparent;
			this.lblResetPassword.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblResetPassword.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
			this.lblResetPassword.LinkColor = System.Drawing.Color.DodgerBlue;
			this.lblResetPassword.Location = new System.Drawing.Point(50, 525);
			this.lblResetPassword.Name = "lblResetPassword";
			this.lblResetPassword.Size = new System.Drawing.Size(260, 25);
			this.lblResetPassword.TabIndex = 8;
			this.lblResetPassword.TabStop = true;
			this.lblResetPassword.Text = "Forgot password? Reset";
			this.lblResetPassword.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lblResetPassword.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblResetPassword_LinkClicked);
			// FormLogin
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.ClientSize = new System.Drawing.Size(360, 600);
			this.Controls.Add(this.lblResetPassword);
			this.Controls.Add(this.lblSignup);
			this.Controls.Add(this.btnLogin);
			this.Controls.Add(this.textBoxPassword);
			this.Controls.Add(this.textBoxAccount);
			this.Controls.Add(this.checkBoxSavePassword);
			this.Controls.Add(this.pictureBoxLoginLogo);
			this.Name = "FormLogin";
			this.Controls.SetChildIndex(this.pictureBoxLoginLogo, 0);
			this.Controls.SetChildIndex(this.checkBoxSavePassword, 0);
			this.Controls.SetChildIndex(this.textBoxAccount, 0);
			this.Controls.SetChildIndex(this.textBoxPassword, 0);
			this.Controls.SetChildIndex(this.btnLogin, 0);
			this.Controls.SetChildIndex(this.lblSignup, 0);
			this.Controls.SetChildIndex(this.lblResetPassword, 0);
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxLoginLogo)).EndInit();
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
