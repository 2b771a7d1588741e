/*
 * Supplies a reusable context menu for a WinForms PropertyGrid, offering Reset and Create on the
 * selected property row. The Opening handler hides and disables every item, then shows Reset and
 * Create only for a property row and enables each one when its condition holds. The click handlers
 * find the grid through the menu's SourceControl, so the strip must be attached to a PropertyGrid
 * through the ContextMenuStrip property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using System.Windows.Forms;
using MiscUtils;
using System.Linq;

namespace FenbeVan
{
	public class PropertyGridContextMenu : System.ComponentModel.Component
	{
		private IContainer components;
		private System.Windows.Forms.ContextMenuStrip mnuPgRequestContext;
		private System.Windows.Forms.ToolStripMenuItem mnuResetPgItem;
		#region Array Context Menu
		private System.Windows.Forms.ToolStripMenuItem mnuCreatePgItem;
		private System.Windows.Forms.ToolStripMenuItem mnuPgAppendArrayElement;
		private System.Windows.Forms.ToolStripMenuItem mnuPgInsertArrayElement;
		private System.Windows.Forms.ToolStripMenuItem mnuPgDeleteArrayElement;
		private System.Windows.Forms.ToolStripMenuItem mnuPgMoveElementUp;
		private System.Windows.Forms.ToolStripMenuItem mnuPgMoveElementDown;
		public PropertyGridContextMenu()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Exposes the strip so a host can set it as a PropertyGrid's ContextMenuStrip; the
		/// handlers cast SourceControl to PropertyGrid and fail for any other control.
		/// </summary>
		public ContextMenuStrip ContextMenuStrip
		{
			get
			{
				return mnuPgRequestContext;
			}
		}

		private void mnuResetPgItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The clicked item's Owner is this strip, and SourceControl is the control it was
				// opened on.
				PropertyGrid pg=(PropertyGrid)((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl;
				GridItem item=pg.SelectedGridItem;
				// An expanded item is collapsed first, so its child rows are not left open over
				// the value being replaced.
				if (item.Expanded) item.Expanded = false;
				pg.ResetSelectedProperty();
			}
			catch(Exception ex)
			{
				MiscUtils.MessageException.DisplayMessageBox(ex, Form.ActiveForm, "Error");
			}
		}

		private void mnuCreatePgItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				PropertyGrid pg=(PropertyGrid)((ContextMenuStrip)((ToolStripItem)sender).Owner).SourceControl;
				GridItem item=pg.SelectedGridItem;
				// The converter gets the first chance to build a value; only when it returns null
				// is the property type's parameterless constructor used, and a missing one throws
				// into the catch below.
				object newVal=item.PropertyDescriptor.Converter.CreateInstance(null);
				if (newVal==null)
				{
					newVal=Activator.CreateInstance(item.PropertyDescriptor.PropertyType);
				}
				object target;
				// A property directly under a category belongs to the grid's selected object; a
				// nested property belongs to its parent row's value.
				if (item.Parent.GridItemType==GridItemType.Category)
				{
					target=pg.SelectedObject;
				}
				else
				{
					target=item.Parent.Value;
				}
				// Unwraps the descriptor wrapper so the value is set on the real object.
				if (target is TestClientCore.AutoExpandableTypeDescriptor)
					target=((TestClientCore.AutoExpandableTypeDescriptor)target).WrappedObject;
				item.PropertyDescriptor.SetValue(target, newVal);
				// Redraws the grid so the new value and its child rows show up.
				pg.Refresh();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error");
			}
		}

		private void mnuPgRequestContext_Opening(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// We will expand as needed, so never cancel
			e.Cancel=false;
			
			// By default, disable the options
			mnuCreatePgItem.Visible = mnuCreatePgItem.Enabled = false;
			mnuResetPgItem.Visible = mnuResetPgItem.Enabled = false;
			
			mnuPgAppendArrayElement.Visible = mnuPgAppendArrayElement.Enabled = false;

			mnuPgInsertArrayElement.Visible = mnuPgDeleteArrayElement.Visible = false;

			mnuPgMoveElementDown.Visible = mnuPgMoveElementUp.Visible = false;
			mnuPgMoveElementDown.Enabled = mnuPgMoveElementUp.Enabled = false;
			
			PropertyGrid pg =(PropertyGrid)((ContextMenuStrip)sender).SourceControl;
			GridItem item = pg.SelectedGridItem;

			// If no item selected, return
			if (item == null || item.GridItemType!=GridItemType.Property)
				return;

			ITypeDescriptorContext ctx=item as ITypeDescriptorContext;
			System.ComponentModel.TypeConverter converter=item.PropertyDescriptor.Converter;

			// Can do nothing if ITypeDescriptorContext is not supported
			if (ctx!=null)
			{
				mnuCreatePgItem.Visible = mnuResetPgItem.Visible = true;

				object instance=ctx.Instance;
				// CanResetValue has to be asked of the real owner, not the wrapping descriptor.
				instance=GetPropertyOwner(item.PropertyDescriptor, instance);
				
				// Create is offered only for properties whose converter is the auto-expandable
				// one.
				if (converter is TestClientCore.AutoExpandableObjectConverter)
					mnuCreatePgItem.Enabled=true;
				if (item.PropertyDescriptor.CanResetValue(instance))
					mnuResetPgItem.Enabled=true;
			}
		}

		// This method handles getting the real value from ICustomTypeDescriptors
		private static object GetPropertyOwner(PropertyDescriptor pd, object instance)
		{
			// When the instance is an ICustomTypeDescriptor, it is asked for the object that
			// actually owns the property; any other instance, including null, is returned
			// unchanged.
			ICustomTypeDescriptor desc=instance as ICustomTypeDescriptor;
			if (desc!=null)
				instance=desc.GetPropertyOwner(pd);
			return instance;
		}

		private void mnuPgAppendArrayElement_Click(object sender, System.EventArgs e)
		{
			
		}

		private void mnuPgInsertArrayElement_Click(object sender, System.EventArgs e)
		{
		}

		private void mnuPgDeleteArrayElement_Click(object sender, System.EventArgs e)
		{
		}

		private void mnuPgMoveElementUp_Click(object sender, System.EventArgs e)
		{
		}

		private void mnuPgMoveElementDown_Click(object sender, System.EventArgs e)
		{
		}

		
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// The container owns the strip, since the strip was built with it, so disposing it
				// disposes the menu as well.
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.mnuPgRequestContext = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuResetPgItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCreatePgItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgAppendArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgInsertArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgDeleteArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgMoveElementUp = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgMoveElementDown = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgRequestContext.SuspendLayout();
			// 
			// mnuPgRequestContext
			// 
			this.mnuPgRequestContext.ImageScalingSize = new System.Drawing.Size(20, 20);
			this.mnuPgRequestContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
																		this.mnuResetPgItem,
																		this.mnuCreatePgItem,
																		this.mnuPgAppendArrayElement,
																		this.mnuPgInsertArrayElement,
																		this.mnuPgDeleteArrayElement,
																		this.mnuPgMoveElementUp,
																		this.mnuPgMoveElementDown});
			this.mnuPgRequestContext.Name = "mnPgRequestContext";
			this.mnuPgRequestContext.Size = new System.Drawing.Size(190, 172);
			// 
			// mnuResetPgItem
			// 
			this.mnuResetPgItem.Name = "mnuResetPgItem";
			this.mnuResetPgItem.Size = new System.Drawing.Size(189, 24);
			this.mnuResetPgItem.Text = "&Reset";
			this.mnuResetPgItem.Click += new System.EventHandler(this.mnuResetPgItem_Click);
			// 
			// mnuCreatePgItem
			// 
			this.mnuCreatePgItem.Name = "mnuCreatePgItem";
			this.mnuCreatePgItem.Size = new System.Drawing.Size(189, 24);
			this.mnuCreatePgItem.Text = "&Create";
			this.mnuCreatePgItem.Click += new System.EventHandler(this.mnuCreatePgItem_Click);
			// 
			// mnuPgAppendArrayElement
			// 
			this.mnuPgAppendArrayElement.Name = "mnuPgAppendArrayElement";
			this.mnuPgAppendArrayElement.Size = new System.Drawing.Size(189, 24);
			this.mnuPgAppendArrayElement.Text = "&Append Element";
			this.mnuPgAppendArrayElement.Visible = false;
			this.mnuPgAppendArrayElement.Click += new System.EventHandler(this.mnuPgAppendArrayElement_Click);
			// 
			// mnuPgInsertArrayElement
			// 
			this.mnuPgInsertArrayElement.Name = "mnuPgInsertArrayElement";
			this.mnuPgInsertArrayElement.Size = new System.Drawing.Size(189, 24);
			this.mnuPgInsertArrayElement.Text = "&Insert Element";
			this.mnuPgInsertArrayElement.Visible = false;
			this.mnuPgInsertArrayElement.Click += new System.EventHandler(this.mnuPgInsertArrayElement_Click);
			// 
			// mnuPgDeleteArrayElement
			// 
			this.mnuPgDeleteArrayElement.Name = "mnuPgDeleteArrayElement";
			this.mnuPgDeleteArrayElement.Size = new System.Drawing.Size(189, 24);
			this.mnuPgDeleteArrayElement.Text = "&Delete Element";
			this.mnuPgDeleteArrayElement.Visible = false;
			this.mnuPgDeleteArrayElement.Click += new System.EventHandler(this.mnuPgDeleteArrayElement_Click);
			// 
			// mnuPgMoveElementUp
			// 
			this.mnuPgMoveElementUp.Name = "mnuPgMoveElementUp";
			this.mnuPgMoveElementUp.Size = new System.Drawing.Size(189, 24);
			this.mnuPgMoveElementUp.Text = "Move &Up";
			this.mnuPgMoveElementUp.Visible = false;
			this.mnuPgMoveElementUp.Click += new System.EventHandler(this.mnuPgMoveElementUp_Click);
			// 
			// mnuPgMoveElementDown
			// 
			this.mnuPgMoveElementDown.Name = "mnuPgMoveElementDown";
			this.mnuPgMoveElementDown.Size = new System.Drawing.Size(189, 24);
			this.mnuPgMoveElementDown.Text = "Move &Down";
			this.mnuPgMoveElementDown.Visible = false;
			this.mnuPgMoveElementDown.Click += new System.EventHandler(this.mnuPgMoveElementDown_Click);
			// 
			// PropertyGridContextMenu
			// 
			this.mnuPgRequestContext.Opening += new System.ComponentModel.CancelEventHandler(this.mnuPgRequestContext_Opening);
			this.mnuPgRequestContext.ResumeLayout(false);
		}
		#endregion
	}
}
