namespace FenbeVan
{
	partial class TestClient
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
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestClient));
			this.pgRequest = new FenbeVanPropertyGrid();
			this.pgResponse = new System.Windows.Forms.PropertyGrid();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.txtCredentials = new System.Windows.Forms.TextBox();
			this.label9 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.lstTextMessageFormat = new System.Windows.Forms.ComboBox();
			this.btnCancelSubmit = new System.Windows.Forms.Button();
			this.btnSubmit = new System.Windows.Forms.Button();
			this.btnClear = new System.Windows.Forms.Button();
			this.tcRequest = new System.Windows.Forms.TabControl();
			this.tabRequestObject = new System.Windows.Forms.TabPage();
			this.tabRequestText = new System.Windows.Forms.TabPage();
			this.txtTextRequest = new System.Windows.Forms.TextBox();
			this.tabRequestRaw = new System.Windows.Forms.TabPage();
			this.txtRawRequest = new System.Windows.Forms.TextBox();
			this.tcInterface = new System.Windows.Forms.TabControl();
			this.tabTransMode = new System.Windows.Forms.TabPage();
			this.label3 = new System.Windows.Forms.Label();
			this.txtXMLServer = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.lstObjectMessageFormat = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.txtInterfaceName = new System.Windows.Forms.TextBox();
			this.txtNVPServer = new System.Windows.Forms.TextBox();
			this.txtTransportData = new System.Windows.Forms.TextBox();
			this.tabPoiDirect = new System.Windows.Forms.TabPage();
			this.btnTransFlow = new System.Windows.Forms.Button();
			this.chkUseProxy = new System.Windows.Forms.CheckBox();
			this.btnMock = new System.Windows.Forms.Button();
			this.label8 = new System.Windows.Forms.Label();
			this.lstDirectPoiAction = new System.Windows.Forms.ComboBox();
			this.label5 = new System.Windows.Forms.Label();
			this.txtDirectPoiProxyServer = new System.Windows.Forms.TextBox();
			this.txtPoiDirectAddress = new System.Windows.Forms.TextBox();
			this.tabXSD = new System.Windows.Forms.TabPage();
			this.btnShowXsd = new System.Windows.Forms.Button();
			this.tcResponse = new System.Windows.Forms.TabControl();
			this.tabResponseObject = new System.Windows.Forms.TabPage();
			this.tabResponseText = new System.Windows.Forms.TabPage();
			this.txtTextResponse = new System.Windows.Forms.TextBox();
			this.tabResponseRaw = new System.Windows.Forms.TabPage();
			this.txtRawResponse = new System.Windows.Forms.TextBox();
			this.tabReceipt = new System.Windows.Forms.TabPage();
			this.txtReceipt = new System.Windows.Forms.TextBox();
			this.tabSignature = new System.Windows.Forms.TabPage();
			this.pnlSigBox = new System.Windows.Forms.Panel();
			this.sigBox = new System.Windows.Forms.PictureBox();
			this.lblSigDataFormat = new System.Windows.Forms.Label();
			this.txtLaneId = new System.Windows.Forms.TextBox();
			this.txtWsId = new System.Windows.Forms.TextBox();
			this.lblWsId = new System.Windows.Forms.Label();
			this.lblLane = new System.Windows.Forms.Label();
			this.propertyGridContextMenu1 = new PropertyGridContextMenu();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.tcRequest.SuspendLayout();
			this.tabRequestObject.SuspendLayout();
			this.tabRequestText.SuspendLayout();
			this.tabRequestRaw.SuspendLayout();
			this.tcInterface.SuspendLayout();
			this.tabTransMode.SuspendLayout();
			this.tabPoiDirect.SuspendLayout();
			this.tabXSD.SuspendLayout();
			this.tcResponse.SuspendLayout();
			this.tabResponseObject.SuspendLayout();
			this.tabResponseText.SuspendLayout();
			this.tabResponseRaw.SuspendLayout();
			this.tabReceipt.SuspendLayout();
			this.tabSignature.SuspendLayout();
			this.pnlSigBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.sigBox)).BeginInit();
			this.SuspendLayout();
			// 
			// pgRequest
			// 
			this.pgRequest.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.pgRequest.Dock = System.Windows.Forms.DockStyle.Fill;
			this.pgRequest.LineColor = System.Drawing.SystemColors.ControlDark;
			this.pgRequest.Location = new System.Drawing.Point(3, 3);
			this.pgRequest.Name = "pgRequest";
			this.pgRequest.Size = new System.Drawing.Size(509, 500);
			this.pgRequest.TabIndex = 0;
			this.pgRequest.ToolbarVisible = false;
			// 
			// pgResponse
			// 
			this.pgResponse.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pgResponse.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.pgResponse.LineColor = System.Drawing.SystemColors.ControlDark;
			this.pgResponse.Location = new System.Drawing.Point(3, 3);
			this.pgResponse.Name = "pgResponse";
			this.pgResponse.Size = new System.Drawing.Size(574, 707);
			this.pgResponse.TabIndex = 0;
			this.pgResponse.ToolbarVisible = false;
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.txtCredentials);
			this.splitContainer1.Panel1.Controls.Add(this.label9);
			this.splitContainer1.Panel1.Controls.Add(this.label6);
			this.splitContainer1.Panel1.Controls.Add(this.lstTextMessageFormat);
			this.splitContainer1.Panel1.Controls.Add(this.btnCancelSubmit);
			this.splitContainer1.Panel1.Controls.Add(this.btnSubmit);
			this.splitContainer1.Panel1.Controls.Add(this.btnClear);
			this.splitContainer1.Panel1.Controls.Add(this.tcRequest);
			this.splitContainer1.Panel1.Controls.Add(this.tcInterface);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.tcResponse);
			this.splitContainer1.Size = new System.Drawing.Size(1120, 742);
			this.splitContainer1.SplitterDistance = 529;
			this.splitContainer1.TabIndex = 1;
			// 
			// txtCredentials
			// 
			this.txtCredentials.Location = new System.Drawing.Point(94, 181);
			this.txtCredentials.Name = "txtCredentials";
			this.txtCredentials.Size = new System.Drawing.Size(171, 20);
			this.txtCredentials.TabIndex = 9;
			// 
			// label9
			// 
			this.label9.AutoSize = true;
			this.label9.Location = new System.Drawing.Point(11, 184);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(62, 13);
			this.label9.TabIndex = 8;
			this.label9.Text = "Credentials:";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(91, 157);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(85, 13);
			this.label6.TabIndex = 5;
			this.label6.Text = "Message format:";
			// 
			// lstTextMessageFormat
			// 
			this.lstTextMessageFormat.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lstTextMessageFormat.DisplayMember = "MimeType";
			this.lstTextMessageFormat.FormattingEnabled = true;
			this.lstTextMessageFormat.Location = new System.Drawing.Point(182, 154);
			this.lstTextMessageFormat.Name = "lstTextMessageFormat";
			this.lstTextMessageFormat.Size = new System.Drawing.Size(173, 21);
			this.lstTextMessageFormat.TabIndex = 6;
			this.lstTextMessageFormat.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lstTextMessageFormat_MouseClick);
			// 
			// btnCancelSubmit
			// 
			this.btnCancelSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancelSubmit.Enabled = false;
			this.btnCancelSubmit.Location = new System.Drawing.Point(442, 152);
			this.btnCancelSubmit.Name = "btnCancelSubmit";
			this.btnCancelSubmit.Size = new System.Drawing.Size(75, 23);
			this.btnCancelSubmit.TabIndex = 12;
			this.btnCancelSubmit.Text = "Cancel";
			this.btnCancelSubmit.UseVisualStyleBackColor = true;
			this.btnCancelSubmit.Click += new System.EventHandler(this.btnCancelSubmit_Click);
			// 
			// btnSubmit
			// 
			this.btnSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSubmit.Location = new System.Drawing.Point(361, 152);
			this.btnSubmit.Name = "btnSubmit";
			this.btnSubmit.Size = new System.Drawing.Size(75, 23);
			this.btnSubmit.TabIndex = 1;
			this.btnSubmit.Text = "&Submit";
			this.btnSubmit.UseVisualStyleBackColor = true;
			this.btnSubmit.Click += new System.EventHandler(this.btnSubmit_Click);
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(10, 152);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(75, 23);
			this.btnClear.TabIndex = 1;
			this.btnClear.Text = "Clear/&New";
			this.btnClear.UseVisualStyleBackColor = true;
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// tcRequest
			// 
			this.tcRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tcRequest.Controls.Add(this.tabRequestObject);
			this.tcRequest.Controls.Add(this.tabRequestText);
			this.tcRequest.Controls.Add(this.tabRequestRaw);
			this.tcRequest.Location = new System.Drawing.Point(3, 207);
			this.tcRequest.Name = "tcRequest";
			this.tcRequest.SelectedIndex = 0;
			this.tcRequest.Size = new System.Drawing.Size(523, 532);
			this.tcRequest.TabIndex = 7;
			this.tcRequest.SelectedIndexChanged += new System.EventHandler(this.tcRequest_SelectedIndexChanged);
			// 
			// tabRequestObject
			// 
			this.tabRequestObject.Controls.Add(this.pgRequest);
			this.tabRequestObject.Location = new System.Drawing.Point(4, 22);
			this.tabRequestObject.Name = "tabRequestObject";
			this.tabRequestObject.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestObject.Size = new System.Drawing.Size(515, 506);
			this.tabRequestObject.TabIndex = 0;
			this.tabRequestObject.Text = "Object";
			this.tabRequestObject.UseVisualStyleBackColor = true;
			// 
			// tabRequestText
			// 
			this.tabRequestText.Controls.Add(this.txtTextRequest);
			this.tabRequestText.Location = new System.Drawing.Point(4, 22);
			this.tabRequestText.Name = "tabRequestText";
			this.tabRequestText.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestText.Size = new System.Drawing.Size(515, 506);
			this.tabRequestText.TabIndex = 2;
			this.tabRequestText.Text = "Text";
			this.tabRequestText.UseVisualStyleBackColor = true;
			// 
			// txtTextRequest
			// 
			this.txtTextRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtTextRequest.Location = new System.Drawing.Point(3, 33);
			this.txtTextRequest.Multiline = true;
			this.txtTextRequest.Name = "txtTextRequest";
			this.txtTextRequest.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtTextRequest.Size = new System.Drawing.Size(509, 468);
			this.txtTextRequest.TabIndex = 1;
			this.txtTextRequest.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabRequestRaw
			// 
			this.tabRequestRaw.Controls.Add(this.txtRawRequest);
			this.tabRequestRaw.Location = new System.Drawing.Point(4, 22);
			this.tabRequestRaw.Name = "tabRequestRaw";
			this.tabRequestRaw.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestRaw.Size = new System.Drawing.Size(515, 506);
			this.tabRequestRaw.TabIndex = 1;
			this.tabRequestRaw.Text = "Raw";
			this.tabRequestRaw.UseVisualStyleBackColor = true;
			// 
			// txtRawRequest
			// 
			this.txtRawRequest.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtRawRequest.Location = new System.Drawing.Point(3, 3);
			this.txtRawRequest.Multiline = true;
			this.txtRawRequest.Name = "txtRawRequest";
			this.txtRawRequest.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtRawRequest.Size = new System.Drawing.Size(509, 500);
			this.txtRawRequest.TabIndex = 0;
			// 
			// tcInterface
			// 
			this.tcInterface.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tcInterface.Controls.Add(this.tabTransMode);
			this.tcInterface.Controls.Add(this.tabPoiDirect);
			this.tcInterface.Controls.Add(this.tabXSD);
			this.tcInterface.Location = new System.Drawing.Point(3, 3);
			this.tcInterface.Name = "tcInterface";
			this.tcInterface.SelectedIndex = 0;
			this.tcInterface.Size = new System.Drawing.Size(514, 145);
			this.tcInterface.TabIndex = 11;
			// 
			// tabTransMode
			// 
			this.tabTransMode.Controls.Add(this.label3);
			this.tabTransMode.Controls.Add(this.txtXMLServer);
			this.tabTransMode.Controls.Add(this.label4);
			this.tabTransMode.Controls.Add(this.lstObjectMessageFormat);
			this.tabTransMode.Controls.Add(this.label7);
			this.tabTransMode.Controls.Add(this.label1);
			this.tabTransMode.Controls.Add(this.label2);
			this.tabTransMode.Controls.Add(this.txtInterfaceName);
			this.tabTransMode.Controls.Add(this.txtNVPServer);
			this.tabTransMode.Controls.Add(this.txtTransportData);
			this.tabTransMode.Location = new System.Drawing.Point(4, 22);
			this.tabTransMode.Name = "tabTransMode";
			this.tabTransMode.Padding = new System.Windows.Forms.Padding(3);
			this.tabTransMode.Size = new System.Drawing.Size(506, 119);
			this.tabTransMode.TabIndex = 0;
			this.tabTransMode.Text = "Transaction";
			this.tabTransMode.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(2, 87);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(85, 13);
			this.label3.TabIndex = 3;
			this.label3.Text = "Message format:";
			// 
			// txtXMLServer
			// 
			this.txtXMLServer.Location = new System.Drawing.Point(284, 7);
			this.txtXMLServer.Name = "txtXMLServer";
			this.txtXMLServer.Size = new System.Drawing.Size(139, 20);
			this.txtXMLServer.TabIndex = 10;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 9);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(66, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "NVP Server:";
			// 
			// lstObjectMessageFormat
			// 
			this.lstObjectMessageFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.lstObjectMessageFormat.FormattingEnabled = true;
			this.lstObjectMessageFormat.Location = new System.Drawing.Point(93, 84);
			this.lstObjectMessageFormat.Name = "lstObjectMessageFormat";
			this.lstObjectMessageFormat.Size = new System.Drawing.Size(220, 21);
			this.lstObjectMessageFormat.TabIndex = 4;
			this.lstObjectMessageFormat.SelectedIndexChanged += new System.EventHandler(this.lstObjectMessageFormat_SelectedIndexChanged);
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(217, 9);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(66, 13);
			this.label7.TabIndex = 9;
			this.label7.Text = "XML Server:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 38);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(81, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Interface name:";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 61);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(81, 13);
			this.label2.TabIndex = 1;
			this.label2.Text = "Transport Data:";
			// 
			// txtInterfaceName
			// 
			this.txtInterfaceName.Location = new System.Drawing.Point(93, 35);
			this.txtInterfaceName.MaxLength = 16;
			this.txtInterfaceName.Name = "txtInterfaceName";
			this.txtInterfaceName.Size = new System.Drawing.Size(220, 20);
			this.txtInterfaceName.TabIndex = 2;
			this.txtInterfaceName.Text = "EXAMPLECO";
			// 
			// txtNVPServer
			// 
			this.txtNVPServer.Location = new System.Drawing.Point(72, 6);
			this.txtNVPServer.Name = "txtNVPServer";
			this.txtNVPServer.Size = new System.Drawing.Size(139, 20);
			this.txtNVPServer.TabIndex = 6;
			// 
			// txtTransportData
			// 
			this.txtTransportData.Location = new System.Drawing.Point(93, 58);
			this.txtTransportData.MaxLength = 16;
			this.txtTransportData.Name = "txtTransportData";
			this.txtTransportData.Size = new System.Drawing.Size(220, 20);
			this.txtTransportData.TabIndex = 2;
			this.txtTransportData.Text = "NVP Transport Data";
			// 
			// tabPoiDirect
			// 
			this.tabPoiDirect.Controls.Add(this.lblLane);
			this.tabPoiDirect.Controls.Add(this.lblWsId);
			this.tabPoiDirect.Controls.Add(this.txtWsId);
			this.tabPoiDirect.Controls.Add(this.txtLaneId);
			this.tabPoiDirect.Controls.Add(this.btnTransFlow);
			this.tabPoiDirect.Controls.Add(this.chkUseProxy);
			this.tabPoiDirect.Controls.Add(this.btnMock);
			this.tabPoiDirect.Controls.Add(this.label8);
			this.tabPoiDirect.Controls.Add(this.lstDirectPoiAction);
			this.tabPoiDirect.Controls.Add(this.label5);
			this.tabPoiDirect.Controls.Add(this.txtDirectPoiProxyServer);
			this.tabPoiDirect.Controls.Add(this.txtPoiDirectAddress);
			this.tabPoiDirect.Location = new System.Drawing.Point(4, 22);
			this.tabPoiDirect.Name = "tabPoiDirect";
			this.tabPoiDirect.Padding = new System.Windows.Forms.Padding(3);
			this.tabPoiDirect.Size = new System.Drawing.Size(506, 119);
			this.tabPoiDirect.TabIndex = 1;
			this.tabPoiDirect.Text = "DynamicPOI";
			this.tabPoiDirect.UseVisualStyleBackColor = true;
			// 
			// btnTransFlow
			// 
			this.btnTransFlow.Location = new System.Drawing.Point(336, 90);
			this.btnTransFlow.Margin = new System.Windows.Forms.Padding(2);
			this.btnTransFlow.Name = "btnTransFlow";
			this.btnTransFlow.Size = new System.Drawing.Size(87, 23);
			this.btnTransFlow.TabIndex = 7;
			this.btnTransFlow.Text = "Trans Flow";
			this.btnTransFlow.UseVisualStyleBackColor = true;
			this.btnTransFlow.Click += new System.EventHandler(this.btnTransFlow_Click);
			// 
			// chkUseProxy
			// 
			this.chkUseProxy.AutoSize = true;
			this.chkUseProxy.Location = new System.Drawing.Point(5, 59);
			this.chkUseProxy.Margin = new System.Windows.Forms.Padding(2);
			this.chkUseProxy.Name = "chkUseProxy";
			this.chkUseProxy.Size = new System.Drawing.Size(52, 17);
			this.chkUseProxy.TabIndex = 4;
			this.chkUseProxy.Text = "Proxy";
			this.chkUseProxy.UseVisualStyleBackColor = true;
			this.chkUseProxy.CheckedChanged += new System.EventHandler(this.chkUseProxy_CheckedChanged);
			// 
			// btnMock
			// 
			this.btnMock.Location = new System.Drawing.Point(428, 90);
			this.btnMock.Name = "btnMock";
			this.btnMock.Size = new System.Drawing.Size(75, 23);
			this.btnMock.TabIndex = 6;
			this.btnMock.Text = "Mock";
			this.btnMock.UseVisualStyleBackColor = true;
			this.btnMock.Click += new System.EventHandler(this.btnMock_Click);
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(16, 35);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(40, 13);
			this.label8.TabIndex = 2;
			this.label8.Text = "Action:";
			// 
			// lstDirectPoiAction
			// 
			this.lstDirectPoiAction.FormattingEnabled = true;
			this.lstDirectPoiAction.Location = new System.Drawing.Point(59, 32);
			this.lstDirectPoiAction.Name = "lstDirectPoiAction";
			this.lstDirectPoiAction.Size = new System.Drawing.Size(171, 21);
			this.lstDirectPoiAction.TabIndex = 3;
			this.lstDirectPoiAction.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lstDirectPoiAction_MouseClick);
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(14, 8);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(36, 13);
			this.label5.TabIndex = 0;
			this.label5.Text = "Client:";
			// 
			// txtDirectPoiProxyServer
			// 
			this.txtDirectPoiProxyServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtDirectPoiProxyServer.Enabled = false;
			this.txtDirectPoiProxyServer.Location = new System.Drawing.Point(59, 58);
			this.txtDirectPoiProxyServer.Name = "txtDirectPoiProxyServer";
			this.txtDirectPoiProxyServer.Size = new System.Drawing.Size(444, 20);
			this.txtDirectPoiProxyServer.TabIndex = 5;
			this.txtDirectPoiProxyServer.Text = "http://127.0.0.1:5080";
			// 
			// txtPoiDirectAddress
			// 
			this.txtPoiDirectAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtPoiDirectAddress.Location = new System.Drawing.Point(59, 6);
			this.txtPoiDirectAddress.Name = "txtPoiDirectAddress";
			this.txtPoiDirectAddress.Size = new System.Drawing.Size(444, 20);
			this.txtPoiDirectAddress.TabIndex = 1;
			this.txtPoiDirectAddress.Text = "http://127.0.0.1:8090";
			// 
			// tabXSD
			// 
			this.tabXSD.Controls.Add(this.btnShowXsd);
			this.tabXSD.Location = new System.Drawing.Point(4, 22);
			this.tabXSD.Name = "tabXSD";
			this.tabXSD.Padding = new System.Windows.Forms.Padding(3);
			this.tabXSD.Size = new System.Drawing.Size(506, 119);
			this.tabXSD.TabIndex = 2;
			this.tabXSD.Text = "XSD";
			this.tabXSD.UseVisualStyleBackColor = true;
			// 
			// btnShowXsd
			// 
			this.btnShowXsd.Location = new System.Drawing.Point(7, 6);
			this.btnShowXsd.Name = "btnShowXsd";
			this.btnShowXsd.Size = new System.Drawing.Size(59, 23);
			this.btnShowXsd.TabIndex = 0;
			this.btnShowXsd.Text = "XSD";
			this.btnShowXsd.UseVisualStyleBackColor = true;
			this.btnShowXsd.Click += new System.EventHandler(this.btnShowXsd_Click);
			// 
			// tcResponse
			// 
			this.tcResponse.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tcResponse.Controls.Add(this.tabResponseObject);
			this.tcResponse.Controls.Add(this.tabResponseText);
			this.tcResponse.Controls.Add(this.tabResponseRaw);
			this.tcResponse.Controls.Add(this.tabReceipt);
			this.tcResponse.Controls.Add(this.tabSignature);
			this.tcResponse.Location = new System.Drawing.Point(3, 3);
			this.tcResponse.Name = "tcResponse";
			this.tcResponse.SelectedIndex = 0;
			this.tcResponse.Size = new System.Drawing.Size(582, 736);
			this.tcResponse.TabIndex = 2;
			// 
			// tabResponseObject
			// 
			this.tabResponseObject.Controls.Add(this.pgResponse);
			this.tabResponseObject.Location = new System.Drawing.Point(4, 22);
			this.tabResponseObject.Name = "tabResponseObject";
			this.tabResponseObject.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseObject.Size = new System.Drawing.Size(574, 710);
			this.tabResponseObject.TabIndex = 0;
			this.tabResponseObject.Text = "Object";
			this.tabResponseObject.UseVisualStyleBackColor = true;
			// 
			// tabResponseText
			// 
			this.tabResponseText.Controls.Add(this.txtTextResponse);
			this.tabResponseText.Location = new System.Drawing.Point(4, 22);
			this.tabResponseText.Name = "tabResponseText";
			this.tabResponseText.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseText.Size = new System.Drawing.Size(574, 710);
			this.tabResponseText.TabIndex = 2;
			this.tabResponseText.Text = "Text";
			this.tabResponseText.UseVisualStyleBackColor = true;
			// 
			// txtTextResponse
			// 
			this.txtTextResponse.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtTextResponse.Location = new System.Drawing.Point(3, 3);
			this.txtTextResponse.Multiline = true;
			this.txtTextResponse.Name = "txtTextResponse";
			this.txtTextResponse.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtTextResponse.Size = new System.Drawing.Size(568, 704);
			this.txtTextResponse.TabIndex = 2;
			this.txtTextResponse.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabResponseRaw
			// 
			this.tabResponseRaw.Controls.Add(this.txtRawResponse);
			this.tabResponseRaw.Location = new System.Drawing.Point(4, 22);
			this.tabResponseRaw.Name = "tabResponseRaw";
			this.tabResponseRaw.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseRaw.Size = new System.Drawing.Size(574, 710);
			this.tabResponseRaw.TabIndex = 1;
			this.tabResponseRaw.Text = "Raw";
			this.tabResponseRaw.UseVisualStyleBackColor = true;
			// 
			// txtRawResponse
			// 
			this.txtRawResponse.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtRawResponse.Location = new System.Drawing.Point(3, 3);
			this.txtRawResponse.Multiline = true;
			this.txtRawResponse.Name = "txtRawResponse";
			this.txtRawResponse.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtRawResponse.Size = new System.Drawing.Size(568, 704);
			this.txtRawResponse.TabIndex = 1;
			this.txtRawResponse.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabReceipt
			// 
			this.tabReceipt.Controls.Add(this.txtReceipt);
			this.tabReceipt.Location = new System.Drawing.Point(4, 22);
			this.tabReceipt.Name = "tabReceipt";
			this.tabReceipt.Padding = new System.Windows.Forms.Padding(3);
			this.tabReceipt.Size = new System.Drawing.Size(574, 710);
			this.tabReceipt.TabIndex = 3;
			this.tabReceipt.Text = "Receipt";
			this.tabReceipt.UseVisualStyleBackColor = true;
			// 
			// txtReceipt
			// 
			this.txtReceipt.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtReceipt.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.txtReceipt.Location = new System.Drawing.Point(3, 3);
			this.txtReceipt.Multiline = true;
			this.txtReceipt.Name = "txtReceipt";
			this.txtReceipt.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtReceipt.Size = new System.Drawing.Size(568, 704);
			this.txtReceipt.TabIndex = 0;
			this.txtReceipt.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabSignature
			// 
			this.tabSignature.Controls.Add(this.pnlSigBox);
			this.tabSignature.Controls.Add(this.lblSigDataFormat);
			this.tabSignature.Location = new System.Drawing.Point(4, 22);
			this.tabSignature.Name = "tabSignature";
			this.tabSignature.Padding = new System.Windows.Forms.Padding(3);
			this.tabSignature.Size = new System.Drawing.Size(574, 710);
			this.tabSignature.TabIndex = 4;
			this.tabSignature.Text = "Signature";
			this.tabSignature.UseVisualStyleBackColor = true;
			// 
			// pnlSigBox
			// 
			this.pnlSigBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pnlSigBox.AutoScroll = true;
			this.pnlSigBox.Controls.Add(this.sigBox);
			this.pnlSigBox.Location = new System.Drawing.Point(6, 65);
			this.pnlSigBox.Name = "pnlSigBox";
			this.pnlSigBox.Size = new System.Drawing.Size(566, 679);
			this.pnlSigBox.TabIndex = 2;
			// 
			// sigBox
			// 
			this.sigBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.sigBox.ErrorImage = null;
			this.sigBox.Location = new System.Drawing.Point(0, 0);
			this.sigBox.Name = "sigBox";
			this.sigBox.Size = new System.Drawing.Size(200, 100);
			this.sigBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.sigBox.TabIndex = 0;
			this.sigBox.TabStop = false;
			this.sigBox.Visible = false;
			this.sigBox.Click += new System.EventHandler(this.sigBox_Click);
			// 
			// lblSigDataFormat
			// 
			this.lblSigDataFormat.AutoSize = true;
			this.lblSigDataFormat.Location = new System.Drawing.Point(6, 9);
			this.lblSigDataFormat.Name = "lblSigDataFormat";
			this.lblSigDataFormat.Size = new System.Drawing.Size(168, 13);
			this.lblSigDataFormat.TabIndex = 1;
			this.lblSigDataFormat.Text = "Signature Data Format Information";
			// 
			// txtLaneId
			// 
			this.txtLaneId.Location = new System.Drawing.Point(467, 32);
			this.txtLaneId.Name = "txtLaneId";
			this.txtLaneId.Size = new System.Drawing.Size(33, 20);
			this.txtLaneId.TabIndex = 8;
			// 
			// txtWsId
			// 
			this.txtWsId.Location = new System.Drawing.Point(280, 32);
			this.txtWsId.Name = "txtWsId";
			this.txtWsId.Size = new System.Drawing.Size(139, 20);
			this.txtWsId.TabIndex = 9;
			// 
			// lblWsId
			// 
			this.lblWsId.AutoSize = true;
			this.lblWsId.Location = new System.Drawing.Point(236, 35);
			this.lblWsId.Name = "lblWsId";
			this.lblWsId.Size = new System.Drawing.Size(38, 13);
			this.lblWsId.TabIndex = 10;
			this.lblWsId.Text = "Ws Id:";
			// 
			// lblLane
			// 
			this.lblLane.AutoSize = true;
			this.lblLane.Location = new System.Drawing.Point(425, 35);
			this.lblLane.Name = "lblLane";
			this.lblLane.Size = new System.Drawing.Size(34, 13);
			this.lblLane.TabIndex = 11;
			this.lblLane.Text = "Lane:";
			// 
			// TestClient
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1120, 742);
			this.Controls.Add(this.splitContainer1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "TestClient";
			this.Text = "FCC Test Client";
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.tcRequest.ResumeLayout(false);
			this.tabRequestObject.ResumeLayout(false);
			this.tabRequestText.ResumeLayout(false);
			this.tabRequestText.PerformLayout();
			this.tabRequestRaw.ResumeLayout(false);
			this.tabRequestRaw.PerformLayout();
			this.tcInterface.ResumeLayout(false);
			this.tabTransMode.ResumeLayout(false);
			this.tabTransMode.PerformLayout();
			this.tabPoiDirect.ResumeLayout(false);
			this.tabPoiDirect.PerformLayout();
			this.tabXSD.ResumeLayout(false);
			this.tcResponse.ResumeLayout(false);
			this.tabResponseObject.ResumeLayout(false);
			this.tabResponseText.ResumeLayout(false);
			this.tabResponseText.PerformLayout();
			this.tabResponseRaw.ResumeLayout(false);
			this.tabResponseRaw.PerformLayout();
			this.tabReceipt.ResumeLayout(false);
			this.tabReceipt.PerformLayout();
			this.tabSignature.ResumeLayout(false);
			this.tabSignature.PerformLayout();
			this.pnlSigBox.ResumeLayout(false);
			this.pnlSigBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.sigBox)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
