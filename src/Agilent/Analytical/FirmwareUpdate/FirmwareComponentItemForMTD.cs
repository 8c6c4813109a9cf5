/*
 * Firmware component row for MTD that adds a right-hand panel with its own Update button, status
 * label and progress bar, plus a "force all" checkbox. Clicking Update asks for a firmware file
 * and then shows an EULAForm dialog. If both are accepted, it raises BeginUpdateX with the chosen
 * path. Other threads report back through SetStatusX and SetProgressX, and LockAll and UnlockAll
 * switch the panel between its idle and in-progress views, each re-invoking itself on the UI
 * thread when needed.
 */
using RenbeVan.Properties;
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Agilent.Analytical.FirmwareUpdate
{
	public class FirmwareComponentItemForMTD : FirmwareComponentItem
	{
		public delegate void SetStatusXDelegate(string str);

		public delegate void SetProgressXDelegate(int progressPercent);

		private CheckBox cbxForceAll;

		private Panel panel1;

		private Button btnUpdateX;

		private Label lblStatusX;

		private Label lblProgressX;

		private ProgressBar pgbX;

		public bool isForceAll => cbxForceAll.Checked;

		private string m_acceptableFileTypes = "*.bin";

		public event BeginUpdateEventHandler BeginUpdateX;

		private void InitializeComponent()
		{
			this.cbxForceAll = new System.Windows.Forms.CheckBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnUpdateX = new System.Windows.Forms.Button();
			this.lblStatusX = new System.Windows.Forms.Label();
			this.lblProgressX = new System.Windows.Forms.Label();
			this.pgbX = new System.Windows.Forms.ProgressBar();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// cbxForceAll
			// 
			this.cbxForceAll.AutoSize = true;
			this.cbxForceAll.Location = new System.Drawing.Point(72, 52);
			this.cbxForceAll.Name = "cbxForceAll";
			this.cbxForceAll.Size = new System.Drawing.Size(148, 17);
			this.cbxForceAll.TabIndex = 9;
			this.cbxForceAll.Text = "Force to update all parts!";
			this.cbxForceAll.UseVisualStyleBackColor = true;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.btnUpdateX);
			this.panel1.Controls.Add(this.lblStatusX);
			this.panel1.Controls.Add(this.lblProgressX);
			this.panel1.Controls.Add(this.pgbX);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel1.Location = new System.Drawing.Point(271, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(317, 73);
			this.panel1.TabIndex = 10;
			// 
			// btnUpdateX
			// 
			this.btnUpdateX.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.btnUpdateX.Location = new System.Drawing.Point(237, 3);
			this.btnUpdateX.Name = "btnUpdateX";
			this.btnUpdateX.Size = new System.Drawing.Size(75, 23);
			this.btnUpdateX.TabIndex = 0;
			this.btnUpdateX.Text = "Update";
			this.btnUpdateX.UseVisualStyleBackColor = true;
			this.btnUpdateX.Click += new System.EventHandler(btnUpdateX_Click);
			// 
			// lblStatusX
			// 
			this.lblStatusX.Location = new System.Drawing.Point(3, 27);
			this.lblStatusX.Name = "lblStatusX";
			this.lblStatusX.Size = new System.Drawing.Size(293, 42);
			this.lblStatusX.TabIndex = 3;
			// 
			// lblProgressX
			// 
			this.lblProgressX.AutoSize = true;
			this.lblProgressX.Location = new System.Drawing.Point(278, 8);
			this.lblProgressX.Name = "lblProgressX";
			this.lblProgressX.Size = new System.Drawing.Size(18, 13);
			this.lblProgressX.TabIndex = 2;
			this.lblProgressX.Text = "%";
			this.lblProgressX.Visible = false;
			// 
			// pgbX
			// 
			this.pgbX.Location = new System.Drawing.Point(3, 10);
			this.pgbX.Name = "pgbX";
			this.pgbX.Size = new System.Drawing.Size(269, 10);
			this.pgbX.TabIndex = 1;
			this.pgbX.Visible = false;
			// 
			// FirmwareComponentItemForMTD
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.cbxForceAll);
			this.Name = "FirmwareComponentItemForMTD";
			this.Size = new System.Drawing.Size(588, 73);
			this.Controls.SetChildIndex(this.cbxForceAll, 0);
			this.Controls.SetChildIndex(this.panel1, 0);
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public FirmwareComponentItemForMTD()
		{
			InitializeComponent();
			// Replaces the designer's fixed English texts with MtdResource strings.
			cbxForceAll.Text = MtdResource.S_ForceAll;
			btnUpdateX.Text = MtdResource.S_ButtonUpdate;
		}

		public void SetStatusX(string str)
		{
			if (base.InvokeRequired)
			{
				SetStatusXDelegate method = SetStatusX;
				Invoke(method, str);
			}
			else
			{
				lblStatusX.Text = str;
			}
		}

		public void SetProgressX(int progressPercent)
		{
			if (base.InvokeRequired)
			{
				SetProgressXDelegate method = SetProgressX;
				Invoke(method, progressPercent);
			}
			else
			{
				// pgbX keeps the default 0–100 range, so a value outside it throws; for example,
				// 45 fills the bar about halfway and sets the label to "45%".
				pgbX.Value = progressPercent;
				lblProgressX.Text = progressPercent.ToString() + "%";
			}
		}

		public void LockAll()
		{
			if (base.InvokeRequired)
			{
				Invoke(new MethodInvoker(LockAll));
				return;
			}
			Lock();
			btnUpdateX.Visible = false;
			pgbX.Visible = true;
			lblProgressX.Visible = true;
		}

		public void UnlockAll()
		{
			if (base.InvokeRequired)
			{
				Invoke(new MethodInvoker(UnlockAll));
				return;
			}
			Unlock();
			btnUpdateX.Visible = true;
			pgbX.Visible = false;
			lblProgressX.Visible = false;
			// Resetting to 0 means the next update starts from an empty bar.
			SetProgressX(0);
		}

		private void btnUpdateX_Click(object sender, EventArgs e)
		{
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.Filter = "FirmwareFiles (" + base.AcceptableFileTypes + ")|*" + base.AcceptableFileTypes;
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					using (EULAForm eULAForm = new EULAForm())
					{
						eULAForm.StartPosition = FormStartPosition.CenterParent;
						// The event fires only if the dialog returns Yes and a handler is
						// subscribed; any other answer drops the chosen file.
						if (eULAForm.ShowDialog() == DialogResult.Yes && BeginUpdateX != null)
						{
							BeginUpdateX(this, new FirmwareUpdateRequestEventArgs(openFileDialog.FileName));
						}
					}
				}
			}
		}
	}
}
