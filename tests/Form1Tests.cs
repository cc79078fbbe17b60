using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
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
				DateTime limit = DateTime.Now.AddSeconds(60);
				while (!form.Controls["button2"].Enabled && DateTime.Now < limit)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.True(form.Controls["button2"].Enabled);
				Assert.True(form.Controls["button3"].Enabled);
				form.Controls["textBox1"].Text = "Again";
				Form1Tests.Click(form, "button2");
			}
			for (int i = 0; i < this.displays.Length; i++)
			{
				byte[] dots = (i == 1)
					? Form1Tests.Bytes(new byte[] { 28, 55 }, Enumerable.Repeat((byte)255, 1280).ToArray(), new byte[] { 13 })
					: Form1Tests.Bytes(Enumerable.Repeat((byte)219, 40).ToArray(), new byte[] { 31, 0 });
				byte[] cycle = Form1Tests.Bytes(dots, Reset);
				byte[] expected = Form1Tests.Bytes(Clear, "Before", Reset, "Display Point Test", Reset, cycle, cycle, cycle, Reset, "                               Finish...", Clear, "Again");
				Assert.Equal(expected, this.Received(i));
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
