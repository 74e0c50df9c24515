/*
 * Runs Form1 on the test thread against a target process reached through COM1 or COM2, and checks
 * the list box, the controls and the target's report. The tests cover start-up defaults, a
 * download with XON/XOFF pauses, target error reports, a reset mid-download, switching ports and
 * settings saved on close. Each test drives the form by setting control values directly and waits
 * with Until, which pumps the form's messages while polling the list.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LoadX.Tests
{
	/// <summary>
	/// Form1 as Main creates it, with the target stand-in at the far end of the COM port.
	/// </summary>
	public class FormTests
	{
		private const string DefaultFile = @"C:\Program Files\Zaltevo\Host SW\I151SX-PCIF.mot";		// the file list's entry at a first start

		public FormTests()
		{
			// xUnit builds a new instance per test, so this runs before every test; File.Delete
			// does nothing when the file is missing.
			File.Delete(Application.UserAppDataPath + "\\LoadX.bin");		// a first start
			// Any control touched from a thread other than the form's then throws instead of
			// passing silently.
			Control.CheckForIllegalCrossThreadCalls = true;		// as .NET does under a debugger
		}

		[Fact]
		public void Start_ShowsTheDefaultsAndWhatTheTargetSends()
		{
			using (Board board = new Board("COM1"))
			using (Form1 form = Start())
			{
				Assert.Equal("Download of System X Software", form.Text);
				Assert.Equal(DefaultFile, Get<ComboBox>(form, "comboBox_File").Text);
				Assert.Equal("COM 1", Get<ComboBox>(form, "comboBox_COMPort").Text);
				board.Reset();
				string[] lines = Until(form, l => l.Contains("- Stop"));
				Assert.StartsWith("< Calc checksum", lines[0]);
				Assert.Equal("- Target reset !!", lines[1]);
				Assert.Contains("- DOWNLOAD found", lines);
				Assert.Contains(lines, l => l.StartsWith("- Error file open: "));	// no such file here
			}
		}

		[Fact]
		public void Download_SendsTheFileWithFlowControl()
		{
			using (Board board = new Board("COM1"))
			using (Form1 form = Start())
			{
				string file = MotFile("download.mot", Board.SRecords(128));
				Get<ComboBox>(form, "comboBox_File").Text = file;
				board.Reset();
				// Also waiting for button1 to be enabled lets the later checks see the controls
				// after the form has finished stopping.
				string[] lines = Until(form, l => l.Contains("- Stop") && Get<Button>(form, "button1").Enabled);
				// 128 data records plus header and end record give 130, and 128 × 32 gives 4096
				// bytes.
				Assert.Equal("type=MOT records=130 bytes=4096", board.Report());
				Assert.Contains("> MOT", lines);
				Assert.Contains("- XOff", lines);
				Assert.Contains("- XOn", lines);
				string end = lines[lines.Length - 2];
				Assert.StartsWith("- End of file, Download time= ", end);
				// Split on spaces, "- End of file, Download time= X" has the time at index 6.
				double seconds = double.Parse(end.Split(' ')[6], CultureInfo.InvariantCulture);
				// The file is 18 + 128 × 76 + 12 = 9758 bytes, so the bound is 9758 × 10 / 38400 +
				// 0.25 ≈ 2.79 s; a transfer that XOff never paused would come in under it.
				Assert.True(seconds > new FileInfo(file).Length * 10 / 38400.0 + 0.25, "XOff paused nothing: " + end);
				Assert.Equal("- Stop", lines[lines.Length - 1]);
				Assert.Equal(1000, Get<ProgressBar>(form, "progressBar1").Value);
				Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), Get<ListBox>(form, "listBox").BackColor.ToArgb());
				Assert.True(Get<ComboBox>(form, "comboBox_COMPort").Enabled && Get<ComboBox>(form, "comboBox_File").Enabled);
			}
		}

		[Theory]
		[InlineData(false, 0, "- Error 21 64", "<Checksum error>")]
		[InlineData(true, 0, "- Error 21 2", "<Startheader missing>")]
		[InlineData(false, 50, "- Error 64 64", "<Checksum error>")]		// NAK and flag in two reads
		public void TargetsErrorReport_IsShownAndStopsTheDownload(bool noHeader, int flagLag, string error, string flag)
		{
			// Without a header, the first line (the S0 record) is cut off. Otherwise record 3
			// starts S1 23 0060 with first data byte i + j = 3; changing that 03 to FF leaves the
			// record's checksum stale, so the target sees a checksum error.
			string records = Board.SRecords(8);
			if (noHeader)
				records = records.Substring(records.IndexOf('\n') + 1);
			else
				records = records.Replace("S123006003", "S1230060FF");	// a data byte, not its checksum
			using (Board board = new Board("COM1", flagLag))
			using (Form1 form = Start())
			{
				Get<ComboBox>(form, "comboBox_File").Text = MotFile("error.mot", records);
				board.Reset();
				string[] lines = Until(form, l => l.Contains("- Stop"));
				Assert.EndsWith(noHeader ? "error=0x02" : "error=0x40", board.Report());
				int i = Array.IndexOf(lines, error);
				Assert.Equal(new[] { error, flag, "- Error", "- Stop" }, lines.Skip(i));
				Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Get<ListBox>(form, "listBox").BackColor.ToArgb());
			}
		}

		[Fact]
		public void ResetDuringDownload_IsAnErrorAndTheFileStartsAgain()
		{
			using (Board board = new Board("COM1"))
			using (Form1 form = Start())
			{
				Get<ComboBox>(form, "comboBox_File").Text = MotFile("reset.mot", Board.SRecords(64));
				board.Reset();
				// The second Reset comes once XOn shows the download under way, so the target
				// restarts in the middle of the file.
				Until(form, l => l.Contains("- XOn"));
				board.Reset();
				string[] lines = Until(form, l => l.Last() == "- Stop" && l.Any(s => s.StartsWith("- End of file")));
				// The report covers the restarted file in full: 64 + 2 records and 64 × 32 bytes.
				Assert.Equal("type=MOT records=66 bytes=2048", board.Report());
				int reset = Array.LastIndexOf(lines, "- Target reset !!");
				// From the last reset note on, the first two Error or Stop lines must be Error and
				// then Stop, so the interrupted transfer is reported as an error.
				Assert.Equal(new[] { "- Error", "- Stop" }, lines.Skip(reset).Where(l => l == "- Error" || l == "- Stop").Take(2));
			}
		}

		[Fact]
		public void ChoosingComPort_ReopensThePortThere()
		{
			// COM1 points at a path that cannot exist, so the form's first open fails while COM2
			// has a live target.
			Environment.SetEnvironmentVariable("COM1", "/nonexistent");
			using (Board board2 = new Board("COM2"))
			using (Form1 form = Start())
			{
				Assert.Equal("- Unable to open com port", Until(form, l => l.Length > 0)[0]);	// and it starts all the same
				ComboBox port = Get<ComboBox>(form, "comboBox_COMPort");
				port.SelectedIndex = 1;
				// Setting SelectedIndex from code does not raise SelectionChangeCommitted, which
				// only a user's choice does, so the protected handler is called through
				// reflection.
				typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(port, new object[] { EventArgs.Empty });
				Get<ComboBox>(form, "comboBox_File").Text = MotFile("com2.mot", Board.SRecords(2));
				board2.Reset();
				Assert.StartsWith("< Calc checksum", Until(form, l => l.Contains("- Stop"))[1]);
				Assert.Equal("type=MOT records=4 bytes=64", board2.Report());
			}
		}

		[Fact]
		public void Close_SavesFilesAndPortForTheNextStart()
		{
			string file = MotFile("saved.mot", "");
			using (Board board1 = new Board("COM1"))
			using (Board board2 = new Board("COM2"))
			{
				using (Form1 form = Start())
				{
					ComboBox files = Get<ComboBox>(form, "comboBox_File");
					files.SelectedIndex = files.Items.Add(file);
					Get<ComboBox>(form, "comboBox_COMPort").SelectedIndex = 1;
					form.Close();
				}
				using (Form1 form = Start())
				{
					ComboBox files = Get<ComboBox>(form, "comboBox_File");
					// The default entry stays first even though the added file was the one
					// selected.
					Assert.Equal(new[] { DefaultFile, file }, files.Items.Cast<string>());
					Assert.Equal(file, files.Text);
					Assert.Equal("COM 2", Get<ComboBox>(form, "comboBox_COMPort").Text);
				}
			}
		}

		/// <summary>
		/// Form1 shown on this thread, as Main's Application.Run shows it; Until runs its messages.
		/// </summary>
		private static Form1 Start()
		{
			Form1 form = new Form1();
			form.Show();
			return form;
		}

		private static T Get<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls[name];
		}

		private static string MotFile(string name, string records)
		{
			string path = Path.Combine(Path.GetTempPath(), name);
			File.WriteAllText(path, records);
			return path;
		}

		/// <summary>
		/// The list's lines once they show what is awaited.
		/// </summary>
		private static string[] Until(Form form, Func<string[], bool> done)
		{
			ListBox list = Get<ListBox>(form, "listBox");
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < 20000)
			{
				// The form lives on this thread, so its messages, including whatever updates the
				// list, only run here.
				Application.DoEvents();
				string[] lines = list.Items.Cast<object>().Select(o => o.ToString()).ToArray();
				if (done(lines))
					return lines;
				Thread.Sleep(10);
			}
			// Assert.Fail throws, so the return below is never reached.
			Assert.Fail("the list lacks what was awaited: " + string.Join(" | ", list.Items.Cast<object>()));
			return null;
		}
	}
}
