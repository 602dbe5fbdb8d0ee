/*
 * Shows a property grid for a native window's managed control by editing a design-time copy rather
 * than the live control. On load, a DesignSurface with a Form root is created and its view is
 * placed in the hidden panel. The designer host then creates a component of the control's type,
 * and CopyProperties fills it from the live control before it becomes the grid's selected object.
 * Dispose tears down the design surface before the form itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace HostDotNETManager
{
	public partial class ControlPropertiesForm : System.Windows.Forms.Form {
	
		private System.Windows.Forms.PropertyGrid propertyGrid1;
		private System.Windows.Forms.Button button1;
		private string saveStateFile;
		private System.Windows.Forms.Panel panel1;
		/// <summary>
		/// Stays false until OnLoad has set the grid's object and restored the saved state, so grid
		/// selection changes raised during setup see it as false.
		/// </summary>
		private bool checkSelectedItem;
		private bool insidePropertyChange;
		private System.ComponentModel.Container components;
		private System.ComponentModel.Design.DesignSurface ds;
		private unsafe NativeControl* control;
	
		/// <summary>
		/// Takes the native control pointer and the state file path; if InitializeComponent throws,
		/// constructed stays false and the finally block disposes the partly built form before the
		/// exception leaves.
		/// </summary>
		public unsafe ControlPropertiesForm(NativeControl* control, string saveStateFile) {
	
			this.control = control;

			bool constructed = false;

			try {
		
				checkSelectedItem = false; 
				insidePropertyChange = false;

				InitializeComponent();
				
				this.saveStateFile = saveStateFile;

				constructed = true;
			}
			finally {
			
				if (!constructed) {
		
					base.Dispose(true);
				}
			}
		}

		/// <summary>
		/// Called only from Dispose(true); ds is null when the form was never loaded, hence the
		/// check.
		/// </summary>
		private void DisposeComponents() {

			if (ds != null) {

				ds.Dispose();
			}

			if (components != null) {
			
				components.Dispose();
			}
		}
	
		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.propertyGrid1 = new System.Windows.Forms.PropertyGrid();
			this.button1 = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// propertyGrid1
			// 
			this.propertyGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.propertyGrid1.Location = new System.Drawing.Point(12, 12);
			this.propertyGrid1.Name = "propertyGrid1";
			this.propertyGrid1.Size = new System.Drawing.Size(298, 326);
			this.propertyGrid1.TabIndex = 0;
			this.propertyGrid1.SelectedGridItemChanged += new System.Windows.Forms.SelectedGridItemChangedEventHandler(this.propertyGrid1_SelectedGridItemChanged);
			this.propertyGrid1.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.OnPropertyValueChanged);
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(235, 344);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 1;
			this.button1.Text = "Close";
			this.button1.UseVisualStyleBackColor = true;
			// 
			// panel1
			// 
			this.panel1.Location = new System.Drawing.Point(12, 304);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(217, 62);
			this.panel1.TabIndex = 2;
			this.panel1.Visible = false;
			// 
			// ControlPropertiesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(322, 375);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.propertyGrid1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ControlPropertiesForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Property Pages";
			this.Load += new System.EventHandler(this.OnLoad);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
			this.ResumeLayout(false);

		}

		#endregion
	
		private unsafe void OnLoad( object sender, System.EventArgs e ) {
	
			System.ComponentModel.IComponent component = null;
			System.Windows.Forms.Control view = null;
			IDesignerHost dh = null;

			LoadOldState();

			// The surface hosts a Form root so components can be created and sited on it; its view
			// goes into panel1, which InitializeComponent leaves hidden.
			ds = new System.ComponentModel.Design.DesignSurface();
			ds.BeginLoad(typeof(Form));
			view = (System.Windows.Forms.Control)(ds.View);

			view.Dock   = System.Windows.Forms.DockStyle.Fill;
			view.Parent = panel1;

			dh = (IDesignerHost)ds.GetService(typeof(IDesignerHost));

			// Creating the component through the designer host sites it on the surface; the live
			// control is looked up from the native pointer twice, once for its type and once as
			// the copy source.
			component = dh.CreateComponent(Globals.ControlFromWindow((Microsoft.VisualC.MFC.CWnd*)control).GetType());
			this.CopyProperties(Globals.ControlFromWindow((Microsoft.VisualC.MFC.CWnd*)control), component);
			propertyGrid1.SelectedObject = component;
			RestoreOldState();
			checkSelectedItem = true;
		}

		/// <summary>
		/// Copies property values by name in two passes: first it gathers serializable, non-null
		/// values (except Visible) from the source into a table, then sets each one on the target
		/// property with the same name. A failure on one property is traced and that property is
		/// skipped; false comes back only when something outside those per-property blocks throws.
		/// For example, a string Text of OK is copied, while a null Tag or any Visible value is
		/// not.
		/// </summary>
		private bool CopyProperties(Object sourceObject, Object targetObject) {

			System.ComponentModel.PropertyDescriptorCollection colSource, colTarget;
			System.Collections.IEnumerator ie, ie2;
			System.ComponentModel.PropertyDescriptor descriptorSource, descriptorTarget;
			System.Collections.Hashtable values = null;
			object value = null;
 
			System.IDisposable idsp, idsp2;
  
			try {
			       
				values = new System.Collections.Hashtable();

				colSource = System.ComponentModel.TypeDescriptor.GetProperties(sourceObject);
				ie = colSource.GetEnumerator();
			
				try {

					while(ie.MoveNext()) {
				    
						descriptorSource = (System.ComponentModel.PropertyDescriptor)ie.Current;

						try {
					    
							if (descriptorSource.PropertyType.IsSerializable && descriptorSource.Name.CompareTo("Visible") != 0) {
						
								value = descriptorSource.GetValue(sourceObject);
						
								if (value != null) {
							
									// Hashtable.Add throws on a repeated name; the inner catch
									// traces it and the first value stays.
									values.Add(descriptorSource.Name, value);
								}
							}
						}
						catch(Exception e1) {

							System.Diagnostics.Trace.WriteLine(e1.Message);
						}
					}

				}
				finally {
			
					// Disposes the enumerator when it implements IDisposable, as a foreach would.
					idsp = ie as System.IDisposable;
			
					if (idsp != null) {
				    
						idsp.Dispose();
					}
				}
				
				colTarget = System.ComponentModel.TypeDescriptor.GetProperties(targetObject);
				ie2 = colTarget.GetEnumerator();
						
				try {
					
					while(ie2.MoveNext()) {
						
						descriptorTarget = (System.ComponentModel.PropertyDescriptor)ie2.Current;
						
						try {
							
							if (values.Contains(descriptorTarget.Name)) {
								
								value = values[descriptorTarget.Name];
								
								if (value != null) {
									
									descriptorTarget.SetValue(targetObject, value);
								}
							}
						}
						catch(Exception e2) {
							
							System.Diagnostics.Trace.WriteLine(e2.Message);
						}
					}
				
				}
				finally {
					
					idsp2 = ie2 as System.IDisposable;
					
					if (idsp2 != null) {
					
						idsp2.Dispose();
					}
				}

				return true;
			}
			catch(Exception e3) {
			
				System.Diagnostics.Trace.WriteLine(e3.Message);
				return false;
			}
		}

		/// <summary>
		/// Disposes the design surface and the container components first; the finally block makes
		/// sure the base form is still disposed if that throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
	
		       	if (disposing) {
		
				try {
		    
					DisposeComponents();
				}
				finally {
		    
					base.Dispose(true);
				}
			
			}
			else {
		    
				base.Dispose(false);
			}
		}
	}
}
