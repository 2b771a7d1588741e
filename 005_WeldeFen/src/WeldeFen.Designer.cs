namespace WeldeFen
{
    partial class WeldeFen
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnStatus = new System.Windows.Forms.Button();
            this.lblConnected = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnUSD = new System.Windows.Forms.Button();
            this.btnForeign = new System.Windows.Forms.Button();
            this.btnDccOnDevice = new System.Windows.Forms.Button();
            this.pbSignature = new System.Windows.Forms.PictureBox();
            this.lblLane = new System.Windows.Forms.Label();
            this.numLane = new System.Windows.Forms.NumericUpDown();
            this.btnReset = new System.Windows.Forms.Button();
            this.btnToken = new System.Windows.Forms.Button();
            this.btnTestToken = new System.Windows.Forms.Button();
            this.btnConfig = new System.Windows.Forms.Button();
            this.chkDccPrompting = new System.Windows.Forms.CheckBox();
            this.btnWriteRBA = new System.Windows.Forms.Button();
            this.prgBar = new System.Windows.Forms.ProgressBar();
            this.lstLog = new System.Windows.Forms.ListBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbSignature)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLane)).BeginInit();
            this.SuspendLayout();
            // 
            // btnStatus
            // 
            this.btnStatus.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnStatus.FlatAppearance.BorderSize = 0;
            this.btnStatus.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStatus.Location = new System.Drawing.Point(12, 6);
            this.btnStatus.Name = "btnStatus";
            this.btnStatus.Size = new System.Drawing.Size(22, 22);
            this.btnStatus.TabIndex = 0;
            this.btnStatus.TabStop = false;
            this.btnStatus.UseVisualStyleBackColor = true;
            // 
            // lblConnected
            // 
            this.lblConnected.AutoSize = true;
            this.lblConnected.Location = new System.Drawing.Point(40, 10);
            this.lblConnected.Name = "lblConnected";
            this.lblConnected.Size = new System.Drawing.Size(73, 13);
            this.lblConnected.TabIndex = 1;
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.ForeColor = System.Drawing.Color.Blue;
            this.lblStatus.Location = new System.Drawing.Point(17, 32);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(288, 76);
            this.lblStatus.TabIndex = 2;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btnUSD
            // 
            this.btnUSD.Location = new System.Drawing.Point(17, 112);
            this.btnUSD.Name = "btnUSD";
            this.btnUSD.Size = new System.Drawing.Size(140, 28);
            this.btnUSD.TabIndex = 3;
            this.btnUSD.UseVisualStyleBackColor = true;
            this.btnUSD.Visible = false;
            this.btnUSD.Click += new System.EventHandler(this.btnUSD_Click);
            // 
            // btnForeign
            // 
            this.btnForeign.Location = new System.Drawing.Point(165, 112);
            this.btnForeign.Name = "btnForeign";
            this.btnForeign.Size = new System.Drawing.Size(140, 28);
            this.btnForeign.TabIndex = 4;
            this.btnForeign.UseVisualStyleBackColor = true;
            this.btnForeign.Visible = false;
            this.btnForeign.Click += new System.EventHandler(this.btnForeign_Click);
            // 
            // btnDccOnDevice
            // 
            this.btnDccOnDevice.Location = new System.Drawing.Point(17, 144);
            this.btnDccOnDevice.Name = "btnDccOnDevice";
            this.btnDccOnDevice.Size = new System.Drawing.Size(288, 28);
            this.btnDccOnDevice.TabIndex = 5;
            this.btnDccOnDevice.Text = "DCC on device";
            this.btnDccOnDevice.UseVisualStyleBackColor = true;
            this.btnDccOnDevice.Visible = false;
            this.btnDccOnDevice.Click += new System.EventHandler(this.btnDccOnDevice_Click);
            // 
            // pbSignature
            // 
            this.pbSignature.BackColor = System.Drawing.Color.White;
            this.pbSignature.Location = new System.Drawing.Point(320, 32);
            this.pbSignature.Name = "pbSignature";
            this.pbSignature.Size = new System.Drawing.Size(170, 140);
            this.pbSignature.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbSignature.TabIndex = 6;
            this.pbSignature.TabStop = false;
            this.pbSignature.Visible = false;
            // 
            // lblLane
            // 
            this.lblLane.AutoSize = true;
            this.lblLane.Location = new System.Drawing.Point(14, 185);
            this.lblLane.Name = "lblLane";
            this.lblLane.Size = new System.Drawing.Size(31, 13);
            this.lblLane.TabIndex = 7;
            this.lblLane.Text = "Lane";
            // 
            // numLane
            // 
            this.numLane.Location = new System.Drawing.Point(50, 182);
            this.numLane.Name = "numLane";
            this.numLane.Size = new System.Drawing.Size(50, 20);
            this.numLane.TabIndex = 8;
            // 
            // btnReset
            // 
            this.btnReset.Location = new System.Drawing.Point(110, 179);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(95, 26);
            this.btnReset.TabIndex = 9;
            this.btnReset.Text = "Reset Device";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // btnToken
            // 
            this.btnToken.Location = new System.Drawing.Point(210, 179);
            this.btnToken.Name = "btnToken";
            this.btnToken.Size = new System.Drawing.Size(95, 26);
            this.btnToken.TabIndex = 10;
            this.btnToken.Text = "Get Token";
            this.btnToken.UseVisualStyleBackColor = true;
            this.btnToken.Click += new System.EventHandler(this.btnToken_Click);
            // 
            // btnTestToken
            // 
            this.btnTestToken.Location = new System.Drawing.Point(310, 179);
            this.btnTestToken.Name = "btnTestToken";
            this.btnTestToken.Size = new System.Drawing.Size(95, 26);
            this.btnTestToken.TabIndex = 11;
            this.btnTestToken.Text = "Test Token";
            this.btnTestToken.UseVisualStyleBackColor = true;
            this.btnTestToken.Click += new System.EventHandler(this.btnTestToken_Click);
            // 
            // btnConfig
            // 
            this.btnConfig.Location = new System.Drawing.Point(410, 179);
            this.btnConfig.Name = "btnConfig";
            this.btnConfig.Size = new System.Drawing.Size(80, 26);
            this.btnConfig.TabIndex = 12;
            this.btnConfig.Text = "Get Config";
            this.btnConfig.UseVisualStyleBackColor = true;
            this.btnConfig.Click += new System.EventHandler(this.btnConfig_Click);
            // 
            // chkDccPrompting
            // 
            this.chkDccPrompting.AutoSize = true;
            this.chkDccPrompting.Checked = true;
            this.chkDccPrompting.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkDccPrompting.Location = new System.Drawing.Point(17, 214);
            this.chkDccPrompting.Name = "chkDccPrompting";
            this.chkDccPrompting.Size = new System.Drawing.Size(98, 17);
            this.chkDccPrompting.TabIndex = 13;
            this.chkDccPrompting.Text = "DCC Prompting";
            this.chkDccPrompting.UseVisualStyleBackColor = true;
            this.chkDccPrompting.CheckedChanged += new System.EventHandler(this.chkDccPrompting_CheckedChanged);
            // 
            // btnWriteRBA
            // 
            this.btnWriteRBA.Location = new System.Drawing.Point(210, 210);
            this.btnWriteRBA.Name = "btnWriteRBA";
            this.btnWriteRBA.Size = new System.Drawing.Size(95, 26);
            this.btnWriteRBA.TabIndex = 14;
            this.btnWriteRBA.Text = "Write RBA Files";
            this.btnWriteRBA.UseVisualStyleBackColor = true;
            this.btnWriteRBA.Click += new System.EventHandler(this.btnWriteRBA_Click);
            // 
            // prgBar
            // 
            this.prgBar.Location = new System.Drawing.Point(310, 212);
            this.prgBar.Name = "prgBar";
            this.prgBar.Size = new System.Drawing.Size(180, 22);
            this.prgBar.TabIndex = 15;
            this.prgBar.Visible = false;
            // 
            // lstLog
            // 
            this.lstLog.FormattingEnabled = true;
            this.lstLog.HorizontalScrollbar = true;
            this.lstLog.Location = new System.Drawing.Point(12, 244);
            this.lstLog.Name = "lstLog";
            this.lstLog.Size = new System.Drawing.Size(478, 160);
            this.lstLog.TabIndex = 16;
            // 
            // WeldeFen
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(502, 416);
            this.Controls.Add(this.btnStatus);
            this.Controls.Add(this.lblConnected);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnUSD);
            this.Controls.Add(this.btnForeign);
            this.Controls.Add(this.btnDccOnDevice);
            this.Controls.Add(this.pbSignature);
            this.Controls.Add(this.lblLane);
            this.Controls.Add(this.numLane);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.btnToken);
            this.Controls.Add(this.btnTestToken);
            this.Controls.Add(this.btnConfig);
            this.Controls.Add(this.chkDccPrompting);
            this.Controls.Add(this.btnWriteRBA);
            this.Controls.Add(this.prgBar);
            this.Controls.Add(this.lstLog);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "WeldeFen";
            this.Text = "WeldeFen";
            ((System.ComponentModel.ISupportInitialize)(this.pbSignature)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLane)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnStatus;
        private System.Windows.Forms.Label lblConnected;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnUSD;
        private System.Windows.Forms.Button btnForeign;
        private System.Windows.Forms.Button btnDccOnDevice;
        private System.Windows.Forms.PictureBox pbSignature;
        private System.Windows.Forms.Label lblLane;
        private System.Windows.Forms.NumericUpDown numLane;
        private System.Windows.Forms.Button btnReset;
        private System.Windows.Forms.Button btnToken;
        private System.Windows.Forms.Button btnTestToken;
        private System.Windows.Forms.Button btnConfig;
        private System.Windows.Forms.CheckBox chkDccPrompting;
        private System.Windows.Forms.Button btnWriteRBA;
        private System.Windows.Forms.ProgressBar prgBar;
        private System.Windows.Forms.ListBox lstLog;
    }
}
