namespace IV_Play
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private GameList _gameList;
        private Panel _pnlUpdateNotification;
        private Label _lblUpdateMessage;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            _gameList = new GameList();
            _pnlUpdateNotification = new Panel();
            _lblUpdateMessage = new Label();
            _pnlUpdateNotification.SuspendLayout();
            SuspendLayout();
            // 
            // _gameList
            // 
            _gameList.ArtType = 0;
            _gameList.AutoScroll = true;
            _gameList.BackgroundImageLayout = ImageLayout.Center;
            _gameList.ControlKeyPressed = false;
            _gameList.Dock = DockStyle.Fill;
            _gameList.FavoritesMode = FavoritesMode.Games;
            _gameList.Filter = "";
            _gameList.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _gameList.Name = "_gameList";
            _gameList.SelectedGame = null;
            _gameList.SelectedRow = 0;
            _gameList.TabIndex = 0;
            // 
            // _pnlUpdateNotification
            // 
            _pnlUpdateNotification.BackColor = Color.DarkBlue;
            _pnlUpdateNotification.Controls.Add(_lblUpdateMessage);
            _pnlUpdateNotification.Dock = DockStyle.Bottom;
            _pnlUpdateNotification.ForeColor = Color.White;
            _pnlUpdateNotification.Location = new Point(0, 608);
            _pnlUpdateNotification.Name = "_pnlUpdateNotification";
            _pnlUpdateNotification.Size = new Size(1523, 40);
            _pnlUpdateNotification.TabIndex = 3;
            _pnlUpdateNotification.Visible = false;
            // 
            // _lblUpdateMessage
            // 
            _lblUpdateMessage.AutoSize = true;
            _lblUpdateMessage.Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            _lblUpdateMessage.Location = new Point(12, 10);
            _lblUpdateMessage.Name = "_lblUpdateMessage";
            _lblUpdateMessage.Size = new Size(326, 20);
            _lblUpdateMessage.TabIndex = 0;
            _lblUpdateMessage.Text = "A new version of MAME has been detected.";
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            ClientSize = new Size(1523, 648);
            Controls.Add(_pnlUpdateNotification);
            Controls.Add(_gameList);
            Name = "MainForm";
            Text = "IV/Play";
            Activated += MainForm_Activated;
            FormClosing += MainForm_FormClosing;
            _pnlUpdateNotification.ResumeLayout(false);
            _pnlUpdateNotification.PerformLayout();
            ResumeLayout(false);
        }
        #endregion
    }
}
