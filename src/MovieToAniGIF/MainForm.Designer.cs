namespace MovieToAniGIF
{
    partial class MainForm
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
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.tsbOpen = new System.Windows.Forms.ToolStripButton();
            this.tssbSave = new System.Windows.Forms.ToolStripSplitButton();
            this.tsmiSaveAniGIF = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsmiSavePng = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmiSaveJPEG = new System.Windows.Forms.ToolStripMenuItem();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnStartPoint = new System.Windows.Forms.Button();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.btnEndPoint = new System.Windows.Forms.Button();
            this.tmrGetFrame = new System.Windows.Forms.Timer(this.components);
            this.trackBar2 = new System.Windows.Forms.TrackBar();
            this.tmrFirstFrame = new System.Windows.Forms.Timer(this.components);
            this.toolStrip2 = new System.Windows.Forms.ToolStrip();
            this.tslLoadingFrame = new System.Windows.Forms.ToolStripLabel();
            this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
            this.tstbExportRange = new System.Windows.Forms.ToolStripTextBox();
            this.tstbPositionDuration = new System.Windows.Forms.ToolStripTextBox();
            this.tsbAbout = new System.Windows.Forms.ToolStripButton();
            this.toolStrip1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).BeginInit();
            this.toolStrip2.SuspendLayout();
            this.SuspendLayout();
            // toolStrip1
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsbOpen,
            this.tssbSave});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(294, 25);
            this.toolStrip1.TabIndex = 0;
            this.toolStrip1.Text = "toolStrip1";
            // tsbOpen
            this.tsbOpen.Image = global::MovieToAniGIF.Properties.Resources.openHS;
            this.tsbOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbOpen.Name = "tsbOpen";
            this.tsbOpen.Size = new System.Drawing.Size(101, 22);
            this.tsbOpen.Text = "Open movie...";
            this.tsbOpen.Click += new System.EventHandler(this.tsbOpen_Click);
            // tssbSave
            this.tssbSave.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tssbSave.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmiSaveAniGIF,
            this.toolStripSeparator1,
            this.tsmiSavePng,
            this.tsmiSaveJPEG});
            this.tssbSave.Enabled = false;
            this.tssbSave.Image = global::MovieToAniGIF.Properties.Resources.saveHS;
            this.tssbSave.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tssbSave.Name = "tssbSave";
            this.tssbSave.Size = new System.Drawing.Size(119, 22);
            this.tssbSave.Text = "Save frame(s)...";
            this.tssbSave.ButtonClick += new System.EventHandler(this.tssbSave_ButtonClick);
            // tsmiSaveAniGIF
            this.tsmiSaveAniGIF.Name = "tsmiSaveAniGIF";
            this.tsmiSaveAniGIF.Size = new System.Drawing.Size(224, 22);
            this.tsmiSaveAniGIF.Text = "Save animated GIF...";
            this.tsmiSaveAniGIF.Click += new System.EventHandler(this.tsmiSaveAniGIF_Click);
            // toolStripSeparator1
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(221, 6);
            // tsmiSavePng
            this.tsmiSavePng.Name = "tsmiSavePng";
            this.tsmiSavePng.Size = new System.Drawing.Size(224, 22);
            this.tsmiSavePng.Text = "Save current frame as PNG...";
            this.tsmiSavePng.Click += new System.EventHandler(this.tsmiSavePng_Click);
            // tsmiSaveJPEG
            this.tsmiSaveJPEG.Name = "tsmiSaveJPEG";
            this.tsmiSaveJPEG.Size = new System.Drawing.Size(224, 22);
            this.tsmiSaveJPEG.Text = "Save current frame as JPEG...";
            this.tsmiSaveJPEG.Click += new System.EventHandler(this.tsmiSaveJPEG_Click);
            // pictureBox1
            this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Location = new System.Drawing.Point(12, 28);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(270, 140);
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.pictureBox1_HelpRequested);
            // btnStartPoint
            this.btnStartPoint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnStartPoint.Location = new System.Drawing.Point(12, 174);
            this.btnStartPoint.Name = "btnStartPoint";
            this.btnStartPoint.Size = new System.Drawing.Size(32, 96);
            this.btnStartPoint.TabIndex = 2;
            this.btnStartPoint.Text = "{";
            this.btnStartPoint.UseVisualStyleBackColor = true;
            this.btnStartPoint.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.btnStartPoint_HelpRequested);
            this.btnStartPoint.Click += new System.EventHandler(this.btnStartPoint_Click);
            // trackBar1
            this.trackBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar1.Location = new System.Drawing.Point(50, 174);
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Size = new System.Drawing.Size(194, 45);
            this.trackBar1.TabIndex = 3;
            this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBar1.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.trackBar1_HelpRequested);
            this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
            // btnEndPoint
            this.btnEndPoint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEndPoint.Location = new System.Drawing.Point(250, 174);
            this.btnEndPoint.Name = "btnEndPoint";
            this.btnEndPoint.Size = new System.Drawing.Size(32, 96);
            this.btnEndPoint.TabIndex = 4;
            this.btnEndPoint.Text = "}";
            this.btnEndPoint.UseVisualStyleBackColor = true;
            this.btnEndPoint.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.btnEndPoint_HelpRequested);
            this.btnEndPoint.Click += new System.EventHandler(this.btnEndPoint_Click);
            // tmrGetFrame
            this.tmrGetFrame.Interval = 1000;
            this.tmrGetFrame.Tick += new System.EventHandler(this.tmrGetFrame_Tick);
            // trackBar2
            this.trackBar2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar2.Location = new System.Drawing.Point(50, 225);
            this.trackBar2.Maximum = 50;
            this.trackBar2.Name = "trackBar2";
            this.trackBar2.Size = new System.Drawing.Size(194, 45);
            this.trackBar2.TabIndex = 6;
            this.trackBar2.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBar2.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.trackBar2_HelpRequested);
            this.trackBar2.Scroll += new System.EventHandler(this.trackBar2_Scroll);
            // tmrFirstFrame
            this.tmrFirstFrame.Tick += new System.EventHandler(this.tmrFirstFrame_Tick);
            // toolStrip2
            this.toolStrip2.CanOverflow = false;
            this.toolStrip2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.toolStrip2.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip2.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tslLoadingFrame,
            this.toolStripProgressBar1,
            this.tstbExportRange,
            this.tstbPositionDuration,
            this.tsbAbout});
            this.toolStrip2.Location = new System.Drawing.Point(0, 275);
            this.toolStrip2.Name = "toolStrip2";
            this.toolStrip2.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.toolStrip2.Size = new System.Drawing.Size(294, 25);
            this.toolStrip2.TabIndex = 7;
            this.toolStrip2.Text = "toolStrip2";
            this.toolStrip2.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.toolStrip2_HelpRequested);
            // tslLoadingFrame
            this.tslLoadingFrame.Name = "tslLoadingFrame";
            this.tslLoadingFrame.Size = new System.Drawing.Size(93, 22);
            this.tslLoadingFrame.Text = "Loading frame...";
            this.tslLoadingFrame.Visible = false;
            // toolStripProgressBar1
            this.toolStripProgressBar1.Name = "toolStripProgressBar1";
            this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 22);
            this.toolStripProgressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.toolStripProgressBar1.Visible = false;
            // tstbExportRange
            this.tstbExportRange.Name = "tstbExportRange";
            this.tstbExportRange.ReadOnly = true;
            this.tstbExportRange.Size = new System.Drawing.Size(128, 25);
            this.tstbExportRange.Text = "(no movie loaded)";
            this.tstbExportRange.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // tstbPositionDuration
            this.tstbPositionDuration.Name = "tstbPositionDuration";
            this.tstbPositionDuration.ReadOnly = true;
            this.tstbPositionDuration.Size = new System.Drawing.Size(128, 25);
            this.tstbPositionDuration.Text = "Duration";
            this.tstbPositionDuration.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tstbPositionDuration.Visible = false;
            // tsbAbout
            this.tsbAbout.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsbAbout.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tsbAbout.Image = global::MovieToAniGIF.Properties.Resources.HTMLPageHS;
            this.tsbAbout.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tsbAbout.Name = "tsbAbout";
            this.tsbAbout.Size = new System.Drawing.Size(23, 22);
            this.tsbAbout.Text = "About...";
            this.tsbAbout.Click += new System.EventHandler(this.tsbAbout_Click);
            // MainForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(294, 300);
            this.Controls.Add(this.toolStrip2);
            this.Controls.Add(this.trackBar2);
            this.Controls.Add(this.btnEndPoint);
            this.Controls.Add(this.trackBar1);
            this.Controls.Add(this.btnStartPoint);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.toolStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Text = "Movie to Animated GIF";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar2)).EndInit();
            this.toolStrip2.ResumeLayout(false);
            this.toolStrip2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton tsbOpen;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnStartPoint;
        private System.Windows.Forms.TrackBar trackBar1;
        private System.Windows.Forms.Button btnEndPoint;
        private System.Windows.Forms.ToolStripSplitButton tssbSave;
        private System.Windows.Forms.ToolStripMenuItem tsmiSavePng;
        private System.Windows.Forms.Timer tmrGetFrame;
        private System.Windows.Forms.ToolStripMenuItem tsmiSaveAniGIF;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.TrackBar trackBar2;
        private System.Windows.Forms.Timer tmrFirstFrame;
        private System.Windows.Forms.ToolStripMenuItem tsmiSaveJPEG;
        private System.Windows.Forms.ToolStrip toolStrip2;
        private System.Windows.Forms.ToolStripTextBox tstbPositionDuration;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
        private System.Windows.Forms.ToolStripLabel tslLoadingFrame;
        private System.Windows.Forms.ToolStripTextBox tstbExportRange;
        private System.Windows.Forms.ToolStripButton tsbAbout;
    }
}
