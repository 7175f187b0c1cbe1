namespace VellaVia;

partial class OfflineActivationForm
{
    /// <summary>Required designer variable.</summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>Clean up any resources being used.</summary>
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
        this.lblIntro = new System.Windows.Forms.Label();
        this.lblStep1 = new System.Windows.Forms.Label();
        this.btnSaveRequest = new System.Windows.Forms.Button();
        this.lblStep2 = new System.Windows.Forms.Label();
        this.lblStep2Text = new System.Windows.Forms.Label();
        this.lnkOffline = new System.Windows.Forms.LinkLabel();
        this.lblStep3 = new System.Windows.Forms.Label();
        this.btnLoad = new System.Windows.Forms.Button();
        this.lblResult = new System.Windows.Forms.Label();
        this.btnClose = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // lblIntro
        // 
        this.lblIntro.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        this.lblIntro.Location = new System.Drawing.Point(16, 14);
        this.lblIntro.Name = "lblIntro";
        this.lblIntro.Size = new System.Drawing.Size(520, 44);
        this.lblIntro.Text = "For a computer that isn\'t connected to the internet. You need another device that is (a phone works) and a way to copy files, such as a USB drive.";
        this.lblIntro.UseMnemonic = false;
        // 
        // lblStep1
        // 
        this.lblStep1.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        this.lblStep1.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.lblStep1.Location = new System.Drawing.Point(16, 70);
        this.lblStep1.Name = "lblStep1";
        this.lblStep1.Size = new System.Drawing.Size(520, 22);
        this.lblStep1.Text = "1.  Save a request file";
        this.lblStep1.UseMnemonic = false;
        // 
        // btnSaveRequest
        // 
        this.btnSaveRequest.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        this.btnSaveRequest.FlatAppearance.BorderSize = 0;
        this.btnSaveRequest.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnSaveRequest.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.btnSaveRequest.Location = new System.Drawing.Point(36, 96);
        this.btnSaveRequest.Name = "btnSaveRequest";
        this.btnSaveRequest.Size = new System.Drawing.Size(200, 32);
        this.btnSaveRequest.Text = "Save request file…";
        this.btnSaveRequest.UseVisualStyleBackColor = false;
        this.btnSaveRequest.Click += new System.EventHandler(this.btnSaveRequest_Click);
        // 
        // lblStep2
        // 
        this.lblStep2.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        this.lblStep2.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.lblStep2.Location = new System.Drawing.Point(16, 146);
        this.lblStep2.Name = "lblStep2";
        this.lblStep2.Size = new System.Drawing.Size(520, 22);
        this.lblStep2.Text = "2.  Get the activation file";
        this.lblStep2.UseMnemonic = false;
        // 
        // lblStep2Text
        // 
        this.lblStep2Text.ForeColor = System.Drawing.Color.FromArgb(140, 140, 152);
        this.lblStep2Text.Location = new System.Drawing.Point(36, 170);
        this.lblStep2Text.Name = "lblStep2Text";
        this.lblStep2Text.Size = new System.Drawing.Size(500, 40);
        this.lblStep2Text.Text = "On the other device, open this page, upload the request file and download the activation file it gives you:";
        this.lblStep2Text.UseMnemonic = false;
        // 
        // lnkOffline
        // 
        this.lnkOffline.ActiveLinkColor = System.Drawing.Color.White;
        this.lnkOffline.AutoSize = true;
        this.lnkOffline.LinkColor = System.Drawing.Color.FromArgb(80, 228, 255);
        this.lnkOffline.Location = new System.Drawing.Point(36, 212);
        this.lnkOffline.Name = "lnkOffline";
        this.lnkOffline.Text = "https://activation.vendor.example/offline";
        this.lnkOffline.VisitedLinkColor = System.Drawing.Color.FromArgb(80, 228, 255);
        this.lnkOffline.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkOffline_LinkClicked);
        // 
        // lblStep3
        // 
        this.lblStep3.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold);
        this.lblStep3.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.lblStep3.Location = new System.Drawing.Point(16, 248);
        this.lblStep3.Name = "lblStep3";
        this.lblStep3.Size = new System.Drawing.Size(520, 22);
        this.lblStep3.Text = "3.  Load the activation file";
        this.lblStep3.UseMnemonic = false;
        // 
        // btnLoad
        // 
        this.btnLoad.BackColor = System.Drawing.Color.FromArgb(32, 150, 72);
        this.btnLoad.FlatAppearance.BorderSize = 0;
        this.btnLoad.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnLoad.ForeColor = System.Drawing.Color.White;
        this.btnLoad.Location = new System.Drawing.Point(36, 274);
        this.btnLoad.Name = "btnLoad";
        this.btnLoad.Size = new System.Drawing.Size(200, 32);
        this.btnLoad.Text = "Load activation file…";
        this.btnLoad.UseVisualStyleBackColor = false;
        this.btnLoad.Click += new System.EventHandler(this.btnLoad_Click);
        // 
        // lblResult
        // 
        this.lblResult.ForeColor = System.Drawing.Color.FromArgb(80, 228, 255);
        this.lblResult.Location = new System.Drawing.Point(16, 322);
        this.lblResult.Name = "lblResult";
        this.lblResult.Size = new System.Drawing.Size(520, 44);
        this.lblResult.Text = "";
        this.lblResult.UseMnemonic = false;
        // 
        // btnClose
        // 
        this.btnClose.BackColor = System.Drawing.Color.FromArgb(60, 60, 70);
        this.btnClose.FlatAppearance.BorderSize = 0;
        this.btnClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        this.btnClose.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.btnClose.Location = new System.Drawing.Point(436, 378);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(100, 32);
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = false;
        // 
        // OfflineActivationForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.BackColor = System.Drawing.Color.FromArgb(34, 34, 40);
        this.CancelButton = this.btnClose;
        this.ClientSize = new System.Drawing.Size(552, 426);
        this.Controls.Add(this.btnClose);
        this.Controls.Add(this.lblResult);
        this.Controls.Add(this.btnLoad);
        this.Controls.Add(this.lblStep3);
        this.Controls.Add(this.lnkOffline);
        this.Controls.Add(this.lblStep2Text);
        this.Controls.Add(this.lblStep2);
        this.Controls.Add(this.btnSaveRequest);
        this.Controls.Add(this.lblStep1);
        this.Controls.Add(this.lblIntro);
        this.Font = new System.Drawing.Font("Segoe UI", 9.75F);
        this.ForeColor = System.Drawing.Color.FromArgb(235, 235, 240);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "OfflineActivationForm";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Offline activation";
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    internal System.Windows.Forms.Label lblIntro;
    internal System.Windows.Forms.Label lblStep1;
    internal System.Windows.Forms.Button btnSaveRequest;
    internal System.Windows.Forms.Label lblStep2;
    internal System.Windows.Forms.Label lblStep2Text;
    internal System.Windows.Forms.LinkLabel lnkOffline;
    internal System.Windows.Forms.Label lblStep3;
    internal System.Windows.Forms.Button btnLoad;
    internal System.Windows.Forms.Label lblResult;
    internal System.Windows.Forms.Button btnClose;
}
