/*
 * Drives serial pole displays from a small dialog: each button first rescans the serial ports into
 * COMList, then opens, writes to and closes the single serialPort1 once per listed port. Button1
 * hands a longer test to backgroundWorker1: a text line, a pause, then three rounds of a filled
 * pattern followed by a clear, ending in bkfin, which writes a finish line and re-enables the
 * buttons. Button2 sends the text box contents, clearing each display only on its first send since
 * the last test; button3 clears every display and closes the form. All byte buffers are built in
 * Form1_Load, which must run before any button handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.IO.Ports;

namespace HPVFDtest
{
	public partial class Form1 : Form
	{
		public Form1()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// components holds serialPort1, since the port was constructed with the container, so
		/// disposing components also disposes the port.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.components != null)
				{
					this.components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new Container();
			this.button1 = new Button();
			this.button2 = new Button();
			this.textBox1 = new TextBox();
			this.button3 = new Button();
			this.serialPort1 = new SerialPort(this.components);
			this.backgroundWorker1 = new BackgroundWorker();
			this.SuspendLayout();
			this.button1.Font = new Font("Arial", 10.2f, FontStyle.Regular, GraphicsUnit.Point, 136);
			this.button1.Location = new Point(22, 20);
			this.button1.Name = "button1";
			this.button1.Size = new Size(123, 65);
			this.button1.TabIndex = 0;
			this.button1.Text = "Display Point Test";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new EventHandler(this.button1_Click);
			this.button2.Font = new Font("Arial", 10.2f, FontStyle.Regular, GraphicsUnit.Point, 136);
			this.button2.Location = new Point(151, 20);
			this.button2.Name = "button2";
			this.button2.Size = new Size(123, 65);
			this.button2.TabIndex = 1;
			this.button2.Text = "Display text";
			this.button2.UseVisualStyleBackColor = true;
			this.button2.Click += new EventHandler(this.button2_Click);
			this.textBox1.Font = new Font("新細明體", 13.8f, FontStyle.Regular, GraphicsUnit.Point, 136);
			this.textBox1.Location = new Point(22, 103);
			this.textBox1.MaxLength = 40;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new Size(254, 30);
			this.textBox1.TabIndex = 2;
			this.button3.Font = new Font("Arial", 10.2f, FontStyle.Regular, GraphicsUnit.Point, 136);
			this.button3.Location = new Point(46, 151);
			this.button3.Name = "button3";
			this.button3.Size = new Size(189, 54);
			this.button3.TabIndex = 3;
			this.button3.Text = "Exit";
			this.button3.UseVisualStyleBackColor = true;
			this.button3.Click += new EventHandler(this.button3_Click);
			this.serialPort1.WriteTimeout = 5000;
			this.backgroundWorker1.DoWork += new DoWorkEventHandler(this.bkdo);
			this.backgroundWorker1.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bkfin);
			this.AutoScaleDimensions = new SizeF(96f, 96f);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.AutoSize = true;
			this.ClientSize = new Size(293, 226);
			this.ControlBox = false;
			this.Controls.Add(this.button3);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Font = new Font("Arial", 10.2f, FontStyle.Regular, GraphicsUnit.Point, 136);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Form1";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "IXVEVO Pole Display Test v2.0.0.9";
			this.Load += new EventHandler(this.Form1_Load);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void button1_Click(object sender, EventArgs e)
		{
			// btn1click stays true until bkfin resets it, so a second click while the worker runs
			// is ignored instead of calling RunWorkerAsync on a busy worker, which throws
			// InvalidOperationException.
			if (!this.btn1click)
			{
				// Buttons 2 and 3 share serialPort1 with the worker, so they stay disabled until
				// bkfin re-enables them.
				this.button2.Enabled = false;
				this.button3.Enabled = false;
				this.scanPort();
				this.backgroundWorker1.RunWorkerAsync();
				this.btn1click = true;
			}
		}

		private void Form1_Load(object sender, EventArgs e)
		{
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.checkreturn = true;
			this.portcount = 0;
			this.btn1click = false;
			this.btn2click = false;
			// Displaybtn and COMList both have 255 slots, and bkfin and button2_Click index
			// Displaybtn by COMList.Length, so the two sizes must stay equal.
			this.Displaybtn = new int[255];
			this.Displaybtn[0] = 0;
			this.clearbuff = new byte[2];
			this.writebuff = new byte[127];
			this.LDwritebuff1 = new byte[2];
			this.LDwritebuff2 = new byte[8];
			this.LDwritebuff3 = new byte[1];
			this.origbuff = new byte[]
			{
				27,
				116,
				0
			};
			this.clearbuff[0] = 27;
			this.clearbuff[1] = 64;
			this.COMList = new string[255];
			this.displaytype = new int[255];
			// Only the first 40 of writebuff's 127 bytes are filled; bkdo writes its first 8 bytes
			// five times, 40 bytes in all.
			int i = 0;
			do
			{
				this.writebuff[i] = 219;
				i++;
			}
			while (i < 40);
			this.LDwritebuff1[0] = 28;
			this.LDwritebuff1[1] = 55;
			this.LDwritebuff3[0] = 13;
			// bkdo sends these 8 bytes 160 times, 1280 bytes in all, between LDwritebuff1 and
			// LDwritebuff3.
			int j = 0;
			do
			{
				this.LDwritebuff2[j] = 255;
				j++;
			}
			while (j < 8);
		}

		private void button2_Click(object sender, EventArgs e)
		{
			if (!this.btn2click)
			{
				this.btn2click = true;
				this.scanPort();
				for (int i = 0; i < this.COMList.Length; i++)
				{
					// Displaybtn[i] stays 0 until this port's first successful clear here, so
					// later clicks send only the text; bkfin sets every flag back to 0.
					if (this.Displaybtn[i] == 0)
					{
						if (string.IsNullOrEmpty(this.COMList[i]))
						{
							continue;
						}
						try
						{
							this.serialPort1.PortName = this.COMList[i];
							this.serialPort1.Open();
							this.serialPort1.Write(this.clearbuff, 0, 2);
							this.serialPort1.Close();
							this.btn2click = false;
						}
						catch (Exception ex) when (ex is IOException || ex is TimeoutException)
						{
							this.serialPort1.Close();
							this.btn2click = false;
							// An IOException or a write timeout stops the remaining ports. The port is
							// closed and btn2click reset, so the button can be used again.
							break;
						}
						this.Displaybtn[i] = 1;
					}
					try
					{
						if (!string.IsNullOrEmpty(this.COMList[i]))
						{
							this.serialPort1.PortName = this.COMList[i];
							this.serialPort1.Open();
							// Write(string) encodes with the port's Encoding; the text box limits
							// the text to 40 characters.
							this.serialPort1.Write(this.textBox1.Text);
							this.serialPort1.Close();
							this.btn2click = false;
						}
					}
					catch (Exception ex) when (ex is IOException || ex is TimeoutException)
					{
						this.serialPort1.Close();
						this.btn2click = false;
						break;
					}
				}
			}
		}

		private void button3_Click(object sender, EventArgs e)
		{
			this.scanPort();
			for (int i = 0; i < this.COMList.Length; i++)
			{
				// The try sits inside the loop, so a failing port is closed and the remaining
				// ports are still cleared before the form closes.
				try
				{
					if (!string.IsNullOrEmpty(this.COMList[i]))
					{
						this.serialPort1.PortName = this.COMList[i];
						this.serialPort1.Open();
						this.serialPort1.Write(this.clearbuff, 0, 2);
						this.serialPort1.Write(this.origbuff, 0, 3);
						this.serialPort1.Close();
					}
				}
				catch (Exception ex) when (ex is IOException || ex is TimeoutException)
				{
					this.serialPort1.Close();
				}
			}
			this.Close();
		}

		/// <summary>
		/// Lists the serial ports in COMList from index 0 and clears the entries after them, so a
		/// display unplugged since the last scan is no longer written to.
		/// </summary>
		private void scanPort()
		{
			this.comname = SerialPort.GetPortNames();
			this.portcount = this.comname.Length;
			// If more than 255 ports are reported, only the first 255 are kept.
			for (int i = 0; i < this.COMList.Length; i++)
			{
				this.COMList[i] = ((i < this.portcount) ? this.comname[i] : null);
			}
		}

		/// <summary>
		/// Runs on the worker thread and uses serialPort1 and COMList without locking; the disabled
		/// buttons keep the UI handlers off them meanwhile. An IOException shows a message, sets
		/// checkreturn false and ends the test early; any other exception, such as a
		/// TimeoutException, is not caught and reaches bkfin as e.Error.
		/// </summary>
		private void bkdo(object sender, DoWorkEventArgs e)
		{
			try
			{
				for (int i = 0; i < this.COMList.Length; i++)
				{
					if (!string.IsNullOrEmpty(this.COMList[i]))
					{
						this.serialPort1.PortName = this.COMList[i];
						this.serialPort1.Open();
						this.serialPort1.Write(this.clearbuff, 0, 2);
						this.serialPort1.Write(this.origbuff, 0, 3);
						this.serialPort1.Write("Display Point Test");
						this.serialPort1.Close();
					}
				}
			}
			catch (IOException)
			{
				MessageBox.Show("Device connect error");
				this.checkreturn = false;
				return;
			}
			// Spins until Module1.clock has advanced more than 1500 past this mark, holding the
			// text on the displays; the wait blocks only the worker thread.
			double textShown = Module1.clock();
			while (Module1.clock() - textShown <= 1500.0)
			{
			}
			for (int j = 0; j < this.COMList.Length; j++)
			{
				if (!string.IsNullOrEmpty(this.COMList[j]))
				{
					try
					{
						this.serialPort1.PortName = this.COMList[j];
						this.serialPort1.Open();
						this.serialPort1.Write(this.clearbuff, 0, 2);
						this.serialPort1.Write(this.origbuff, 0, 3);
						this.serialPort1.Close();
					}
					catch (IOException)
					{
						MessageBox.Show("Device connect error");
						this.checkreturn = false;
						return;
					}
				}
			}
			// Three rounds of show pattern, hold, clear, hold. Only COMList indices 0 to 4 get the
			// pattern: index 1 gets LDwritebuff1, the 1280 fill bytes and LDwritebuff3, and every
			// other listed port gets five 8-byte blocks of writebuff and then endbuff.
			for (int k = 0; k < 3; k++)
			{
				try
				{
					for (int l = 0; l < 5; l++)
					{
						if (!string.IsNullOrEmpty(this.COMList[l]))
						{
							this.serialPort1.PortName = this.COMList[l];
							if (l == 1)
							{
								this.serialPort1.Open();
								if (this.serialPort1.IsOpen)
								{
									this.serialPort1.Write(this.LDwritebuff1, 0, 2);
								}
								for (int m = 0; m < 160; m++)
								{
									if (this.serialPort1.IsOpen)
									{
										this.serialPort1.Write(this.LDwritebuff2, 0, 8);
									}
								}
								if (this.serialPort1.IsOpen)
								{
									this.serialPort1.Write(this.LDwritebuff3, 0, 1);
								}
								this.serialPort1.Close();
							}
							else
							{
								byte[] endbuff = new byte[2];
								endbuff[0] = 31;
								this.serialPort1.Open();
								for (int n = 0; n < 5; n++)
								{
									this.serialPort1.Write(this.writebuff, 0, 8);
								}
								this.serialPort1.Write(endbuff, 0, 2);
								this.serialPort1.Close();
							}
						}
					}
				}
				catch (IOException)
				{
					MessageBox.Show("Device connect error");
					this.checkreturn = false;
					// Leaving the round loop here skips the hold and any remaining rounds, so bkdo
					// returns at once.
					break;
				}
				double dotsShown = Module1.clock();
				while (Module1.clock() - dotsShown <= 2000.0)
				{
				}
				try
				{
					for (int i = 0; i < this.COMList.Length; i++)
					{
						if (!string.IsNullOrEmpty(this.COMList[i]))
						{
							this.serialPort1.PortName = this.COMList[i];
							this.serialPort1.Open();
							this.serialPort1.Write(this.clearbuff, 0, 2);
							this.serialPort1.Write(this.origbuff, 0, 3);
							this.serialPort1.Close();
						}
					}
				}
				catch (IOException)
				{
					MessageBox.Show("Device connect error");
					this.checkreturn = false;
					break;
				}
				double dotsCleared = Module1.clock();
				while (Module1.clock() - dotsCleared <= 1000.0)
				{
				}
			}
		}

		/// <summary>
		/// Runs after the worker ends. When checkreturn is false, the worker has already reported
		/// an IOException; when e.Error is set, another exception ended it. Either way only the port
		/// is closed here.
		/// </summary>
		private void bkfin(object sender, RunWorkerCompletedEventArgs e)
		{
			// The finish line goes out only after a test that ran to the end with no caught or
			// uncaught error.
			if (this.checkreturn && e.Error == null)
			{
				for (int i = 0; i < this.COMList.Length; i++)
				{
					if (!string.IsNullOrEmpty(this.COMList[i]))
					{
						try
						{
							this.serialPort1.PortName = this.COMList[i];
							this.serialPort1.Open();
							this.serialPort1.Write(this.clearbuff, 0, 2);
							this.serialPort1.Write(this.origbuff, 0, 3);
							this.serialPort1.Write("                               Finish...");
							this.serialPort1.Close();
						}
						catch (Exception ex) when (ex is IOException || ex is TimeoutException)
						{
							if (this.serialPort1.IsOpen)
							{
								this.serialPort1.Close();
							}
						}
					}
				}
			}
			else
			{
				try
				{
					if (this.serialPort1.IsOpen)
					{
						this.serialPort1.Close();
					}
				}
				catch (IOException)
				{
				}
			}

			// Resetting Displaybtn makes the next button2 click clear each display again before
			// writing its text.
			for (int j = 0; j < this.COMList.Length; j++)
			{
				this.Displaybtn[j] = 0;
			}
			// checkreturn and btn1click are reset so that button1 can start another test.
			this.checkreturn = true;
			this.button2.Enabled = true;
			this.button3.Enabled = true;
			this.btn1click = false;
		}

		private IContainer components;

		private Button button1;

		private Button button2;

		private TextBox textBox1;

		private Button button3;

		private SerialPort serialPort1;

		private string[] COMList;

		private string[] comname;

		private byte[] clearbuff;

		private int[] realcount;

		private byte[] writebuff;

		private byte[] LDwritebuff1;

		private byte[] LDwritebuff2;

		private byte[] LDwritebuff3;

		private byte[] origbuff;

		private int[] displaytype;

		private int portcount;

		private bool btn1click;

		private bool btn2click;

		private bool checkreturn;

		public string Ld960com;

        public string Ld220com;

		private BackgroundWorker backgroundWorker1;

        private int[] Displaybtn;
	}
}
