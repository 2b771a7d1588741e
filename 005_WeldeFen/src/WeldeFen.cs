using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using WeldeFen.Resources;

namespace WeldeFen
{
    /// <summary>
    /// Main window of the agent: shows the link to the FCC service, the device state and the service
    /// log, answers DCC prompts, and sends device maintenance and token requests through the
    /// dispatcher.
    /// </summary>
    public partial class WeldeFen : Form
    {
        private SusannaDispatcher _dispatcher;

        public WeldeFen()
        {
            InitializeComponent();
            btnStatus.BackgroundImage = Properties.Resources.redsmall;
            lblConnected.Text = ResourceStrings.Disconnected;
            lblStatus.Text = ResourceStrings.Not_Active;
            // Under Mono a control that the dispatcher shows from a callback thread is only drawn
            // once it is refreshed.
            foreach (Control c in new Control[] { btnUSD, btnForeign, btnDccOnDevice, pbSignature, prgBar })
            {
                c.VisibleChanged += (s, e) => ((Control)s).Refresh();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Mono answers InvokeRequired with false for a control that has no window yet, so the
            // dispatcher's callbacks would make the windows of these hidden controls on their own
            // thread, where they take no clicks: the windows are made here, on the form's thread.
            foreach (Control c in new Control[] { btnUSD, btnForeign, btnDccOnDevice, pbSignature, prgBar })
                _ = c.Handle;
            _dispatcher = new SusannaDispatcher(btnStatus, lblConnected, pbSignature, lblStatus, btnUSD, btnForeign, numLane, chkDccPrompting, btnWriteRBA, prgBar, btnDccOnDevice, this);
            // WriteLog is raised without a null check, so it is subscribed before connecting; Faulted
            // is attached to the channel at connect time.
            _dispatcher.WriteLog += Dispatcher_WriteLog;
            _dispatcher.StateUpdated += Dispatcher_StateUpdated;
            _dispatcher.Faulted += Dispatcher_Faulted;
            if (_dispatcher.InitiateConnection())
            {
                ShowConnected();
            }
        }

        private void ShowConnected()
        {
            btnStatus.BackgroundImage = Properties.Resources.greensmall;
            lblConnected.Text = ResourceStrings.Connected;
            lblStatus.Text = ResourceStrings.Ready;
            lblStatus.ForeColor = Color.Blue;
        }

        private void Dispatcher_WriteLog(LogLevel level, string message)
        {
            lstLog.Invoke(l =>
            {
                l.Items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + level + ": " + message);
                l.TopIndex = l.Items.Count - 1;
            });
        }

        private void Dispatcher_StateUpdated(DeviceState state)
        {
            lblStatus.Invoke(l => l.Text = state.ToString());
            Dispatcher_WriteLog(LogLevel.Information, "Device state: " + state);
        }

        private void Dispatcher_Faulted(object sender, EventArgs e)
        {
            btnStatus.Invoke(b => b.BackgroundImage = Properties.Resources.redsmall);
            lblConnected.Invoke(l => l.Text = ResourceStrings.Disconnected);
            lblStatus.Invoke(l => l.Text = ResourceStrings.Not_Active);
        }

        /// <summary>
        /// Hides the DCC answer buttons and gives the currency buttons back their own handlers
        /// after an on-device prompt.
        /// </summary>
        internal void ResetDccPrompt()
        {
            btnUSD.Visible = false;
            btnForeign.Visible = false;
            btnDccOnDevice.Visible = false;
            btnUSD.Click -= btnDccOnDevice_Click;
            btnForeign.Click -= btnDccOnDevice_Click;
            btnUSD.Click -= btnUSD_Click;
            btnForeign.Click -= btnForeign_Click;
            btnUSD.Click += btnUSD_Click;
            btnForeign.Click += btnForeign_Click;
            lblStatus.Text = ResourceStrings.Ready;
        }

        public void btnUSD_Click(object sender, EventArgs e)
        {
            _dispatcher.SendDCCAnswer(false);
            ResetDccPrompt();
        }

        public void btnForeign_Click(object sender, EventArgs e)
        {
            _dispatcher.SendDCCAnswer(true);
            ResetDccPrompt();
        }

        public void btnDccOnDevice_Click(object sender, EventArgs e)
        {
            try
            {
                _dispatcher.SendDCCAndCapture(((Control)sender).Text);
            }
            catch (Exception ex)
            {
                Dispatcher_WriteLog(LogLevel.Error, ex.Message);
            }
            ResetDccPrompt();
        }

        private void btnReset_Click(object sender, EventArgs e)
        {
            _dispatcher.ResetTheDevice();
        }

        private void btnWriteRBA_Click(object sender, EventArgs e)
        {
            _dispatcher.InitiateRBAWrite();
        }

        /// <summary>
        /// The token calls wait for a card read on the service, whose state callbacks come back to
        /// this window, so they run off the UI thread.
        /// </summary>
        private async void btnToken_Click(object sender, EventArgs e)
        {
            string token = await Task.Run(() => _dispatcher.GetTokenFromSusanna());
            Dispatcher_WriteLog(LogLevel.Information, "Token: " + token);
        }

        private async void btnTestToken_Click(object sender, EventArgs e)
        {
            string token = await Task.Run(() => _dispatcher.GetTestTokenFromSusanna());
            Dispatcher_WriteLog(LogLevel.Information, "Test token: " + token);
        }

        private void btnConfig_Click(object sender, EventArgs e)
        {
            var config = _dispatcher.GetConfig();
            if (config == null) return;
            foreach (var item in config)
            {
                Dispatcher_WriteLog(LogLevel.Information, item.Key + " = " + item.Value);
            }
        }

        private void chkDccPrompting_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                _dispatcher.BatchDCCIgnore(!chkDccPrompting.Checked);
            }
            catch (Exception ex)
            {
                Dispatcher_WriteLog(LogLevel.Error, ex.Message);
            }
        }
    }
}
