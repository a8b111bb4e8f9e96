namespace SYNOVEX
{
    using System;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Windows.Forms;
    using SYNOVEX.Properties;

    /// <summary>
    /// The main window: the port and passwords on top, the channels in a grid and the general
    /// settings beside it. Each Read or Write runs one WriFreq session on a newly opened port.
    /// </summary>
    internal class MainForm : Form
    {
        private ComboBox portBox = new ComboBox();
        private TextBox passwordBox = new TextBox();
        private TextBox newPasswordBox = new TextBox();
        private CheckBox modifyPasswordBox = new CheckBox();
        private DataGridView channelGrid = new DataGridView();
        private PropertyGrid settingsGrid = new PropertyGrid();
        private AppData shownAppData;

        public MainForm()
        {
            this.Text = "Radio programmer";
            this.Icon = Resources.logo;
            this.Width = 1100;
            this.Height = 600;

            this.portBox.Items.AddRange(SerialPort.GetPortNames());
            this.portBox.Text = Settings.Default.port;
            this.portBox.Width = 200;
            this.passwordBox.MaxLength = 6;
            this.newPasswordBox.MaxLength = 6;
            this.modifyPasswordBox.Text = "Change password";
            this.modifyPasswordBox.AutoSize = true;
            Button readButton = new Button { Text = "Read" };
            readButton.Click += new EventHandler(this.ReadClick);
            Button writeButton = new Button { Text = "Write" };
            writeButton.Click += new EventHandler(this.WriteClick);

            FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            top.Controls.AddRange(new Control[] {
                new Label { Text = "Port", AutoSize = true }, this.portBox,
                new Label { Text = "Password", AutoSize = true }, this.passwordBox,
                new Label { Text = "New password", AutoSize = true }, this.newPasswordBox,
                this.modifyPasswordBox, readButton, writeButton
            });
            this.channelGrid.Dock = DockStyle.Fill;
            this.channelGrid.AllowUserToAddRows = false;
            this.channelGrid.AllowUserToDeleteRows = false;
            this.settingsGrid.Dock = DockStyle.Right;
            this.settingsGrid.Width = 300;
            this.Controls.Add(this.channelGrid);
            this.Controls.Add(this.settingsGrid);
            this.Controls.Add(top);
            this.ShowAppData(new AppData());
        }

        private void ShowAppData(AppData data)
        {
            this.shownAppData = data;
            // Mono's grid takes a bare array as read-only; a BindingList over it edits it in place.
            this.channelGrid.DataSource = new BindingList<CHInfoData>(data.ChannelInfos);
            this.settingsGrid.SelectedObject = data;
        }

        /// <summary>
        /// Remembers the port for the next start, then opens it with SerialPort's defaults.
        /// </summary>
        private SerialPort OpenPort()
        {
            Settings.Default.port = this.portBox.Text;
            Settings.Default.Save();
            SerialPort port = new SerialPort(this.portBox.Text);
            port.Open();
            return port;
        }

        private void ReadClick(object sender, EventArgs e)
        {
            WriFreq session = new WriFreq(this.OpenPort(), this.passwordBox.Text);
            WRIFREQ_RESULT result = session.DoIt();
            if (result == WRIFREQ_RESULT.SUCCESS)
            {
                this.ShowAppData(session.BufForAppData);
            }
            this.Tell(result);
        }

        private void WriteClick(object sender, EventArgs e)
        {
            this.channelGrid.EndEdit();
            WriFreq session = new WriFreq(this.OpenPort(), this.shownAppData, this.passwordBox.Text, this.newPasswordBox.Text, this.modifyPasswordBox.Checked);
            this.Tell(session.DoIt());
        }

        private void Tell(WRIFREQ_RESULT result)
        {
            if (result == WRIFREQ_RESULT.SUCCESS)
            {
                MessageBox.Show(this, "Done.");
            }
            else if (result == WRIFREQ_RESULT.PASSWORD_ERROR)
            {
                MessageBox.Show(this, "Wrong password: the radio refused it.");
            }
            else
            {
                MessageBox.Show(this, "No answer from the radio.");
            }
        }
    }
}
