namespace Blurate
{
    partial class KernelDesigner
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KernelDesigner));
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.PixelWeight = new System.Windows.Forms.Panel();
            this.PixelWeightInputTextbox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.dummybutton = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.pasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.button3 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.dummyesc = new System.Windows.Forms.Button();
            this.PixelWeight.SuspendLayout();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(5, 4);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(101, 21);
            this.comboBox1.TabIndex = 0;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.comboBox1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.comboBox1_KeyUp);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.AutoScroll = true;
            this.panel1.Location = new System.Drawing.Point(0, 27);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(742, 402);
            this.panel1.TabIndex = 1;
            this.panel1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.panel1_MouseDown);
            // 
            // PixelWeight
            // 
            this.PixelWeight.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.PixelWeight.Controls.Add(this.PixelWeightInputTextbox);
            this.PixelWeight.Controls.Add(this.label1);
            this.PixelWeight.Location = new System.Drawing.Point(296, 4);
            this.PixelWeight.Name = "PixelWeight";
            this.PixelWeight.Size = new System.Drawing.Size(109, 24);
            this.PixelWeight.TabIndex = 0;
            this.PixelWeight.Visible = false;
            this.PixelWeight.Leave += new System.EventHandler(this.PixelWeight_Leave);
            // 
            // PixelWeightInputTextbox
            // 
            this.PixelWeightInputTextbox.AcceptsReturn = true;
            this.PixelWeightInputTextbox.Location = new System.Drawing.Point(41, 1);
            this.PixelWeightInputTextbox.Name = "PixelWeightInputTextbox";
            this.PixelWeightInputTextbox.Size = new System.Drawing.Size(63, 20);
            this.PixelWeightInputTextbox.TabIndex = 3;
            this.PixelWeightInputTextbox.TextChanged += new System.EventHandler(this.PixelWeightInputTextbox_TextChanged);
            this.PixelWeightInputTextbox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.PixelWeightInputTextbox_KeyUp);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(0, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(44, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Weight:";
            // 
            // dummybutton
            // 
            this.dummybutton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.dummybutton.Location = new System.Drawing.Point(221, 3);
            this.dummybutton.Name = "dummybutton";
            this.dummybutton.Size = new System.Drawing.Size(19, 22);
            this.dummybutton.TabIndex = 3;
            this.dummybutton.Text = "d";
            this.dummybutton.UseVisualStyleBackColor = true;
            this.dummybutton.Click += new System.EventHandler(this.dummybutton_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newToolStripMenuItem,
            this.copyToolStripMenuItem,
            this.pasteToolStripMenuItem,
            this.deleteToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(108, 92);
            // 
            // newToolStripMenuItem
            // 
            this.newToolStripMenuItem.Name = "newToolStripMenuItem";
            this.newToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.newToolStripMenuItem.Text = "New";
            this.newToolStripMenuItem.Click += new System.EventHandler(this.newToolStripMenuItem_Click);
            // 
            // copyToolStripMenuItem
            // 
            this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
            this.copyToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.copyToolStripMenuItem.Text = "Copy";
            this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
            // 
            // pasteToolStripMenuItem
            // 
            this.pasteToolStripMenuItem.Name = "pasteToolStripMenuItem";
            this.pasteToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.pasteToolStripMenuItem.Text = "Paste";
            this.pasteToolStripMenuItem.Click += new System.EventHandler(this.pasteToolStripMenuItem_Click);
            // 
            // deleteToolStripMenuItem
            // 
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.deleteToolStripMenuItem.Text = "Delete";
            this.deleteToolStripMenuItem.Click += new System.EventHandler(this.deleteToolStripMenuItem_Click);
            // 
            // button3
            // 
            this.button3.BackgroundImage = global::Blurate.Properties.Resources.export;
            this.button3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.button3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button3.ForeColor = System.Drawing.Color.Transparent;
            this.button3.Location = new System.Drawing.Point(131, 3);
            this.button3.Margin = new System.Windows.Forms.Padding(0);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(22, 22);
            this.button3.TabIndex = 6;
            this.toolTip1.SetToolTip(this.button3, "Export");
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button2
            // 
            this.button2.BackgroundImage = global::Blurate.Properties.Resources.floppy_disk;
            this.button2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Zoom;
            this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.button2.ForeColor = System.Drawing.Color.Transparent;
            this.button2.Location = new System.Drawing.Point(108, 3);
            this.button2.Margin = new System.Windows.Forms.Padding(0);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(22, 22);
            this.button2.TabIndex = 4;
            this.toolTip1.SetToolTip(this.button2, "Save");
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // dummyesc
            // 
            this.dummyesc.BackgroundImage = global::Blurate.Properties.Resources.chevron_expand;
            this.dummyesc.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.dummyesc.Location = new System.Drawing.Point(246, 4);
            this.dummyesc.Name = "dummyesc";
            this.dummyesc.Size = new System.Drawing.Size(19, 22);
            this.dummyesc.TabIndex = 5;
            this.dummyesc.Text = "e";
            this.dummyesc.UseVisualStyleBackColor = true;
            this.dummyesc.Visible = false;
            this.dummyesc.Click += new System.EventHandler(this.dummyesc_Click);
            // 
            // KernelDesigner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.dummyesc;
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(744, 430);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.PixelWeight);
            this.Controls.Add(this.dummyesc);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.dummybutton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "KernelDesigner";
            this.Text = "KernelDesigner";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.KernelDesigner_Closed);
            this.Load += new System.EventHandler(this.KernelDesigner_Load);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.KernelDesigner_KeyUp);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.KernelDesigner_MouseDown);
            this.PixelWeight.ResumeLayout(false);
            this.PixelWeight.PerformLayout();
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel PixelWeight;
        private System.Windows.Forms.TextBox PixelWeightInputTextbox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button dummybutton;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button dummyesc;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem pasteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.Button button3;

        private class BorderlessButton : System.Windows.Forms.Button
        {
            public bool hideBorder;


            protected override void OnPaint(System.Windows.Forms.PaintEventArgs pevent)
            {
                base.OnPaint(pevent);
                if (hideBorder)
                    using (System.Drawing.Pen pen = new System.Drawing.Pen(BackColor, 5))
                        pevent.Graphics.DrawRectangle(pen, this.ClientRectangle);

            }
        }
    }
}
