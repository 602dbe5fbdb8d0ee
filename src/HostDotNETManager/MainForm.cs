/*
 * Shows a toolbox of controls read from loaded assemblies, hosts one chosen control in a panel and
 * logs the events it raises. Double-clicking an item creates its control, swaps it in for the
 * previous one and attaches a SpySharpEventWatcher that reports through EventCallback. The
 * Properties button opens a modal property dialog on the hosted control.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.VisualC.MFC;
using SpySharpLibrary;

namespace HostDotNETManager
{
	/// <summary>
	/// The toolbox of controls, the host of the chosen one and the log of its events.
	/// </summary>
	public class MainForm : System.Windows.Forms.Form, ISpySharpCallback {

		private System.Windows.Forms.ProgressBar progressBar1;
		internal System.Windows.Forms.ListView listView1;
		private System.Windows.Forms.ColumnHeader columnName;
		private System.Windows.Forms.ColumnHeader columnNamespace;
		private System.Windows.Forms.ColumnHeader columnAssembly;
		private System.Windows.Forms.ImageList imageList1;
		private System.Windows.Forms.Button buttonAddAssembly;
		private System.Windows.Forms.Button buttonProperties;
		internal System.Windows.Forms.Panel panelHost;
		internal System.Windows.Forms.ListBox listEvents;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		/// <summary>
		/// Null until the first control is hosted; buttonProperties is enabled only after that, so
		/// its handler can use this field.
		/// </summary>
		private System.Windows.Forms.Control hostedControl;
		private SpySharpEventWatcher watcher;

		public MainForm() {

			InitializeComponent();
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.listView1 = new System.Windows.Forms.ListView();
			this.columnName = new System.Windows.Forms.ColumnHeader();
			this.columnNamespace = new System.Windows.Forms.ColumnHeader();
			this.columnAssembly = new System.Windows.Forms.ColumnHeader();
			this.imageList1 = new System.Windows.Forms.ImageList();
			this.buttonAddAssembly = new System.Windows.Forms.Button();
			this.buttonProperties = new System.Windows.Forms.Button();
			this.panelHost = new System.Windows.Forms.Panel();
			this.listEvents = new System.Windows.Forms.ListBox();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// 
			// listView1
			// 
			this.listView1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
			this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnName,
            this.columnNamespace,
            this.columnAssembly});
			this.listView1.FullRowSelect = true;
			this.listView1.Location = new System.Drawing.Point(12, 12);
			this.listView1.MultiSelect = false;
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(420, 489);
			this.listView1.SmallImageList = this.imageList1;
			this.listView1.TabIndex = 0;
			this.listView1.View = System.Windows.Forms.View.Details;
			this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
			this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
			// 
			// columnName
			// 
			this.columnName.Text = "Name";
			this.columnName.Width = 150;
			// 
			// columnNamespace
			// 
			this.columnNamespace.Text = "Namespace";
			this.columnNamespace.Width = 150;
			// 
			// columnAssembly
			// 
			this.columnAssembly.Text = "Assembly";
			this.columnAssembly.Width = 110;
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.progressBar1.Location = new System.Drawing.Point(12, 507);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(420, 23);
			this.progressBar1.Step = 1;
			this.progressBar1.TabIndex = 1;
			// 
			// buttonAddAssembly
			// 
			this.buttonAddAssembly.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonAddAssembly.Location = new System.Drawing.Point(12, 536);
			this.buttonAddAssembly.Name = "buttonAddAssembly";
			this.buttonAddAssembly.Size = new System.Drawing.Size(110, 23);
			this.buttonAddAssembly.TabIndex = 2;
			this.buttonAddAssembly.Text = "Add Assembly...";
			this.buttonAddAssembly.Click += new System.EventHandler(this.buttonAddAssembly_Click);
			// 
			// buttonProperties
			// 
			this.buttonProperties.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.buttonProperties.Enabled = false;
			this.buttonProperties.Location = new System.Drawing.Point(128, 536);
			this.buttonProperties.Name = "buttonProperties";
			this.buttonProperties.Size = new System.Drawing.Size(110, 23);
			this.buttonProperties.TabIndex = 3;
			this.buttonProperties.Text = "Properties...";
			this.buttonProperties.Click += new System.EventHandler(this.buttonProperties_Click);
			// 
			// panelHost
			// 
			this.panelHost.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelHost.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panelHost.Location = new System.Drawing.Point(444, 12);
			this.panelHost.Name = "panelHost";
			this.panelHost.Size = new System.Drawing.Size(344, 250);
			this.panelHost.TabIndex = 4;
			// 
			// listEvents
			// 
			this.listEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.listEvents.Location = new System.Drawing.Point(444, 268);
			this.listEvents.Name = "listEvents";
			this.listEvents.Size = new System.Drawing.Size(344, 291);
			this.listEvents.TabIndex = 5;
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.Filter = "Assemblies (*.dll;*.exe)|*.dll;*.exe|All files (*.*)|*.*";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 571);
			this.Controls.Add(this.listEvents);
			this.Controls.Add(this.panelHost);
			this.Controls.Add(this.buttonProperties);
			this.Controls.Add(this.buttonAddAssembly);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.listView1);
			this.Name = "MainForm";
			this.Text = "HostDotNETManager";
			this.Shown += new System.EventHandler(this.OnShown);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
			this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// Fills the toolbox once the window can show the progress bar stepping.
		/// </summary>
		private void OnShown(object sender, System.EventArgs e) {

			LoadAssemblies.Load(progressBar1);
			AddComponents(LoadAssemblies.GetComponents());
		}

		private void AddComponents(ArrayList components) {

			listView1.BeginUpdate();

			foreach (MyComponent component in components) {

				ListViewItem item = new ListViewItem(new string[] { component.GetName(), component.GetNamespace(), component.GetAssemblyName().Name });

				if (component.GetToolboxImage() != null) {

					imageList1.Images.Add(component.GetToolboxImage());
					// The image just added is the last one, so with three images already present
					// the new one gets index 3; items without an image keep the list's default
					// index.
					item.ImageIndex = imageList1.Images.Count - 1;
				}

				item.Tag = component;
				listView1.Items.Add(item);
			}

			listView1.EndUpdate();
		}

		private void listView1_ColumnClick(object sender, ColumnClickEventArgs e) {

			listView1.ListViewItemSorter = new ListViewItemComparer(e.Column);
		}

		private void buttonAddAssembly_Click(object sender, System.EventArgs e) {

			if (openFileDialog1.ShowDialog(this) != DialogResult.OK) {

				return;
			}

			string errorMessage = null;
			// A null list means the file failed to load and errorMessage says why; an assembly
			// that was already added gives an empty list instead.
			ArrayList components = LoadAssemblies.AddAssembly(openFileDialog1.FileName, ref errorMessage);

			if (components == null) {

				MessageBox.Show(this, errorMessage, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			AddComponents(components);
		}

		private void listView1_DoubleClick(object sender, System.EventArgs e) {

			if (listView1.SelectedItems.Count > 0) {

				HostComponent((MyComponent)listView1.SelectedItems[0].Tag);
			}
		}

		/// <summary>
		/// Creates the component's control in the host area in place of the one before, and
		/// watches all its events.
		/// </summary>
		internal void HostComponent(MyComponent component) {

			Control control = null;
			// A component with no namespace is created by its bare name; otherwise, for example,
			// System.Windows.Forms and Button give System.Windows.Forms.Button.
			string typeName = component.GetNamespace() == null ? component.GetName() : component.GetNamespace() + "." + component.GetName();

			try {

				control = (Control)Activator.CreateInstance(component.GetAssemblyName().FullName, typeName).Unwrap();
				panelHost.Controls.Add(control);
			}
			catch(Exception e_) {

				MessageBox.Show(this, e_.GetBaseException().Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// The old control is removed only once the new one exists, so a failed creation leaves
			// the current control and its watcher in place.
			UnhostControl();
			hostedControl = control;
			watcher = new SpySharpEventWatcher("HostDotNETManager", control, this, null);
			buttonProperties.Enabled = true;
		}

		private void UnhostControl() {

			// The watcher goes first, so its callbacks stop before the control it listens to is
			// disposed.
			if (watcher != null) {

				watcher.Dispose();
				watcher = null;
			}

			if (hostedControl != null) {

				hostedControl.Dispose();
				hostedControl = null;
			}
		}

		private unsafe void buttonProperties_Click(object sender, System.EventArgs e) {

			NativeControl nativeControl;
			nativeControl.wnd.m_hWnd = (HWND__*)hostedControl.Handle.ToPointer();

			// State is kept per control type in the user's application data folder, for example
			// HostDotNETManager.System.Windows.Forms.Button.
			string saveStateFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "HostDotNETManager." + hostedControl.GetType().FullName);

			// nativeControl lives on this method's stack; its address stays valid because
			// ShowDialog blocks until the dialog closes.
			using (ControlPropertiesForm form = new ControlPropertiesForm(&nativeControl, saveStateFile)) {

				form.ShowDialog(new CWin32Window((HWND__*)this.Handle.ToPointer()));
			}
		}

		public void EventCallback(string name, object[] parameters) {

			listEvents.Items.Add(name);
			listEvents.TopIndex = listEvents.Items.Count - 1;
		}

		private void OnFormClosed(object sender, FormClosedEventArgs e) {

			UnhostControl();
		}
	}
}
