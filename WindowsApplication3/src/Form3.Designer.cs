namespace WindowsApplication3
{
    partial class Form3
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
            this.pictureBoxWebcam = new System.Windows.Forms.PictureBox();
            this.labelDiodes = new System.Windows.Forms.Label();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonDisconnect = new System.Windows.Forms.Button();
            this.labelWiiMotes = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxWebcam)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBoxWebcam
            // 
            this.pictureBoxWebcam.Location = new System.Drawing.Point(12, 12);
            this.pictureBoxWebcam.Name = "pictureBoxWebcam";
            this.pictureBoxWebcam.Size = new System.Drawing.Size(640, 480);
            this.pictureBoxWebcam.TabStop = false;
            // 
            // labelDiodes
            // 
            this.labelDiodes.Location = new System.Drawing.Point(12, 500);
            this.labelDiodes.Name = "labelDiodes";
            this.labelDiodes.Size = new System.Drawing.Size(640, 20);
            this.labelDiodes.Text = "Diodes :";
            // 
            // buttonConnect
            // 
            this.buttonConnect.Location = new System.Drawing.Point(12, 528);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(150, 25);
            this.buttonConnect.TabIndex = 0;
            this.buttonConnect.Text = "Connect WiiMotes";
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonDisconnect
            // 
            this.buttonDisconnect.Location = new System.Drawing.Point(170, 528);
            this.buttonDisconnect.Name = "buttonDisconnect";
            this.buttonDisconnect.Size = new System.Drawing.Size(150, 25);
            this.buttonDisconnect.TabIndex = 1;
            this.buttonDisconnect.Text = "Disconnect WiiMotes";
            this.buttonDisconnect.Click += new System.EventHandler(this.buttonDisconnect_Click);
            // 
            // labelWiiMotes
            // 
            this.labelWiiMotes.Location = new System.Drawing.Point(330, 532);
            this.labelWiiMotes.Name = "labelWiiMotes";
            this.labelWiiMotes.Size = new System.Drawing.Size(200, 20);
            this.labelWiiMotes.Text = "WiiMotes :";
            // 
            // Form3
            // 
            this.ClientSize = new System.Drawing.Size(664, 565);
            this.Controls.Add(this.pictureBoxWebcam);
            this.Controls.Add(this.labelDiodes);
            this.Controls.Add(this.buttonConnect);
            this.Controls.Add(this.buttonDisconnect);
            this.Controls.Add(this.labelWiiMotes);
            this.Name = "Form3";
            this.Text = "Form3";
            this.Load += new System.EventHandler(this.Form3_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form3_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxWebcam)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PictureBox pictureBoxWebcam;
        private System.Windows.Forms.Label labelDiodes;
        private System.Windows.Forms.Button buttonConnect;
        private System.Windows.Forms.Button buttonDisconnect;
        private System.Windows.Forms.Label labelWiiMotes;
    }
}
