using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceModel;
using System.Configuration;
using System.Drawing;
using WeldeFen.Resources;
using WeldeFen.Properties;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Threading;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TextBox;
using System.Linq;

namespace WeldeFen
{
	/// <summary>
	/// Who wants to write line after line of Invokes?  This class handles it smoothly
	/// </summary>
    [CallbackBehavior( UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple )]
    class SusannaDispatcher : ISusannaAgentCallback
    {
        /// <summary>
        /// Callbacks arrive on service threads because UseSynchronizationContext is false and
        /// concurrency is Multiple, so callback code must reach these controls through Invoke.
        /// </summary>
        private Button _status;
        private Label _connected;
        private Label _lblstatus;
        private PictureBox _pb;
        private System.Windows.Forms.Timer _saTimer;
        private System.Windows.Forms.Timer _reconnect;
        private System.Windows.Forms.Timer _sigTimer;
        private SusannaAgentClient _agent;
        private int _failedPings;
        private string _intervalSetting;
        private Button _usd;
        private Button _foreign;
        private CheckBox _dccPrompting;
        private NumericUpDown _spinner;
        private ProgressBar _prgBar;
        private Button _dccButton;
        private WeldeFen weldeFen;

        #region event_delegates
        public event Action<LogLevel, string> WriteLog;
        public event Action<DeviceState> StateUpdated;
        public event EventHandler Faulted;
        #endregion

        public SusannaDispatcher(Button status, Label connected, PictureBox pb, Label lblstatus, Button usd, Button foreign, NumericUpDown spinner, CheckBox dccPrompting, Button writeRBA, ProgressBar prgBar, Button dccButton, WeldeFen weldeFen)
        {
            _status = status;
            _connected = connected;
            _pb = pb;
            _lblstatus = lblstatus;
            // Holds seconds. It is parsed on each signature, and a missing, non-numeric or zero
            // value falls back to 10 seconds.
            _intervalSetting = System.Configuration.ConfigurationManager.AppSettings.Get( "sigClearTime" );
            _usd = usd;
            _foreign = foreign;
            _dccPrompting = dccPrompting;
            _spinner = spinner;
            _prgBar = prgBar;
            _dccButton = dccButton;
            this.weldeFen = weldeFen;
            

        }

        #region synchronous_calls
        /// <summary>
        /// Runs every 30 seconds from the keep-alive timer on the UI thread, so the controls are
        /// set directly. CanCall may reconnect first.
        /// </summary>
        public void Ping()
        {
            if (!CanCall()) return;
            try
            {
                _agent.Ping();
            }
            catch (Exception ex)
            {
                if (!(WriteLog is null)) WriteLog(LogLevel.Warning, "Lost connection to sever (" + ex.Message + ")");
                // Mono leaves the channel Opened after a failed send, so the client is dropped and
                // the next CanCall reconnects, as it does for a faulted channel.
                _agent = null;
                _status.BackgroundImage = Properties.Resources.redsmall;
                _lblstatus.Text = ResourceStrings.Not_Active;
                _lblstatus.ForeColor = Color.Blue;
                _connected.Text = ResourceStrings.Disconnected;
                _failedPings++;
            }
        }

        public bool InitiateConnection()
        {
            // Stops the previous keep-alive timer and closes the old client so a reconnect does
            // not leave an older timer pinging.
            Cleanup();
            WriteLog(LogLevel.Debug4, "Establishing connection...");
            try
            {
                InstanceContext ic = new InstanceContext(this);
                ic.Faulted += Faulted;
                _agent = new SusannaAgentClient(ic);
                // The prompting checkbox is read at every connect, so a change applies from the
                // next connection.
                _agent.InitiateConnection(_dccPrompting.Checked);

                // 30 * 1000 = 30000 ms between pings.
                _saTimer = new System.Windows.Forms.Timer { Interval = 30 * 1000 };
                _saTimer.Tick += (o, e) => Ping();
                _saTimer.Start();
				WriteLog(LogLevel.Debug4, "Connection Established");
				return true;
            }
            catch (Exception ex)
            {
                // Only one retry timer exists at a time. Later failures while it runs just repaint
                // the disconnected status, and it retries every 5 seconds.
                if (_reconnect == null)
                {
                    _reconnect = new System.Windows.Forms.Timer { Interval = 5000 };
                    _reconnect.Tick += (o, e) => tryToReconnect();
                    _reconnect.Start();
                }
                // Mono opens the channel when the client first builds it and throws again on every
                // later InnerChannel read, so a client that failed to connect is dropped and the
                // next CanCall reconnects.
                _agent = null;
                if (!(WriteLog is null)) WriteLog(LogLevel.Error, "Unable to connect to server (" + ex.Message + ")");
                _status.BackgroundImage = Properties.Resources.redsmall;
                _lblstatus.Text = ResourceStrings.Not_Active;
                _lblstatus.ForeColor = Color.Blue;
                _connected.Text = ResourceStrings.Disconnected;
                return false;
            }
        }

		
		void tryToReconnect()
		{
            WriteLog(LogLevel.Debug4, "Retrying Connection");
            // CanCall reconnects when the client is missing or faulted. On success the retry timer
            // is stopped and dropped, so the next failure creates a fresh one.
            if (CanCall())
			{
                WriteLog(LogLevel.Debug4, "Connected!");
                _status.BackgroundImage = Properties.Resources.greensmall;
				_connected.Text = ResourceStrings.Connected;
				_lblstatus.Text = ResourceStrings.Ready;
				_lblstatus.ForeColor = Color.Blue;
				_reconnect.Stop();
				_reconnect = null;
            }
		}

        public KeyValuePair<string, string>[] GetConfig()
        {
            // Returns null when no connection can be made, so callers must handle null.
            if (!CanCall()) return null; //Gets the status of the device//
            return _agent.GetConfig();
        }

        public void ResetTheDevice()
        {
            if (!CanCall()) return; //resets the device//
            // The spinner's decimal value is truncated to int.
            _agent.ResetDevice((int)_spinner.Value);
        }

        public void InitiateRBAWrite()
        {
            if (!CanCall()) return;//if rba variable is true, then write file, else do nothing//
            _agent.ForceRBAFileWrite();
        }

		public string GetTokenFromSusanna()
		{
            if (!CanCall()) return null;
			try {
                return _agent.GetTokenFromSusanna();
			}
            catch (TimeoutException tex)
			{
              _agent.ResetDevice((int)_spinner.Value);
              return null;
			}
		}

        public string GetTestTokenFromSusanna()
        {
            if (!CanCall()) return null;
            try
            {
                return _agent.GetTestTokenFromSusanna();
            }
            catch (TimeoutException tex)
            {
                _agent.ResetDevice((int)_spinner.Value);
                return null;
            }
        }

        public void DisplayDCC(string[] dccInfo)//ui displaying dcc options//
        {
            // Called from callback threads, so every control change goes through Invoke. The label
            // is cleared first because the loop below appends to it.
            _lblstatus.Invoke(l => l.Text = "");
            // Entry 4 goes on _usd and entry 5 on _foreign.
            if (dccInfo.Length > 4)
            {
                _foreign.Invoke(l =>
                {
                    l.Text = dccInfo[5];
                    l.BringToFront();
                    l.Visible = true;
                });
                _usd.Invoke(l =>
                {
                    l.Text = dccInfo[4];
                    l.BringToFront();
                    l.Visible = true;
                });
            }
            else
            {
                _foreign.Invoke(l => l.Visible = false);
                _usd.Invoke(l => l.Visible = false);
                _dccButton.Invoke(l => l.Visible = false);
            }

            int i = 0;
            string lblStr = string.Empty;

            //condition that writes transactions to lbl with more space between values read.
            if (dccInfo.Length == 7) //number of values returned from the string in device.cs DisplayDcc//
            {
                var list = dccInfo.ToList().Take(3).ToList(); //copies dccInfo into new object, grabs the first three values in the dccinfo
                list.Add(dccInfo.ToList().Last()); //grabs the last value of dccinfo, inserts into list
                lblStr = String.Join("\r\n", list); // grabs the elements of list, seperating each elements with a line of space.
            }
            foreach (var str in dccInfo)//foreach string in dccInfo
            {
                _lblstatus.Invoke(l =>
                {
                    l.Size = new System.Drawing.Size(288, 76);
                    l.Location = new System.Drawing.Point(17, 32);
                    l.TextAlign = ContentAlignment.TopCenter;
                    l.BringToFront();
                    l.ForeColor = Color.Blue;
                    l.Font = new Font("Microsoft Sans Serif", 9.5F, FontStyle.Regular, GraphicsUnit.Point, 0);
                    if (string.IsNullOrEmpty(lblStr))//if lblStr is null, then execute elements to display in lbl as normal//
                        l.Text += str + "\r\n";
                    else
                        l.Text = lblStr;
                });
                i++;
                // Stops after four passes. When lblStr is set, each pass writes the same text.
                if (i > 3) break; //displays 4 values
            }
            // Raised again because the label was just brought in front of the buttons.
            _usd.Invoke(l => l.BringToFront());
            _foreign.Invoke(l => l.BringToFront());
        }


        public void UpdateDeviceState(DeviceState state)
        {
            if (StateUpdated != null) StateUpdated(state);
        }

        public void WriteLogEntry(LogLevel level, string log)
        {
            if (WriteLog != null) WriteLog(level, log);
        }

		/// <summary>
		/// Resizes Image, Displays in pb, returns control back to other tcp threads by enabling timer event
		/// </summary>
		/// <param name="signaturePoints"> object received from device - string</param>
        public void UpdateSignature(object signaturePoints)
        {
            
            Bitmap _drawArea;
            string[] bmpData;
            Pen p;
            
            //Try block to catch any exceptions thrown due to receiving invalid data from the device
            try
            {
                //converts recieved object into string, and parses it //
                string sigReceived = (string)signaturePoints;
				//grabs bmpData to greate new bitmap image, and parses the string //
				string sigData = sigReceived.Substring(sigReceived.LastIndexOf(":") + 1);
                //Grabs metadata sent from device
				string metaData = sigReceived.Substring((sigReceived.IndexOf("::") + 2), (sigReceived.Length - sigReceived.LastIndexOf(":")));
                // Strips the trailing point data so that only the ':'-separated metadata values
                // are left.
                metaData = metaData.Substring(0, metaData.LastIndexOf(":"));
                string[] metaValue = metaData.Split(':');
				int deviceX = int.Parse(metaValue[0]);
				int deviceY = int.Parse(metaValue[1]);

                //Creates string arrays to parse and store x,y pairs //
                bmpData = sigData.Split(';');
				//Creates pen that will be used to write on bitmap
                p = new Pen( Color.Black, 4);
				//Creates bitmap of pb size
				_drawArea = new Bitmap(_pb.Width, _pb.Height);
				//Uses dispatcher to handle multi-thread operations
				_pb.Invoke( x =>
                {
                    Graphics graphicsObject = Graphics.FromImage(_drawArea);
                    //refreshes and shows the picturebox
                    _pb.Refresh();
                    _pb.Show();
                    List<Point> points = new List<Point>();
                    //initializes a Point array length same as bmpData
                    Point[] _c = new Point[bmpData.Length];
                    //for loop that parses the string input from the device (sigData) and convert into points used to draw on pictureBox//
                    for (int z = 0; z < _c.Length - 1; z++)
                    {
                        _c[z].X = int.Parse(bmpData[z].Substring(0, bmpData[z].IndexOf(',')));
                        _c[z].Y = int.Parse(bmpData[z].Substring(bmpData[z].IndexOf(',') + 1));
                        points.Add(new Point(_c[z].X, _c[z].Y));
                    }
                    Point[] ptArray = points.ToArray();
                    //for loop to draw image on screen//
                    for (int i = 0; i < ptArray.Length - 1; i++)
                    {
                        // Pen color needs to change if End-of-stroke is detected
                        // XY of -1,-1 can be ignored, but 1, -1 and -1, 1 are end of lines
                        if (ptArray[i].X == -1)
                            continue;
                        else if (ptArray[i + 1].X == -1)
                            p.Color = _pb.BackColor;
                        else
                            p.Color = Color.Black;
                        graphicsObject.DrawLine(p, ptArray[i], ptArray[i + 1]);
                    }
                    // Fits the drawing into a 170 by 170 box, e.g. 300x200 becomes 170x113, and
                    // 200x400 becomes 85x170.
                    var returnImg = ResizeImage(170, _drawArea);
                    _pb.Image = returnImg;
                    _pb.Visible = true;
                    _pb.BringToFront();
                    int interval;
                    // TryParse leaves 0 on failure, which the next line turns into 10 seconds.
                    int.TryParse(_intervalSetting, out interval);
                    if (interval == 0)
                        interval = 10;
                    //STart a timer to CLEAR the image on picturebox after a certain interval//
                    if (_sigTimer == null)
                        _sigTimer = new System.Windows.Forms.Timer();
                    _sigTimer.Interval = interval * 1000;
                    _sigTimer.Tick += new System.EventHandler(_sigTimer_Tick);
                    _sigTimer.Enabled = true;
                    // Stop then Start restarts the countdown, so a new signature is shown for the
                    // full interval.
                    _sigTimer.Stop();
                    _sigTimer.Start();		
                });
            }
            //Exception handler to handle exceptions thrown above
            catch (Exception ex)
            {
                if (!(WriteLog is null)) WriteLog(LogLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Function to adjust image size to display properly on WELDEFEN. 
        /// </summary>
        /// <param name="newSize">width to resize the image by</param>
        /// <param name="originalImage">original bitmap image</param>
        /// <returns>resized bitmap image</returns>
        private static Image ResizeImage(int newSize, Image originalImage)
        {
            int height;

            // Keeps the aspect ratio and never widens past the original. Integer division
            // truncates, e.g. 200 * 170 / 300 = 113.
            if (originalImage.Width <= newSize)
                newSize = originalImage.Width;

            height = originalImage.Height * newSize / originalImage.Width;

            if (height > newSize)
            {
                height = newSize;
                newSize = (originalImage.Width * newSize / originalImage.Height);
            }

            return originalImage.GetThumbnailImage(newSize, height, null, IntPtr.Zero);
        }

        /// <summary>
        /// Returns control to SUSANNA if the showing of the signature image goes past Ticks (interval , default = 10 seconds)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _sigTimer_Tick(object sender, EventArgs e)
        {
            //This is just returning control back to the SUSANNA form, carrying on with the execution of the program//
            _pb.Visible = false;
            // Stopped here so the timer hides the signature once per start.
            if (_sigTimer != null)
            {
                _sigTimer.Stop();
                _sigTimer.Enabled = false;
            }
        }
        #endregion

        ~SusannaDispatcher()
        {
            // Last chance to stop the keep-alive timer and close the client when the dispatcher is
            // collected.
            Cleanup();
        }
        /// <summary>
		/// Can't just call _agent.Close() because it will always generate an Exception
		/// if the connection to the server has been lost, which just opens the door to
		/// another layer of checks.
		/// </summary>
		private void Cleanup()
        {
            //stops timer//
            if (_saTimer != null)
            {
                _saTimer.Stop();
            }
            //close the if there is an existing connection//
            try
            {
                if (_agent != null) _agent.Close();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Sends the DCC answer to the device
        /// </summary>
        /// <param name="yesno"></param>
        public void SendDCCAnswer(bool yesno)
        {
            // Goes straight to the client without CanCall, so no reconnect is tried and any
            // failure is dropped.
            try
            {
                _agent.UseDCC(yesno);
            }
            catch
            {
            }
        }

		/// <summary>
		/// Sometimes the connection is lost and just needs to be re-established.
		/// </summary>
		/// <returns></returns>
        private bool CanCall()
        {
            // Any channel state other than Faulted counts as callable. A missing or faulted client
            // triggers a full reconnect, which also restarts the keep-alive timer.
            if (_agent == null) return InitiateConnection();
            if (_agent.InnerChannel.State != CommunicationState.Faulted) return true;

            return InitiateConnection();
        }
       
        #region event_subscribers

        public void DisplayFileWriteProgress(int total, int written)
        {
            _prgBar.Invoke((l => {
                l.Visible = true;
                l.Show();
                // Maximum is set before Value because ProgressBar rejects a Value above the
                // current Maximum. written must lie between 0 and total.
                l.Maximum = total;
                l.Value = written;
            }));
        }

        private bool connected()
        {
            try
            {
                _agent.InitiateConnection(_dccPrompting.Checked);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public void BatchDCCIgnore(bool ignore)
        {
            if (ignore)
            {
                _agent.BatchIgnoreDCC();
            }
            else
            {
                _agent.HonorDCC();
            }
        }

        public string SendDCCAndCapture(string result)
        {
            return _agent.GetDCCAndCapture(result);
        }

        /// <summary>
        /// The service tells that the DCC prompt is over, so the answer buttons go away.
        /// </summary>
        public void UpdateDCCPrompt()
        {
            this.weldeFen.Invoke(f => f.ResetDccPrompt());
        }

        //used for device dcc//

        public void DisplayOnDeviceSettings(string[] dccInfo)
        {
            var list = dccInfo.ToList();
            // The added label turns six entries into seven, so DisplayDCC uses the seven-entry
            // layout and shows this text last.
            list.Add(ResourceStrings.DccOnDeviceLbl);
            DisplayDCC(list.ToArray());
            _dccButton.Invoke(l =>
            {
              l.Visible = true;
              l.BringToFront();
            });
            _usd.Invoke(l =>
            {
              l.Visible = true;
              l.BringToFront();
              // Moves the click from the normal currency handler to the on-device handler.
              l.Click += this.weldeFen.btnDccOnDevice_Click;
              l.Click -= this.weldeFen.btnUSD_Click;
            });
            _foreign.Invoke(l =>
            {
              l.Visible = true;
              l.BringToFront();
              l.Click += this.weldeFen.btnDccOnDevice_Click;
              l.Click -= this.weldeFen.btnForeign_Click;
            });
        }

        #endregion
    }
}
