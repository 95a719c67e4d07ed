namespace AlwaysHome
{
    partial class FormHome
    {
        private System.ComponentModel.IContainer components = null;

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
            this.panel1 = new WaveView();
            this.lblDurtaion = new System.Windows.Forms.Label();
            this.lblFlow = new System.Windows.Forms.Label();
            this.lblPlan = new System.Windows.Forms.Label();
            this.lblStart = new System.Windows.Forms.Label();
            this.lblEnd = new System.Windows.Forms.Label();
            this.lblShare = new System.Windows.Forms.LinkLabel();
            this.lblPurchase = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(20)))), ((int)(((byte)(157)))), ((int)(((byte)(216)))));
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Font = new System.Drawing.Font("Cambria", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.panel1.IsStopPlaying = false;
            this.panel1.Location = new System.Drawing.Point(90, 210);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(180, 180);
            this.panel1.TabIndex = 1;
            this.panel1.WaveColorString = "#149dd8";
            this.panel1.Click += new System.EventHandler(this.panel1_Click);
            // 
            // lblDurtaion
            // 
            this.lblDurtaion.BackColor = System.Drawing.Color.Transparent;
            this.lblDurtaion.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDurtaion.ForeColor = System.Drawing.Color.DodgerBlue;
            this.lblDurtaion.Location = new System.Drawing.Point(88, 433);
            this.lblDurtaion.Name = "lblDurtaion";
            this.lblDurtaion.Size = new System.Drawing.Size(182, 20);
            this.lblDurtaion.TabIndex = 3;
            this.lblDurtaion.Text = "00:00:00";
            this.lblDurtaion.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblFlow
            // 
            this.lblFlow.BackColor = System.Drawing.Color.Transparent;
            this.lblFlow.Font = new System.Drawing.Font("Cambria", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblFlow.ForeColor = System.Drawing.Color.DodgerBlue;
            this.lblFlow.Location = new System.Drawing.Point(88, 460);
            this.lblFlow.Name = "lblFlow";
            this.lblFlow.Size = new System.Drawing.Size(182, 20);
            this.lblFlow.TabIndex = 4;
            this.lblFlow.Text = "0.00 MB";
            this.lblFlow.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblPlan
            // 
            this.lblPlan.BackColor = System.Drawing.Color.Transparent;
            this.lblPlan.Font = new System.Drawing.Font("Cambria", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPlan.ForeColor = System.Drawing.Color.White;
            this.lblPlan.Location = new System.Drawing.Point(50, 81);
            this.lblPlan.Name = "lblPlan";
            this.lblPlan.Size = new System.Drawing.Size(260, 30);
            this.lblPlan.TabIndex = 5;
            this.lblPlan.Text = "Plan balance: 0 days";
            this.lblPlan.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblStart
            // 
            this.lblStart.BackColor = System.Drawing.Color.Transparent;
            this.lblStart.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStart.ForeColor = System.Drawing.Color.White;
            this.lblStart.Location = new System.Drawing.Point(90, 122);
            this.lblStart.Name = "lblStart";
            this.lblStart.Size = new System.Drawing.Size(180, 20);
            this.lblStart.TabIndex = 6;
            this.lblStart.Text = "Start: ";
            this.lblStart.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblEnd
            // 
            this.lblEnd.BackColor = System.Drawing.Color.Transparent;
            this.lblEnd.Font = new System.Drawing.Font("Cambria", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEnd.ForeColor = System.Drawing.Color.White;
            this.lblEnd.Location = new System.Drawing.Point(90, 148);
            this.lblEnd.Name = "lblEnd";
            this.lblEnd.Size = new System.Drawing.Size(178, 20);
            this.lblEnd.TabIndex = 7;
            this.lblEnd.Text = "End: ";
            this.lblEnd.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblShare
            // 
            this.lblShare.ActiveLinkColor = System.Drawing.Color.DodgerBlue;
            this.lblShare.BackColor = System.Drawing.Color.Transparent;
            this.lblShare.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblShare.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lblShare.LinkColor = System.Drawing.Color.DodgerBlue;
            this.lblShare.Location = new System.Drawing.Point(51, 550);
            this.lblShare.Name = "lblShare";
            this.lblShare.Size = new System.Drawing.Size(260, 25);
            this.lblShare.TabIndex = 10;
            this.lblShare.TabStop = true;
            this.lblShare.Text = "Referral Code";
            this.lblShare.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblShare.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblShare_LinkClicked);
            // 
            // lblPurchase
            // 
            this.lblPurchase.ActiveLinkColor = System.Drawing.Color.DodgerBlue;
            this.lblPurchase.BackColor = System.Drawing.Color.Transparent;
            this.lblPurchase.Font = new System.Drawing.Font("Cambria", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPurchase.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.lblPurchase.LinkColor = System.Drawing.Color.DodgerBlue;
            this.lblPurchase.Location = new System.Drawing.Point(51, 520);
            this.lblPurchase.Name = "lblPurchase";
            this.lblPurchase.Size = new System.Drawing.Size(260, 25);
            this.lblPurchase.TabIndex = 9;
            this.lblPurchase.TabStop = true;
            this.lblPurchase.Text = "Buy a subscription";
            this.lblPurchase.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblPurchase.Visible = false;
            this.lblPurchase.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblPurchase_LinkClicked);
            // 
            // FormHome
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.ClientSize = new System.Drawing.Size(360, 600);
            this.Controls.Add(this.lblShare);
            this.Controls.Add(this.lblPurchase);
            this.Controls.Add(this.lblEnd);
            this.Controls.Add(this.lblStart);
            this.Controls.Add(this.lblPlan);
            this.Controls.Add(this.lblFlow);
            this.Controls.Add(this.lblDurtaion);
            this.Controls.Add(this.panel1);
            this.KeyPreview = true;
            this.Name = "FormHome";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormHome_KeyDown);
            this.Controls.SetChildIndex(this.panel1, 0);
            this.Controls.SetChildIndex(this.lblDurtaion, 0);
            this.Controls.SetChildIndex(this.lblFlow, 0);
            this.Controls.SetChildIndex(this.lblPlan, 0);
            this.Controls.SetChildIndex(this.lblStart, 0);
            this.Controls.SetChildIndex(this.lblEnd, 0);
            this.Controls.SetChildIndex(this.lblPurchase, 0);
            this.Controls.SetChildIndex(this.lblShare, 0);
            this.ResumeLayout(false);

        }

        private WaveView panel1;
        private System.Windows.Forms.Label lblDurtaion;
        private System.Windows.Forms.Label lblFlow;
        private System.Windows.Forms.Label lblPlan;
        private System.Windows.Forms.Label lblStart;
        private System.Windows.Forms.Label lblEnd;
        private System.Windows.Forms.LinkLabel lblShare;
        private System.Windows.Forms.LinkLabel lblPurchase;
    }
}
