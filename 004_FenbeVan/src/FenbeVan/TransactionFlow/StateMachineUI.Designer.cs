namespace FenbeVan.TransactionFlow
{
    partial class StateMachineUI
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
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.lblCurrentState = new System.Windows.Forms.Label();
            this.tcRequest = new System.Windows.Forms.TabControl();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.pgRequest = new System.Windows.Forms.PropertyGrid();
            this.mnuPgRequestContext = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuResetPgItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCreatePgItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPgAppendArrayElement = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPgInsertArrayElement = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPgDeleteArrayElement = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPgMoveElementUp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuPgMoveElementDown = new System.Windows.Forms.ToolStripMenuItem();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tcResponse = new System.Windows.Forms.TabControl();
            this.tabResponseObject = new System.Windows.Forms.TabPage();
            this.pgResponse = new System.Windows.Forms.PropertyGrid();
            this.tabResponseText = new System.Windows.Forms.TabPage();
            this.txtResponseText = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.lstCommands = new System.Windows.Forms.ComboBox();
            this.btnCreateRequest = new System.Windows.Forms.Button();
            this.btnSend = new System.Windows.Forms.Button();
            this.lblCookie = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tcEvent = new System.Windows.Forms.TabControl();
            this.tabEvent = new System.Windows.Forms.TabPage();
            this.pgEvent = new System.Windows.Forms.PropertyGrid();
            this.btnCreateEvent = new System.Windows.Forms.Button();
            this.lstEvents = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnRaiseEvent = new System.Windows.Forms.Button();
            this.tcRequest.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.mnuPgRequestContext.SuspendLayout();
            this.tcResponse.SuspendLayout();
            this.tabResponseObject.SuspendLayout();
            this.tabResponseText.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.tcEvent.SuspendLayout();
            this.tabEvent.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Current State";
            // 
            // lblCurrentState
            // 
            this.lblCurrentState.AutoSize = true;
            this.lblCurrentState.Location = new System.Drawing.Point(101, 13);
            this.lblCurrentState.Name = "lblCurrentState";
            this.lblCurrentState.Size = new System.Drawing.Size(49, 13);
            this.lblCurrentState.TabIndex = 1;
            this.lblCurrentState.Text = "No State";
            // 
            // tcRequest
            // 
            this.tcRequest.Controls.Add(this.tabPage3);
            this.tcRequest.Controls.Add(this.tabPage1);
            this.tcRequest.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcRequest.Location = new System.Drawing.Point(3, 3);
            this.tcRequest.Name = "tcRequest";
            this.tcRequest.SelectedIndex = 0;
            this.tcRequest.Size = new System.Drawing.Size(284, 519);
            this.tcRequest.TabIndex = 0;
            this.tcRequest.Visible = false;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.pgRequest);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(276, 493);
            this.tabPage3.TabIndex = 0;
            this.tabPage3.Text = "Request Object";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // pgRequest
            // 
            this.pgRequest.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.pgRequest.ContextMenuStrip = this.mnuPgRequestContext;
            this.pgRequest.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgRequest.Location = new System.Drawing.Point(3, 3);
            this.pgRequest.Name = "pgRequest";
            this.pgRequest.Size = new System.Drawing.Size(270, 487);
            this.pgRequest.TabIndex = 2;
            this.pgRequest.ToolbarVisible = false;
            // 
            // mnuPgRequestContext
            // 
            this.mnuPgRequestContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuResetPgItem,
            this.mnuCreatePgItem,
            this.mnuPgAppendArrayElement,
            this.mnuPgInsertArrayElement,
            this.mnuPgDeleteArrayElement,
            this.mnuPgMoveElementUp,
            this.mnuPgMoveElementDown});
            this.mnuPgRequestContext.Name = "mnPgRequestContext";
            this.mnuPgRequestContext.Size = new System.Drawing.Size(163, 158);
            this.mnuPgRequestContext.Opening += new System.ComponentModel.CancelEventHandler(this.mnuPgRequestContext_Opening);
            // 
            // mnuResetPgItem
            // 
            this.mnuResetPgItem.Name = "mnuResetPgItem";
            this.mnuResetPgItem.Size = new System.Drawing.Size(162, 22);
            this.mnuResetPgItem.Text = "&Reset";
            this.mnuResetPgItem.Click += new System.EventHandler(this.mnuResetPgItem_Click);
            // 
            // mnuCreatePgItem
            // 
            this.mnuCreatePgItem.Name = "mnuCreatePgItem";
            this.mnuCreatePgItem.Size = new System.Drawing.Size(162, 22);
            this.mnuCreatePgItem.Text = "&Create";
            this.mnuCreatePgItem.Click += new System.EventHandler(this.mnuCreatePgItem_Click);
            // 
            // mnuPgAppendArrayElement
            // 
            this.mnuPgAppendArrayElement.Name = "mnuPgAppendArrayElement";
            this.mnuPgAppendArrayElement.Size = new System.Drawing.Size(162, 22);
            this.mnuPgAppendArrayElement.Text = "&Append Element";
            this.mnuPgAppendArrayElement.Visible = false;
            // 
            // mnuPgInsertArrayElement
            // 
            this.mnuPgInsertArrayElement.Name = "mnuPgInsertArrayElement";
            this.mnuPgInsertArrayElement.Size = new System.Drawing.Size(162, 22);
            this.mnuPgInsertArrayElement.Text = "&Insert Element";
            this.mnuPgInsertArrayElement.Visible = false;
            // 
            // mnuPgDeleteArrayElement
            // 
            this.mnuPgDeleteArrayElement.Name = "mnuPgDeleteArrayElement";
            this.mnuPgDeleteArrayElement.Size = new System.Drawing.Size(162, 22);
            this.mnuPgDeleteArrayElement.Text = "&Delete Element";
            this.mnuPgDeleteArrayElement.Visible = false;
            // 
            // mnuPgMoveElementUp
            // 
            this.mnuPgMoveElementUp.Name = "mnuPgMoveElementUp";
            this.mnuPgMoveElementUp.Size = new System.Drawing.Size(162, 22);
            this.mnuPgMoveElementUp.Text = "Move &Up";
            this.mnuPgMoveElementUp.Visible = false;
            // 
            // mnuPgMoveElementDown
            // 
            this.mnuPgMoveElementDown.Name = "mnuPgMoveElementDown";
            this.mnuPgMoveElementDown.Size = new System.Drawing.Size(162, 22);
            this.mnuPgMoveElementDown.Text = "Move &Down";
            this.mnuPgMoveElementDown.Visible = false;
            // 
            // tabPage1
            // 
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(276, 493);
            this.tabPage1.TabIndex = 1;
            this.tabPage1.Text = "Xml";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // tcResponse
            // 
            this.tcResponse.Controls.Add(this.tabResponseObject);
            this.tcResponse.Controls.Add(this.tabResponseText);
            this.tcResponse.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcResponse.Location = new System.Drawing.Point(583, 3);
            this.tcResponse.Name = "tcResponse";
            this.tcResponse.SelectedIndex = 0;
            this.tcResponse.Size = new System.Drawing.Size(284, 519);
            this.tcResponse.TabIndex = 2;
            // 
            // tabResponseObject
            // 
            this.tabResponseObject.Controls.Add(this.pgResponse);
            this.tabResponseObject.Location = new System.Drawing.Point(4, 22);
            this.tabResponseObject.Name = "tabResponseObject";
            this.tabResponseObject.Padding = new System.Windows.Forms.Padding(3);
            this.tabResponseObject.Size = new System.Drawing.Size(276, 493);
            this.tabResponseObject.TabIndex = 0;
            this.tabResponseObject.Text = "Response Object";
            this.tabResponseObject.UseVisualStyleBackColor = true;
            // 
            // pgResponse
            // 
            this.pgResponse.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.pgResponse.ContextMenuStrip = this.mnuPgRequestContext;
            this.pgResponse.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgResponse.Location = new System.Drawing.Point(3, 3);
            this.pgResponse.Name = "pgResponse";
            this.pgResponse.Size = new System.Drawing.Size(270, 487);
            this.pgResponse.TabIndex = 2;
            this.pgResponse.ToolbarVisible = false;
            // 
            // tabResponseText
            // 
            this.tabResponseText.Controls.Add(this.txtResponseText);
            this.tabResponseText.Location = new System.Drawing.Point(4, 22);
            this.tabResponseText.Name = "tabResponseText";
            this.tabResponseText.Padding = new System.Windows.Forms.Padding(3);
            this.tabResponseText.Size = new System.Drawing.Size(276, 493);
            this.tabResponseText.TabIndex = 1;
            this.tabResponseText.Text = "Text";
            this.tabResponseText.UseVisualStyleBackColor = true;
            // 
            // txtResponseText
            // 
            this.txtResponseText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtResponseText.Location = new System.Drawing.Point(3, 3);
            this.txtResponseText.Multiline = true;
            this.txtResponseText.Name = "txtResponseText";
            this.txtResponseText.ReadOnly = true;
            this.txtResponseText.Size = new System.Drawing.Size(270, 487);
            this.txtResponseText.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(216, 13);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(83, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "New Request";
            // 
            // lstCommands
            // 
            this.lstCommands.FormattingEnabled = true;
            this.lstCommands.Location = new System.Drawing.Point(305, 10);
            this.lstCommands.Name = "lstCommands";
            this.lstCommands.Size = new System.Drawing.Size(121, 21);
            this.lstCommands.TabIndex = 4;
            this.lstCommands.SelectedIndexChanged += new System.EventHandler(this.lstCommands_SelectedIndexChanged);
            // 
            // btnCreateRequest
            // 
            this.btnCreateRequest.Location = new System.Drawing.Point(462, 8);
            this.btnCreateRequest.Name = "btnCreateRequest";
            this.btnCreateRequest.Size = new System.Drawing.Size(91, 23);
            this.btnCreateRequest.TabIndex = 5;
            this.btnCreateRequest.Text = "Create Request";
            this.btnCreateRequest.UseVisualStyleBackColor = true;
            this.btnCreateRequest.Click += new System.EventHandler(this.btnCreate_Click);
            // 
            // btnSend
            // 
            this.btnSend.Location = new System.Drawing.Point(625, 8);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(87, 23);
            this.btnSend.TabIndex = 6;
            this.btnSend.Text = "Send Request";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
            // 
            // lblCookie
            // 
            this.lblCookie.AutoSize = true;
            this.lblCookie.Location = new System.Drawing.Point(101, 31);
            this.lblCookie.Name = "lblCookie";
            this.lblCookie.Size = new System.Drawing.Size(57, 13);
            this.lblCookie.TabIndex = 8;
            this.lblCookie.Text = "No Cookie";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(13, 31);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(91, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Current Cookie";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
            this.tableLayoutPanel1.Controls.Add(this.tcEvent, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.tcResponse, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.tcRequest, 0, 0);
            this.tableLayoutPanel1.Location = new System.Drawing.Point(16, 66);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 1;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 525F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(870, 525);
            this.tableLayoutPanel1.TabIndex = 9;
            // 
            // tcEvent
            // 
            this.tcEvent.Controls.Add(this.tabEvent);
            this.tcEvent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tcEvent.Location = new System.Drawing.Point(293, 3);
            this.tcEvent.Name = "tcEvent";
            this.tcEvent.SelectedIndex = 0;
            this.tcEvent.Size = new System.Drawing.Size(284, 519);
            this.tcEvent.TabIndex = 3;
            // 
            // tabEvent
            // 
            this.tabEvent.Controls.Add(this.pgEvent);
            this.tabEvent.Location = new System.Drawing.Point(4, 22);
            this.tabEvent.Name = "tabEvent";
            this.tabEvent.Padding = new System.Windows.Forms.Padding(3);
            this.tabEvent.Size = new System.Drawing.Size(276, 493);
            this.tabEvent.TabIndex = 0;
            this.tabEvent.Text = "Event Object";
            this.tabEvent.UseVisualStyleBackColor = true;
            // 
            // pgEvent
            // 
            this.pgEvent.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
            this.pgEvent.ContextMenuStrip = this.mnuPgRequestContext;
            this.pgEvent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pgEvent.Location = new System.Drawing.Point(3, 3);
            this.pgEvent.Name = "pgEvent";
            this.pgEvent.Size = new System.Drawing.Size(270, 487);
            this.pgEvent.TabIndex = 2;
            this.pgEvent.ToolbarVisible = false;
            // 
            // btnCreateEvent
            // 
            this.btnCreateEvent.Location = new System.Drawing.Point(462, 37);
            this.btnCreateEvent.Name = "btnCreateEvent";
            this.btnCreateEvent.Size = new System.Drawing.Size(91, 23);
            this.btnCreateEvent.TabIndex = 12;
            this.btnCreateEvent.Text = "Create Event";
            this.btnCreateEvent.UseVisualStyleBackColor = true;
            this.btnCreateEvent.Click += new System.EventHandler(this.btnCreateEvent_Click);
            // 
            // lstEvents
            // 
            this.lstEvents.FormattingEnabled = true;
            this.lstEvents.Location = new System.Drawing.Point(305, 39);
            this.lstEvents.Name = "lstEvents";
            this.lstEvents.Size = new System.Drawing.Size(121, 21);
            this.lstEvents.TabIndex = 11;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(216, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(69, 13);
            this.label3.TabIndex = 10;
            this.label3.Text = "New Event";
            // 
            // btnRaiseEvent
            // 
            this.btnRaiseEvent.Location = new System.Drawing.Point(625, 37);
            this.btnRaiseEvent.Name = "btnRaiseEvent";
            this.btnRaiseEvent.Size = new System.Drawing.Size(87, 23);
            this.btnRaiseEvent.TabIndex = 13;
            this.btnRaiseEvent.Text = "Raise Event";
            this.btnRaiseEvent.UseVisualStyleBackColor = true;
            this.btnRaiseEvent.Click += new System.EventHandler(this.btnRaiseEvent_Click);
            // 
            // StateMachineUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(898, 603);
            this.Controls.Add(this.btnRaiseEvent);
            this.Controls.Add(this.btnCreateEvent);
            this.Controls.Add(this.lstEvents);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.lblCookie);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.btnCreateRequest);
            this.Controls.Add(this.lstCommands);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.lblCurrentState);
            this.Controls.Add(this.label1);
            this.Name = "StateMachineUI";
            this.Text = "StateMachineUI";
            this.Load += new System.EventHandler(this.StateMachineUI_Load);
            this.tcRequest.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.mnuPgRequestContext.ResumeLayout(false);
            this.tcResponse.ResumeLayout(false);
            this.tabResponseObject.ResumeLayout(false);
            this.tabResponseText.ResumeLayout(false);
            this.tabResponseText.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tcEvent.ResumeLayout(false);
            this.tabEvent.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblCurrentState;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox lstCommands;
        private System.Windows.Forms.Button btnCreateRequest;
        private System.Windows.Forms.Button btnSend;
        private System.Windows.Forms.TabControl tcRequest;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.PropertyGrid pgRequest;
        private System.Windows.Forms.TabControl tcResponse;
        private System.Windows.Forms.TabPage tabResponseObject;
        private System.Windows.Forms.PropertyGrid pgResponse;
        private System.Windows.Forms.TabPage tabResponseText;
        private System.Windows.Forms.TextBox txtResponseText;
        private System.Windows.Forms.ContextMenuStrip mnuPgRequestContext;
        private System.Windows.Forms.ToolStripMenuItem mnuResetPgItem;
        private System.Windows.Forms.ToolStripMenuItem mnuCreatePgItem;
        private System.Windows.Forms.ToolStripMenuItem mnuPgAppendArrayElement;
        private System.Windows.Forms.ToolStripMenuItem mnuPgInsertArrayElement;
        private System.Windows.Forms.ToolStripMenuItem mnuPgDeleteArrayElement;
        private System.Windows.Forms.ToolStripMenuItem mnuPgMoveElementUp;
        private System.Windows.Forms.ToolStripMenuItem mnuPgMoveElementDown;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.Label lblCookie;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Button btnCreateEvent;
        private System.Windows.Forms.ComboBox lstEvents;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TabControl tcEvent;
        private System.Windows.Forms.TabPage tabEvent;
        private System.Windows.Forms.PropertyGrid pgEvent;
        private System.Windows.Forms.Button btnRaiseEvent;
    }
}
