using System;
using System.Globalization;
using System.Windows.Forms;
using WelsaLor;
using WelsaLor.TransFlow;

namespace FenbeVan
{
    /// <summary>
    /// Runs a Direct-POI payment one step at a time through the owning TestClient, which sends
    /// each request and shows it and its response. The cookie from beginTrans goes into every
    /// later session request. beginPayment is a sale whose template is the TestClient's new POS
    /// request (the credentials box's IDs, a fresh merchant reference code, the amount). Each waitEvent
    /// acknowledges the last event received by its sequence number, so the next one is returned.
    /// </summary>
    public partial class TransactionFlowForm : Form
    {
        private class FlowStep
        {
            public readonly string Action;
            public readonly Func<TransactionFlowForm, object> CreateRequest;

            public FlowStep(string action, Func<TransactionFlowForm, object> createRequest)
            {
                Action = action;
                CreateRequest = createRequest;
            }

            public override string ToString()
            {
                return Action;
            }
        }

        private static readonly FlowStep[] Steps =
        {
            new FlowStep("/poi/signOn", f => new SignOnRequest()),
            new FlowStep("/poi/beginTrans", f => new BeginTransRequest()),
            new FlowStep("/poi/beginRead", f => new BeginReadRequest { tranCookie = f._tranCookie }),
            new FlowStep("/poi/waitEvent", f => new WaitEventRequest { tranCookie = f._tranCookie, SequenceNumber = f._eventSequenceNumber }),
            new FlowStep("/poi/beginPayment", f => new BeginPaymentRequest { tranCookie = f._tranCookie, TenderAmount = f.GetAmount(), TransMode = TransMode.Sale, Template = new ServerRequestTemplate { POSRequest = f.CreatePaymentTemplate() } }),
            new FlowStep("/poi/waitEvent", f => new WaitEventRequest { tranCookie = f._tranCookie, SequenceNumber = f._eventSequenceNumber }),
            new FlowStep("/poi/endPayment", f => new EndPaymentRequest { tranCookie = f._tranCookie }),
            new FlowStep("/poi/endTrans", f => new EndTransRequest()),
            new FlowStep("/poi/signOff", f => new SignOffRequest()),
        };

        private int _tranCookie;
        private int _eventSequenceNumber;
        private bool _busy;

        public TransactionFlowForm()
        {
            InitializeComponent();
            lstSteps.Items.AddRange(Steps);
            lstSteps.SelectedIndex = 0;
        }

        private TestClient Client
        {
            get { return (TestClient)Owner; }
        }

        private decimal GetAmount()
        {
            return decimal.Parse(txtAmount.Text, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The server's sale is made from the template, so the template carries the amount as
        /// its charge amount (tenderAmount only sets up the device).
        /// </summary>
        private POSRequest CreatePaymentTemplate()
        {
            var posRequest = Client.CreateNewPosRequest();
            posRequest.ChargeAmount = GetAmount();
            return posRequest;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            btnSend.Enabled = !busy;
            btnCancel.Enabled = busy;
        }

        private void Log(string text)
        {
            txtLog.AppendText(text + Environment.NewLine);
        }

        /// <summary>
        /// Sends the selected step; once it answers, the next step is selected, so pressing Send
        /// again walks the flow. A step can be selected again to repeat it (e.g. waitEvent).
        /// </summary>
        private void btnSend_Click(object sender, EventArgs e)
        {
            var step = lstSteps.SelectedItem as FlowStep;
            if (step == null || _busy)
                return;
            object request;
            try
            {
                request = step.CreateRequest(this);
            }
            catch (FormatException exc)
            {
                Log("Amount: " + exc.Message);
                return;
            }
            Log("> " + step.Action);
            SetBusy(true);
            Client.SubmitDirectPoiRequest(step.Action, request, r => StepComplete(step, r));
        }

        private void StepComplete(FlowStep step, object response)
        {
            SetBusy(false);
            if (response == null)
            {
                Log("< " + step.Action + " failed");
                return;
            }
            var sessionResponse = response as TransactionSessionResponseBase;
            if (sessionResponse != null && step.Action == "/poi/beginTrans")
            {
                _tranCookie = sessionResponse.tranCookie;
                _eventSequenceNumber = 0;
            }
            var waitEvent = response as WaitEventResponse;
            if (waitEvent != null)
                _eventSequenceNumber = waitEvent.SequenceNumber;
            Log("< " + response.GetType().Name + DescribeResponse(response));
            if (lstSteps.SelectedIndex < lstSteps.Items.Count - 1)
                lstSteps.SelectedIndex++;
        }

        private static string DescribeResponse(object response)
        {
            // A decoded response keeps the received event tag in _Xml_EventType; EventType is not
            // set from XML.
            var waitEvent = response as WaitEventResponse;
            if (waitEvent != null)
                return " " + waitEvent._Xml_EventType;
            var sessionResponse = response as TransactionSessionResponseBase;
            if (sessionResponse != null)
                return " tranCookie=" + sessionResponse.tranCookie;
            return string.Empty;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Client.CancelDirectPoiRequest();
        }
    }
}
