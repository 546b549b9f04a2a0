namespace WinNewRRS
{
    partial class FormLogin
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormLogin));
            label1 = new System.Windows.Forms.Label();
            label2 = new System.Windows.Forms.Label();
            tbUserName = new System.Windows.Forms.TextBox();
            tbPassword = new System.Windows.Forms.TextBox();
            button1 = new System.Windows.Forms.Button();
            btBackup = new System.Windows.Forms.Button();
            btRestore = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label1.Location = new System.Drawing.Point(37, 25);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(91, 20);
            label1.TabIndex = 0;
            label1.Text = "User name:";
            label1.Click += label1_Click;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label2.Location = new System.Drawing.Point(46, 64);
            label2.Name = "label2";
            label2.RightToLeft = System.Windows.Forms.RightToLeft.No;
            label2.Size = new System.Drawing.Size(82, 20);
            label2.TabIndex = 1;
            label2.Text = "Password:";
            label2.Click += label2_Click;
            // 
            // tbUserName
            // 
            tbUserName.Location = new System.Drawing.Point(134, 27);
            tbUserName.Name = "tbUserName";
            tbUserName.Size = new System.Drawing.Size(271, 20);
            tbUserName.TabIndex = 2;
            tbUserName.TextChanged += tbUserName_TextChanged;
            // 
            // tbPassword
            // 
            tbPassword.Location = new System.Drawing.Point(134, 66);
            tbPassword.Name = "tbPassword";
            tbPassword.Size = new System.Drawing.Size(271, 20);
            tbPassword.TabIndex = 3;
            tbPassword.UseSystemPasswordChar = true;
            tbPassword.TextChanged += tbPassword_TextChanged;
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(243, 110);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(162, 27);
            button1.TabIndex = 4;
            button1.Text = "Autenticati sul cloud Millewin";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // btBackup
            // 
            btBackup.Location = new System.Drawing.Point(134, 110);
            btBackup.Name = "btBackup";
            btBackup.Size = new System.Drawing.Size(103, 28);
            btBackup.TabIndex = 5;
            btBackup.Text = "Backup dal cloud";
            btBackup.UseVisualStyleBackColor = true;
            btBackup.Click += btBackup_Click;
            // 
            // btRestore
            // 
            btRestore.Location = new System.Drawing.Point(25, 110);
            btRestore.Name = "btRestore";
            btRestore.Size = new System.Drawing.Size(103, 28);
            btRestore.TabIndex = 6;
            btRestore.Text = "Restore da file";
            btRestore.UseVisualStyleBackColor = true;
            btRestore.Click += btRestore_Click;
            // 
            // FormLogin
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(461, 151);
            Controls.Add(btRestore);
            Controls.Add(btBackup);
            Controls.Add(button1);
            Controls.Add(tbPassword);
            Controls.Add(tbUserName);
            Controls.Add(label2);
            Controls.Add(label1);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "FormLogin";
            Text = "Connessione al cloud Millewin";
            Load += FormLogin_Load;
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox tbUserName;
        private System.Windows.Forms.TextBox tbPassword;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button btBackup;
        private System.Windows.Forms.Button btRestore;
    }
}
