namespace ObdeNix.Japan.ImageProcessing.UserControls
{
    partial class Form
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
            this.label1 = new System.Windows.Forms.Label();
            this.serverPortTextBox = new System.Windows.Forms.TextBox();
            this.resultLabel = new System.Windows.Forms.Label();
            this.prevImagePic = new System.Windows.Forms.PictureBox();
            this.button1 = new System.Windows.Forms.Button();
            this.mainPanel = new System.Windows.Forms.Panel();
            this.allowBadPlateVerifyCheckbox = new System.Windows.Forms.CheckBox();
            this.allowSaveDebugImageCheckbox = new System.Windows.Forms.CheckBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.plateImgPic = new System.Windows.Forms.PictureBox();
            this.loadingPanel = new System.Windows.Forms.Panel();
            this.loadingMsgLabel = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.prevImagePic)).BeginInit();
            this.mainPanel.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.plateImgPic)).BeginInit();
            this.loadingPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(17, 360);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 16);
            this.label1.TabIndex = 4;
            this.label1.Text = "Server url:";
            // 
            // serverPortTextBox
            // 
            this.serverPortTextBox.Location = new System.Drawing.Point(97, 357);
            this.serverPortTextBox.Name = "serverPortTextBox";
            this.serverPortTextBox.ReadOnly = true;
            this.serverPortTextBox.Size = new System.Drawing.Size(266, 22);
            this.serverPortTextBox.TabIndex = 3;
            this.serverPortTextBox.Text = "2812";
            // 
            // resultLabel
            // 
            this.resultLabel.AutoSize = true;
            this.resultLabel.Dock = System.Windows.Forms.DockStyle.Top;
            this.resultLabel.Location = new System.Drawing.Point(0, 0);
            this.resultLabel.Name = "resultLabel";
            this.resultLabel.Size = new System.Drawing.Size(0, 16);
            this.resultLabel.TabIndex = 2;
            // 
            // prevImagePic
            // 
            this.prevImagePic.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.prevImagePic.Location = new System.Drawing.Point(5, 2);
            this.prevImagePic.Name = "prevImagePic";
            this.prevImagePic.Size = new System.Drawing.Size(492, 338);
            this.prevImagePic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.prevImagePic.TabIndex = 1;
            this.prevImagePic.TabStop = false;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(406, 356);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 25);
            this.button1.TabIndex = 0;
            this.button1.Text = "Test";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.detect_Click);
            // 
            // mainPanel
            // 
            this.mainPanel.Controls.Add(this.allowBadPlateVerifyCheckbox);
            this.mainPanel.Controls.Add(this.allowSaveDebugImageCheckbox);
            this.mainPanel.Controls.Add(this.panel1);
            this.mainPanel.Controls.Add(this.plateImgPic);
            this.mainPanel.Controls.Add(this.label1);
            this.mainPanel.Controls.Add(this.serverPortTextBox);
            this.mainPanel.Controls.Add(this.prevImagePic);
            this.mainPanel.Controls.Add(this.button1);
            this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainPanel.Location = new System.Drawing.Point(0, 0);
            this.mainPanel.Name = "mainPanel";
            this.mainPanel.Padding = new System.Windows.Forms.Padding(5);
            this.mainPanel.Size = new System.Drawing.Size(800, 408);
            this.mainPanel.TabIndex = 8;
            // 
            // allowBadPlateVerifyCheckbox
            // 
            this.allowBadPlateVerifyCheckbox.AutoSize = true;
            this.allowBadPlateVerifyCheckbox.Location = new System.Drawing.Point(648, 359);
            this.allowBadPlateVerifyCheckbox.Name = "allowBadPlateVerifyCheckbox";
            this.allowBadPlateVerifyCheckbox.Size = new System.Drawing.Size(122, 20);
            this.allowBadPlateVerifyCheckbox.TabIndex = 10;
            this.allowBadPlateVerifyCheckbox.Text = "Bad plate verify";
            this.allowBadPlateVerifyCheckbox.UseVisualStyleBackColor = true;
            this.allowBadPlateVerifyCheckbox.CheckedChanged += new System.EventHandler(this.allowBadPlateVerifyCheckbox_CheckedChanged);
            // 
            // allowSaveDebugImageCheckbox
            // 
            this.allowSaveDebugImageCheckbox.AutoSize = true;
            this.allowSaveDebugImageCheckbox.Location = new System.Drawing.Point(495, 359);
            this.allowSaveDebugImageCheckbox.Name = "allowSaveDebugImageCheckbox";
            this.allowSaveDebugImageCheckbox.Size = new System.Drawing.Size(144, 20);
            this.allowSaveDebugImageCheckbox.TabIndex = 10;
            this.allowSaveDebugImageCheckbox.Text = "Save debug image";
            this.allowSaveDebugImageCheckbox.UseVisualStyleBackColor = true;
            this.allowSaveDebugImageCheckbox.CheckedChanged += new System.EventHandler(this.allowSaveDebugImageCheckbox_CheckedChanged);
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.AutoScrollMinSize = new System.Drawing.Size(0, 140);
            this.panel1.Controls.Add(this.resultLabel);
            this.panel1.Location = new System.Drawing.Point(511, 17);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(272, 205);
            this.panel1.TabIndex = 9;
            // 
            // plateImgPic
            // 
            this.plateImgPic.Location = new System.Drawing.Point(511, 228);
            this.plateImgPic.Name = "plateImgPic";
            this.plateImgPic.Size = new System.Drawing.Size(275, 112);
            this.plateImgPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.plateImgPic.TabIndex = 8;
            this.plateImgPic.TabStop = false;
            // 
            // loadingPanel
            // 
            this.loadingPanel.Controls.Add(this.loadingMsgLabel);
            this.loadingPanel.Controls.Add(this.progressBar);
            this.loadingPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.loadingPanel.Location = new System.Drawing.Point(0, 0);
            this.loadingPanel.Name = "loadingPanel";
            this.loadingPanel.Size = new System.Drawing.Size(800, 408);
            this.loadingPanel.TabIndex = 9;
            // 
            // loadingMsgLabel
            // 
            this.loadingMsgLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.loadingMsgLabel.Location = new System.Drawing.Point(63, 159);
            this.loadingMsgLabel.Name = "loadingMsgLabel";
            this.loadingMsgLabel.Size = new System.Drawing.Size(656, 25);
            this.loadingMsgLabel.TabIndex = 1;
            this.loadingMsgLabel.Text = "Initialing......";
            this.loadingMsgLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(63, 124);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(656, 23);
            this.progressBar.TabIndex = 0;
            // 
            // Form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.mainPanel);
            this.Controls.Add(this.loadingPanel);
            this.Name = "Form";
            this.Size = new System.Drawing.Size(800, 408);
            ((System.ComponentModel.ISupportInitialize)(this.prevImagePic)).EndInit();
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.plateImgPic)).EndInit();
            this.loadingPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox serverPortTextBox;
        private System.Windows.Forms.Label resultLabel;
        private System.Windows.Forms.PictureBox prevImagePic;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Panel mainPanel;
        private System.Windows.Forms.Panel loadingPanel;
        private System.Windows.Forms.Label loadingMsgLabel;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.PictureBox plateImgPic;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox allowSaveDebugImageCheckbox;
        private System.Windows.Forms.CheckBox allowBadPlateVerifyCheckbox;
    }
}
