/*
 * Gives its subclasses a borderless window with hover-aware minimise and hide buttons and a
 * draggable background. Dragging needs MouseDown before MouseMove: the press stores the grab
 * point, and each left-button move shifts the window by the cursor's offset from that point.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AlwaysHome
{
    /// <summary>
    /// Borderless 360x600 window shared by the login and home windows: a header with minimise and
    /// close buttons, and dragging by the background. Close only hides; the tray brings it back.
    /// </summary>
    public class FormCommonBase : Form
    {
        private IContainer components = null;
        private PictureBox pictureBoxMin;
        private PictureBox pictureBoxClose;
        /// <summary>
        /// Client coordinates of the last press on the form background, kept so that the same point
        /// stays under the cursor while dragging.
        /// </summary>
        private Point mouseDownPoint;

        public FormCommonBase()
        {
            InitializeComponent();
        }

        private void pictureBoxMin_Click(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void pictureBoxClose_Click(object sender, EventArgs e)
        {
            // Hide rather than Close keeps the form and its controls alive, because closing a form
            // shown with Show disposes it.
            Hide();
        }

        private void pictureBoxMin_MouseEnter(object sender, EventArgs e)
        {
            // Icons ending in 2 are the hover look; leaving restores the one ending in 1, which is
            // also the image InitializeComponent sets.
            pictureBoxMin.Image = Resource1.header_min2.ToBitmap();
        }

        private void pictureBoxMin_MouseLeave(object sender, EventArgs e)
        {
            pictureBoxMin.Image = Resource1.header_min1.ToBitmap();
        }

        private void pictureBoxClose_MouseEnter(object sender, EventArgs e)
        {
            pictureBoxClose.Image = Resource1.header_close2.ToBitmap();
        }

        private void pictureBoxClose_MouseLeave(object sender, EventArgs e)
        {
            pictureBoxClose.Image = Resource1.header_close1.ToBitmap();
        }

        private void FormCommonBase_MouseDown(object sender, MouseEventArgs e)
        {
            mouseDownPoint = e.Location;
        }

        private void FormCommonBase_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Example: pressed at (50, 20), a move reported at (60, 25) moves the window by
                // (10, 5), after which the cursor is again at (50, 20) in client coordinates.
                Location = new Point(Location.X + e.X - mouseDownPoint.X, Location.Y + e.Y - mouseDownPoint.Y);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormCommonBase));
            this.pictureBoxMin = new PictureBox();
            this.pictureBoxClose = new PictureBox();
            ((ISupportInitialize)(this.pictureBoxMin)).BeginInit();
            ((ISupportInitialize)(this.pictureBoxClose)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxMin
            // 
            this.pictureBoxMin.BackColor = Color.Transparent;
            this.pictureBoxMin.Image = Resource1.header_min1.ToBitmap();
            this.pictureBoxMin.Location = new Point(300, 10);
            this.pictureBoxMin.Name = "pictureBoxMin";
            this.pictureBoxMin.Size = new Size(20, 20);
            this.pictureBoxMin.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBoxMin.TabStop = false;
            this.pictureBoxMin.Click += new EventHandler(this.pictureBoxMin_Click);
            this.pictureBoxMin.MouseEnter += new EventHandler(this.pictureBoxMin_MouseEnter);
            this.pictureBoxMin.MouseLeave += new EventHandler(this.pictureBoxMin_MouseLeave);
            // 
            // pictureBoxClose
            // 
            this.pictureBoxClose.BackColor = Color.Transparent;
            this.pictureBoxClose.Image = Resource1.header_close1.ToBitmap();
            this.pictureBoxClose.Location = new Point(330, 10);
            this.pictureBoxClose.Name = "pictureBoxClose";
            this.pictureBoxClose.Size = new Size(20, 20);
            this.pictureBoxClose.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBoxClose.TabStop = false;
            this.pictureBoxClose.Click += new EventHandler(this.pictureBoxClose_Click);
            this.pictureBoxClose.MouseEnter += new EventHandler(this.pictureBoxClose_MouseEnter);
            this.pictureBoxClose.MouseLeave += new EventHandler(this.pictureBoxClose_MouseLeave);
            // 
            // FormCommonBase
            // 
            this.BackgroundImage = (Image)resources.GetObject("$this.BackgroundImage");
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(360, 600);
            this.Controls.Add(this.pictureBoxClose);
            this.Controls.Add(this.pictureBoxMin);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = Properties.Resources.notify_icon;
            this.MaximizeBox = false;
            this.Name = "FormCommonBase";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AlwaysHome";
            this.MouseDown += new MouseEventHandler(this.FormCommonBase_MouseDown);
            this.MouseMove += new MouseEventHandler(this.FormCommonBase_MouseMove);
            ((ISupportInitialize)(this.pictureBoxMin)).EndInit();
            ((ISupportInitialize)(this.pictureBoxClose)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
