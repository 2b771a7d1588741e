namespace PellaRen.Diagnostics.Utility
{
    partial class DiagnosticsForm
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
            this.diagnosticsGrid = new System.Windows.Forms.DataGridView();
            this.statusImageColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.resultColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.messageColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.runButton = new System.Windows.Forms.Button();
            this.exportButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.diagnosticsGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // diagnosticsGrid
            // 
            this.diagnosticsGrid.AllowUserToAddRows = false;
            this.diagnosticsGrid.AllowUserToDeleteRows = false;
            this.diagnosticsGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.diagnosticsGrid.AutoGenerateColumns = false;
            this.diagnosticsGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.statusImageColumn,
            this.nameColumn,
            this.resultColumn,
            this.messageColumn});
            this.diagnosticsGrid.Location = new System.Drawing.Point(12, 12);
            this.diagnosticsGrid.Name = "diagnosticsGrid";
            this.diagnosticsGrid.ReadOnly = true;
            this.diagnosticsGrid.RowHeadersVisible = false;
            this.diagnosticsGrid.Size = new System.Drawing.Size(760, 398);
            this.diagnosticsGrid.TabIndex = 0;
            // 
            // statusImageColumn
            // 
            this.statusImageColumn.DataPropertyName = "StatusImage";
            this.statusImageColumn.HeaderText = "";
            this.statusImageColumn.Name = "statusImageColumn";
            this.statusImageColumn.Width = 24;
            // 
            // nameColumn
            // 
            this.nameColumn.DataPropertyName = "Name";
            this.nameColumn.HeaderText = "Name";
            this.nameColumn.Name = "nameColumn";
            this.nameColumn.Width = 180;
            // 
            // resultColumn
            // 
            this.resultColumn.DataPropertyName = "Result";
            this.resultColumn.HeaderText = "Result";
            this.resultColumn.Name = "resultColumn";
            this.resultColumn.Width = 200;
            // 
            // messageColumn
            // 
            this.messageColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.messageColumn.DataPropertyName = "Message";
            this.messageColumn.HeaderText = "Message";
            this.messageColumn.Name = "messageColumn";
            // 
            // runButton
            // 
            this.runButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.runButton.Location = new System.Drawing.Point(616, 420);
            this.runButton.Name = "runButton";
            this.runButton.Size = new System.Drawing.Size(75, 27);
            this.runButton.TabIndex = 1;
            this.runButton.Text = "Run";
            this.runButton.UseVisualStyleBackColor = true;
            this.runButton.Click += new System.EventHandler(this.runButton_Click);
            // 
            // exportButton
            // 
            this.exportButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.exportButton.Location = new System.Drawing.Point(697, 420);
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new System.Drawing.Size(75, 27);
            this.exportButton.TabIndex = 2;
            this.exportButton.Text = "Export";
            this.exportButton.UseVisualStyleBackColor = true;
            this.exportButton.Click += new System.EventHandler(this.exportButton_Click);
            // 
            // DiagnosticsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 459);
            this.Controls.Add(this.exportButton);
            this.Controls.Add(this.runButton);
            this.Controls.Add(this.diagnosticsGrid);
            this.Name = "DiagnosticsForm";
            this.Text = "PellaRen Diagnostics";
            this.Load += new System.EventHandler(this.DiagnosticsForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.diagnosticsGrid)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.DataGridView diagnosticsGrid;
        private System.Windows.Forms.DataGridViewImageColumn statusImageColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn nameColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn resultColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn messageColumn;
        private System.Windows.Forms.Button runButton;
        private System.Windows.Forms.Button exportButton;
    }
}
