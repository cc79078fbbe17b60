using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HPVFDtest.Tests
{
	/// <summary>
	/// Drives the real Form1 against the stand-in displays of stubs/pole-displays, and reads what
	/// each display received from its file in POLE_DISPLAYS_DIR.
	/// </summary>
	public class Form1Tests
	{
		private static readonly byte[] Clear = { 27, 64 };

		private static readonly byte[] Reset = { 27, 64, 27, 116, 0 };

		private const string BadPort = "/dev/ttyUSB9";

		private const string Finish = "                               Finish...";

		private readonly string directory = Environment.GetEnvironmentVariable("POLE_DISPLAYS_DIR");

		private readonly string[] displays;

		private readonly long[] marks;

		public Form1Tests()
		{
			if (string.IsNullOrEmpty(this.directory))
			{
				throw new InvalidOperationException("Run the tests through stubs/pole-displays: on the real /dev they would write to this machine's serial ports and console.");
			}
			this.displays = SerialPort.GetPortNames();
			this.marks = this.displays.Select(port => new FileInfo(this.FileOf(port)).Length).ToArray();
		}

		[Fact]
		public void DisplayTextClearsEachDisplayOnceThenSendsTheText()
		{
			using (Form1 form = Form1Tests.Open())
			{
				form.Controls["textBox1"].Text = "Hello";
				Form1Tests.Click(form, "button2");
				form.Controls["textBox1"].Text = "World";
				Form1Tests.Click(form, "button2");
			}
			for (int i = 0; i < this.displays.Length; i++)
			{
				Assert.Equal(Form1Tests.Bytes(Clear, "Hello", "World"), this.Received(i));
			}
		}

		[Fact]
		public void PointTestSendsTextDotsAndFinishWhileTheOtherButtonsWait()
		{
			using (Form1 form = Form1Tests.Open())
			{
				form.Controls["textBox1"].Text = "Before";
				Form1Tests.Click(form, "button2");
				Form1Tests.Click(form, "button1");
				Assert.False(form.Controls["button2"].Enabled);
				Assert.False(form.Controls["button3"].Enabled);
				Form1Tests.WaitForTheButtons(form);
				form.Controls["textBox1"].Text = "Again";
				Form1Tests.Click(form, "button2");
			}
			for (int i = 0; i < this.displays.Length; i++)
			{
				Assert.Equal(Form1Tests.Bytes(Clear, "Before", Form1Tests.PointTest(i), Reset, Finish, Clear, "Again"), this.Received(i));
			}
		}

		[Fact]
		public void ExitResetsEveryDisplayAndCloses()
		{
			Form1 form = Form1Tests.Open();
			Form1Tests.Click(form, "button3");
			Application.DoEvents();
			Assert.True(form.IsDisposed);
			for (int i = 0; i < this.displays.Length; i++)
			{
				Assert.Equal(Reset, this.Received(i));
			}
		}

		[Fact]
		public void APortThatCannotOpenStopsDisplayTextButNotExit()
		{
			File.WriteAllBytes(BadPort, new byte[0]);
			try
			{
				int bad = Array.IndexOf(SerialPort.GetPortNames(), BadPort);
				Form1 form = Form1Tests.Open();
				form.Controls["textBox1"].Text = "Lost";
				Form1Tests.Click(form, "button2");
				File.Delete(BadPort);
				form.Controls["textBox1"].Text = "Back";
				Form1Tests.Click(form, "button2");
				File.WriteAllBytes(BadPort, new byte[0]);
				Form1Tests.Click(form, "button3");
				Application.DoEvents();
				Assert.True(form.IsDisposed);
				for (int i = 0; i < this.displays.Length; i++)
				{
					Assert.Equal((i < bad) ? Form1Tests.Bytes(Clear, "Lost", "Back", Reset) : Form1Tests.Bytes(Clear, "Back", Reset), this.Received(i));
				}
			}
			finally
			{
				File.Delete(BadPort);
			}
		}

		/// <summary>
		/// A display that holds its output, as one does with its flow stopped: every write to it
		/// times out, and each job must go on to the other displays and free the port for later.
		/// </summary>
		[Fact]
		public void AStalledDisplayTimesOutWithoutHoldingItsPortOrTheButtons()
		{
			int stalled = Form1Tests.open(this.displays[0], 0x102);
			try
			{
				Form1 form = Form1Tests.Open();
				Form1Tests.Click(form, "button1");
				DateTime limit = DateTime.Now.AddSeconds(60);
				while (new FileInfo(this.FileOf(this.displays[0])).Length < this.marks[0] + Form1Tests.PointTest(0).Length && DateTime.Now < limit)
				{
					Thread.Sleep(10);
				}
				// The worker is done with the displays, and bkfin waits for the messages below: its
				// finish text times out, then the worker's first write, then the clear, the text and
				// the exit's reset, each on the stalled display.
				Form1Tests.tcflow(stalled, 0);
				Form1Tests.WaitForTheButtons(form);
				Form1Tests.Click(form, "button1");
				Form1Tests.WaitForTheButtons(form);
				form.Controls["textBox1"].Text = "Lost";
				Form1Tests.Click(form, "button2");
				Form1Tests.tcflow(stalled, 1);
				form.Controls["textBox1"].Text = "Again";
				Form1Tests.Click(form, "button2");
				Form1Tests.tcflow(stalled, 0);
				Form1Tests.Click(form, "button2");
				Form1Tests.Click(form, "button3");
				Application.DoEvents();
				Assert.True(form.IsDisposed);
			}
			finally
			{
				Form1Tests.tcflow(stalled, 1);
				Form1Tests.close(stalled);
			}
			Assert.Equal(Form1Tests.Bytes(Form1Tests.PointTest(0), Clear, "Again"), this.Received(0));
			for (int i = 1; i < this.displays.Length; i++)
			{
				Assert.Equal(Form1Tests.Bytes(Form1Tests.PointTest(i), Reset, Finish, Clear, "Again", Reset), this.Received(i));
			}
		}

		// open(path, O_RDWR | O_NOCTTY), and tcflow(fd, TCOOFF = 0 or TCOON = 1): the display's
		// output is stopped or started for every file that has it open.
		[DllImport("libc")]
		private static extern int open(string path, int flags);

		[DllImport("libc")]
		private static extern int tcflow(int fd, int action);

		[DllImport("libc")]
		private static extern int close(int fd);

		private static void WaitForTheButtons(Form1 form)
		{
			DateTime limit = DateTime.Now.AddSeconds(60);
			while (!form.Controls["button2"].Enabled && DateTime.Now < limit)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			Assert.True(form.Controls["button2"].Enabled);
			Assert.True(form.Controls["button3"].Enabled);
		}

		/// <summary>
		/// What the point test's worker sends to the display at COMList position index.
		/// </summary>
		private static byte[] PointTest(int index)
		{
			byte[] dots = (index == 1)
				? Form1Tests.Bytes(new byte[] { 28, 55 }, Enumerable.Repeat((byte)255, 1280).ToArray(), new byte[] { 13 })
				: Form1Tests.Bytes(Enumerable.Repeat((byte)219, 40).ToArray(), new byte[] { 31, 0 });
			byte[] cycle = Form1Tests.Bytes(dots, Reset);
			return Form1Tests.Bytes(Reset, "Display Point Test", Reset, cycle, cycle, cycle);
		}

		private static Form1 Open()
		{
			Form1 form = new Form1();
			form.Show();
			return form;
		}

		private static void Click(Form1 form, string name)
		{
			((Button)form.Controls[name]).PerformClick();
		}

		private static byte[] Bytes(params object[] parts)
		{
			return parts.SelectMany(part => (part as byte[]) ?? Encoding.ASCII.GetBytes((string)part)).ToArray();
		}

		private string FileOf(string port)
		{
			return Path.Combine(this.directory, Path.GetFileName(port));
		}

		/// <summary>
		/// What the display got since the test began, once its file has stopped growing.
		/// </summary>
		private byte[] Received(int index)
		{
			string file = this.FileOf(this.displays[index]);
			long size = -1;
			while (size != new FileInfo(file).Length)
			{
				size = new FileInfo(file).Length;
				Thread.Sleep(300);
			}
			return File.ReadAllBytes(file).Skip((int)this.marks[index]).ToArray();
		}
	}
}
