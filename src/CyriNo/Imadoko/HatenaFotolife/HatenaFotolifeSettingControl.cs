/*
 * Settings panel for the user ID and password. Reload copies the plugin's "User" and "Pass"
 * entries into the two text boxes, and Commit writes them back. Both do nothing while Plugin is
 * null.
 */
using System.Drawing;
using System.Windows.Forms;
using CyriNo.Imadoko.Plugins;

namespace CyriNo.Imadoko.HatenaFotolife
{
    /// <summary>
    /// はてなフォトライフ プラグインの設定画面です。
    /// </summary>
    public class HatenaFotolifeSettingControl : PluginSettingControl
    {
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.TextBox userNameTextBox;
        private System.Windows.Forms.Label userNameLabel;

        /// <summary>
        /// <see cref="HatenaFotolifeSettingControl"/> クラスの新しいインスタンスを初期化します。
        /// </summary>
        public HatenaFotolifeSettingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 設定を再読込します。
        /// </summary>
        public override void Reload()
        {
            if (this.Plugin == null)
            {
                return;
            }
            // Unknown keys are ignored, and a missing key leaves its box unchanged.
            foreach (PluginSettingEntry entry in this.Plugin.Setting)
            {
                switch (entry.Key)
                {
                    case "User":
                        this.userNameTextBox.Text = entry.Value;
                        break;
                    case "Pass":
                        this.passwordTextBox.Text = entry.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// 設定を確定します。
        /// </summary>
        public override void Commit()
        {
            if (this.Plugin == null)
            {
                return;
            }

            // Replaces the whole setting array, so any entry other than these two is dropped.
            this.Plugin.Setting = new PluginSettingEntry[] {
                new PluginSettingEntry ("User", this.userNameTextBox.Text),
				new PluginSettingEntry ("Pass", this.passwordTextBox.Text)
            };
        }

        /// <summary>
        /// Positions and sizes are laid out for 192 DPI and scaled to the actual DPI. The password
        /// box masks its input with '*'.
        /// </summary>
        private void InitializeComponent()
        {
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.userNameTextBox = new System.Windows.Forms.TextBox();
            this.userNameLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(7, 135);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(434, 41);
            this.passwordTextBox.TabIndex = 7;
            // 
            // passwordLabel
            // 
            this.passwordLabel.Location = new System.Drawing.Point(7, 92);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(200, 40);
            this.passwordLabel.Text = "パスワード";
            // 
            // userNameTextBox
            // 
            this.userNameTextBox.Location = new System.Drawing.Point(7, 48);
            this.userNameTextBox.Name = "userNameTextBox";
            this.userNameTextBox.Size = new System.Drawing.Size(434, 41);
            this.userNameTextBox.TabIndex = 6;
            // 
            // userNameLabel
            // 
            this.userNameLabel.Location = new System.Drawing.Point(3, 5);
            this.userNameLabel.Name = "userNameLabel";
            this.userNameLabel.Size = new System.Drawing.Size(200, 40);
            this.userNameLabel.Text = "ユーザーID";
            // 
            // ImadokoSettingControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(192F, 192F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.userNameTextBox);
            this.Controls.Add(this.userNameLabel);
            this.Name = "ImadokoSettingControl";
            this.Size = new System.Drawing.Size(480, 640);
            this.ResumeLayout(false);
        }
    }
}
