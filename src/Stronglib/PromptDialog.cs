/*
 * A modal, always-on-top prompt with a message label, a text box and a Connect button; SytaVex
 * sets the label and the password masking before each ShowDialog.
 */
using MetroFramework.Forms;
using System;
using System.Windows.Forms;

namespace Stronglib
{
    public class PromptDialog : MetroForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button connectButton;
        public System.Windows.Forms.Label message;
        public System.Windows.Forms.TextBox input;

        public PromptDialog()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Connect has DialogResult OK and is the AcceptButton, so clicking it or pressing Enter
        /// closes with OK; any other close gives a different result.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PromptDialog));
            this.connectButton = new System.Windows.Forms.Button();
            this.input = new System.Windows.Forms.TextBox();
            this.message = new System.Windows.Forms.Label();
            this.SuspendLayout();

            // connectButton
            this.connectButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.connectButton.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.connectButton.Location = new System.Drawing.Point(397, 102);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(89, 33);
            this.connectButton.TabIndex = 5;
            this.connectButton.Text = "Connect";
            this.connectButton.UseVisualStyleBackColor = true;
            // input
            this.input.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.input.Location = new System.Drawing.Point(12, 67);
            this.input.Name = "input";
            this.input.Size = new System.Drawing.Size(474, 29);
            this.input.TabIndex = 4;
            this.input.UseSystemPasswordChar = true;
            // message
            this.message.AutoSize = true;
            this.message.Font = new System.Drawing.Font("Segoe UI", 12F);
            this.message.Location = new System.Drawing.Point(8, 22);
            this.message.MaximumSize = new System.Drawing.Size(450, 200);
            this.message.Name = "message";
            this.message.Size = new System.Drawing.Size(48, 42);
            this.message.TabIndex = 3;
            this.message.Text = "line 1\r\nline 2";
            this.message.Click += new System.EventHandler(this.message_Click);
            // 
            // PromptDialog
            //
            this.AcceptButton = this.connectButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.ClientSize = new System.Drawing.Size(505, 160);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.input);
            this.Controls.Add(this.message);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(0, 0);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PromptDialog";
            this.Resizable = false;
            this.ShadowType = MetroFramework.Forms.ShadowType.DropShadow;
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
            this.TransparencyKey = System.Drawing.Color.Lime;
        }

        private void message_Click(object sender, EventArgs e)
        {

        }
    }
}
