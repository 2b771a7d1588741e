/*
 * Builds transaction-flow requests and events, lets the user edit them in property grids, and
 * dispatches them to a mock manager, then shows the response, the current state and the cookie.
 * The constructor fills the two combo boxes, and Load creates the manager that most handlers then
 * use through _mgr. The Create buttons build an object for the selected command or event type and
 * wrap it in AutoExpandableTypeDescriptor for a grid. Send and Raise unwrap it again before
 * passing it on; Send does this on a worker task, and Raise does it on the UI thread. One context
 * menu is shared by all three grids and enables Create and Reset for the selected property.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;
using TestClientCore;
using WelsaLor;
using WelsaLor.TransFlow;
using WelsaLor.TransFlow.Events;

namespace FenbeVan.TransactionFlow
{
    public partial class StateMachineUI : Form
    {
        /// <summary>
        /// Stays null until the Load handler runs. CreateRequest, SendCommand, btnRaiseEvent_Click
        /// and the state and cookie labels all read it, so one instance keeps state and cookie
        /// across every send and raise.
        /// </summary>
        MockTransactionFlowManager _mgr;

        public StateMachineUI()
        {
            InitializeComponent();

            //Commands
            lstCommands.DataSource = Enum.GetValues(typeof(TransactionFlowCommands)).Cast<TransactionFlowCommands>().Select(x => new { Key = x.ToString(), Value = x }).ToList();
            // Each list item is an anonymous {Key, Value} pair. ValueMember makes SelectedValue
            // return the enum value itself, which btnCreate_Click and btnSend_Click cast back to
            // TransactionFlowCommands.
            lstCommands.ValueMember = "Value";
            lstCommands.DisplayMember = "Key";

            //Events
            lstEvents.DataSource = typeof(TransactionEventType).GetFields(BindingFlags.Static | BindingFlags.Public).Where(field => !field.IsDefined(typeof(XmlIgnoreAttribute), false)).Select(field => (TransactionEventType)field.GetValue(null)).Select(x => new { Key = x.ToString(), Value = x }).ToList();
            // The list comes from the public static fields of TransactionEventType, skipping any
            // field marked XmlIgnore. Each value is read with GetValue(null) because the fields
            // are static, and SelectedValue returns that value.
            lstEvents.ValueMember = "Value";
            lstEvents.DisplayMember = "Key";
        }

        private void StateMachineUI_Load(object sender, EventArgs e)
        {
            _mgr = new MockTransactionFlowManager(true);
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            // The cast unboxes SelectedValue, so it throws when no item is selected.
            TransactionFlowCommands cmd = (TransactionFlowCommands)lstCommands.SelectedValue;

            IRequestBase request = CreateRequest(cmd);
            SetRequestObject(request);

            // Send becomes usable only once a request exists. lstCommands_SelectedIndexChanged
            // disables it again, which keeps the request type matched to the casts in SendCommand.
            btnSend.Enabled = true;
        }

        private void btnCreateEvent_Click(object sender, EventArgs e)
        {
            TransactionEventType evt = (TransactionEventType)lstEvents.SelectedValue;

            TransactionEvent transactionEvent = CreateEvent(evt);
            SetEventObject(transactionEvent);

            btnRaiseEvent.Enabled = true;
        }

        private void SetRequestObject(object o)
        {
            // Null clears the grid. Any other object is wrapped, and the send, raise and create
            // handlers unwrap it again through WrappedObject.
            pgRequest.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
            pgRequest.Refresh();
        }

        private void SetEventObject(object o)
        {
            pgEvent.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
            pgEvent.Refresh();
        }

        private void SetResponseObject(object o)
        {
            pgResponse.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
            pgResponse.Refresh();
        }

        /// <summary>
        /// Requests used inside an open transaction get the manager's CurrentTranCookie, read at
        /// the moment Create is pressed. SignOn, SignOff, BeginTrans and EndTrans get no cookie.
        /// </summary>
        private IRequestBase CreateRequest(TransactionFlowCommands cmd)
        {
            switch (cmd)
            {
                case TransactionFlowCommands.SignOn:
                    return new SignOnRequest();
                case TransactionFlowCommands.SignOff:
                    return new SignOffRequest();
                case TransactionFlowCommands.BeginTrans:
                    return new BeginTransRequest();
                case TransactionFlowCommands.BeginRead:
                    return new BeginReadRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.BeginPayment:
                    return new BeginPaymentRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.UpdateDisplay:
                    return new UpdateDisplayRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.CompleteReferral:
                    return new CompleteReferralRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.CompleteSignature:
                    return new CompleteSignatureRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.WaitEvent:
                    return new WaitEventRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.AbortFlow:
                    return new AbortFlowRequest { tranCookie = _mgr.CurrentTranCookie };
                case TransactionFlowCommands.EndTrans:
                    return new EndTransRequest();
                default:
                    // Reached only for a TransactionFlowCommands value with no case here.
                    throw new ArgumentOutOfRangeException();
            }
        }

        private TransactionEvent CreateEvent(TransactionEventType evt)
        {
            // as of now, there's only one event that needs a specific constructor
            if (evt == TransactionEventType.SelectMenuOption)
                return new TransactionEvent(evt, TransactionState.StartTrans, null);

            // Every event type except SelectMenuOption uses the two-argument constructor with
            // null.
            return new TransactionEvent(evt, null);
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            // Disabled while the worker runs; both the success path and the error path re-enable
            // it.
            pgResponse.Enabled = false;

            // The command and the request are read on the UI thread before the task starts, so the
            // worker never touches the controls for them.
            TransactionFlowCommands command = (TransactionFlowCommands)lstCommands.SelectedValue;
            // Mono's PropertyGrid hands back the wrapped object itself rather than the descriptor.
            object request = pgRequest.SelectedObject is AutoExpandableTypeDescriptor d ? d.WrappedObject : pgRequest.SelectedObject;

            // SendCommand runs off the UI thread, so the form stays responsive while the manager
            // handles the request.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    TransactionSessionResponseBase r = SendCommand(command, request);

                    // Invoke marshals the update back to the UI thread and blocks the worker until
                    // it finishes.
                    this.Invoke(new Action<TransactionSessionResponseBase>((r2) =>
                    {
                        SetResponseObject(r2);

                        // display the current state and cookie
                        lblCurrentState.Text = _mgr.CurrentState.State.ToString();
                        lblCookie.Text = _mgr.CurrentTranCookie.ToString();

                        // Brings the object tab forward in case an earlier error left the Text tab
                        // showing.
                        tcResponse.SelectTab(tabResponseObject.Name);
                        pgResponse.Enabled = true;
                    }), r);
                }
                catch (Exception ex)
                {
                    // Any exception from SendCommand, including cast mismatches and
                    // ArgumentOutOfRangeException, is shown as full text on the response Text tab.
                    this.Invoke(new Action<Exception>((ex2) =>
                    {
                        tcResponse.SelectTab(tabResponseText.Name);
                        txtResponseText.Text = ex.ToString();
                        pgResponse.Enabled = true;
                    }), ex);
                }
            });
        }

        /// <summary>
        /// Each cast assumes request was built by CreateRequest for the same command. A mismatch throws
        /// InvalidCastException, which the caller shows on the Text tab.
        /// </summary>
        private TransactionSessionResponseBase SendCommand(TransactionFlowCommands cmd, object request)
        {
            switch (cmd)
            {
                case TransactionFlowCommands.SignOn:
                    return _mgr.DispatchSignOn((SignOnRequest)request);
                case TransactionFlowCommands.SignOff:
                    return _mgr.DispatchSignOff((SignOffRequest)request);
                case TransactionFlowCommands.BeginTrans:
                    return _mgr.DispatchBeginTrans((BeginTransRequest)request);
                case TransactionFlowCommands.BeginRead:
                    return _mgr.DispatchBeginRead((BeginReadRequest)request);
                case TransactionFlowCommands.BeginPayment:
                    return _mgr.DispatchBeginPayment((BeginPaymentRequest)request);
                case TransactionFlowCommands.UpdateDisplay:
                    return _mgr.DispatchUpdateDisplay((UpdateDisplayRequest)request);
                case TransactionFlowCommands.CompleteReferral:
                    return _mgr.DispatchCompleteReferral((CompleteReferralRequest)request);
                case TransactionFlowCommands.CompleteSignature:
                    return _mgr.DispatchCompleteSignature((CompleteSignatureRequest)request);
                case TransactionFlowCommands.WaitEvent:
                    return _mgr.DispatchWaitEvent((WaitEventRequest)request);
                case TransactionFlowCommands.AbortFlow:
                    return _mgr.DispatchAbortFlow((AbortFlowRequest)request);
                case TransactionFlowCommands.EndTrans:
                    return _mgr.DispatchEndTrans((EndTransRequest)request);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. The grid's object is unwrapped and cast to
        /// TransactionEvent, and any exception from the cast or the manager goes to the response
        /// Text tab.
        /// </summary>
        private void btnRaiseEvent_Click(object sender, EventArgs e)
        {
            try
            {
                var selected = pgEvent.SelectedObject;
                _mgr.PostEventFromUI((TransactionEvent)(selected is AutoExpandableTypeDescriptor d ? d.WrappedObject : selected));
                // Clearing the grid after posting means the next raise needs a fresh Create Event.
                SetEventObject(null);

                //Refresh State & Cookie (we don't have response object here)
                lblCurrentState.Text = _mgr.CurrentState.State.ToString();
                lblCookie.Text = _mgr.CurrentTranCookie.ToString();

            }
            catch (Exception ex)
            {
                tcResponse.SelectTab(tabResponseText.Name);
                txtResponseText.Text = ex.ToString();
            }
        }

        private void lstCommands_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A new command makes the request in the grid the wrong type for SendCommand's cast.
            // Send stays disabled until Create Request is pressed again.
            btnSend.Enabled = false;
        }

		/// <summary>
		/// Finds which grid opened the menu through SourceControl. Each opening first disables
		/// Create and Reset and hides the array items, then re-enables only what applies to the
		/// selected row.
		/// </summary>
		private void mnuPgRequestContext_Opening(object sender, CancelEventArgs e)
		{
			// Lets the menu open even when none of its items end up enabled.
			e.Cancel = false;

			mnuCreatePgItem.Enabled = false;
			mnuResetPgItem.Enabled = false;

			// We don't support array manipulation in this app
			mnuPgAppendArrayElement.Visible = mnuPgAppendArrayElement.Enabled = false;
			mnuPgInsertArrayElement.Visible = mnuPgDeleteArrayElement.Visible = false;
			mnuPgMoveElementDown.Visible = mnuPgMoveElementUp.Visible = false;
			mnuPgMoveElementDown.Enabled = mnuPgMoveElementUp.Enabled = false;

			var pg = ((ContextMenuStrip)sender).SourceControl as PropertyGrid;
			var selectedItem = pg.SelectedGridItem;
			// With no selection, or with a category or other non-property row selected, Create and
			// Reset stay disabled.
			if (selectedItem == null || selectedItem.GridItemType != GridItemType.Property)
				return;

			ITypeDescriptorContext ctx = selectedItem as ITypeDescriptorContext;

			// Create is offered only for properties whose converter is
			// AutoExpandableObjectConverter.
			if (selectedItem.PropertyDescriptor.Converter is AutoExpandableObjectConverter)
			{
				mnuCreatePgItem.Enabled = true;
			}

			// Whether Reset is enabled is decided with the real owner object, not the grid's
			// wrapper.
			if (ctx != null)
			{
				mnuResetPgItem.Visible = true;

				object instance = ctx.Instance;
				instance = GetPropertyOwner(selectedItem.PropertyDescriptor, instance);

				if (selectedItem.PropertyDescriptor.CanResetValue(instance))
					mnuResetPgItem.Enabled = true;
			}
		}

		/// <summary>
		/// When instance is an ICustomTypeDescriptor, such as the grid's wrapper, asks it for the
		/// object that owns pd. Otherwise instance is returned unchanged, including null.
		/// </summary>
		private static object GetPropertyOwner(PropertyDescriptor pd, object instance)
		{
			var ctd = instance as ICustomTypeDescriptor;
			if (ctd != null)
				instance = ctd.GetPropertyOwner(pd);
			return instance;
		}

		private void mnuResetPgItem_Click(object sender, EventArgs e)
		{
			try
			{
				var pg = ((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl as PropertyGrid;
				var selectedItem = pg.SelectedGridItem;

				if (selectedItem.Expanded)
				{
					selectedItem.Expanded = false;
				}

				// Failures here appear in a message box rather than on the response Text tab.
				pg.ResetSelectedProperty();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error");
			}
		}

		private void mnuCreatePgItem_Click(object sender, EventArgs e)
		{
			try
			{
				var pg = ((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl as PropertyGrid;
				var selectedItem = pg.SelectedGridItem;

				// Tries the converter's CreateInstance with a null property dictionary first. If
				// that returns null, it falls back to Activator, which needs a public
				// parameterless constructor on the property type.
				object newInstance = selectedItem.PropertyDescriptor.Converter.CreateInstance(null);
				if (newInstance == null)
					newInstance = Activator.CreateInstance(selectedItem.PropertyDescriptor.PropertyType);

				object target;
				// A property directly under a category row belongs to the grid's selected object;
				// a nested property belongs to its parent row's value.
				if (!selectedItem.Parent.GridItemType.Equals(GridItemType.Category))
					target = selectedItem.Parent.Value;
				else
					target = pg.SelectedObject;

				// Unwraps the descriptor so SetValue runs against the real object, not the
				// wrapper.
				target = target is AutoExpandableTypeDescriptor ? ((AutoExpandableTypeDescriptor)target).WrappedObject : target;
				selectedItem.PropertyDescriptor.SetValue(target, newInstance);

				// Rebuilds the rows so the new instance's child properties appear.
				pg.Refresh();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error");
			}
		}
	}
}
