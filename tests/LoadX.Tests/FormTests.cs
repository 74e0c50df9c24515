using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
		public FormTests()
		{
			File.Delete(Application.UserAppDataPath + "\\LoadX.bin");		// a first start
		}

		[Fact]
		public void Start_ShowsTheDefaultsAndWhatTheTargetSends()
		{
			using (Board board = new Board("COM1"))
			using (Form1 form = new Form1())
			{
				Assert.Equal("Download of System X Software", form.Text);
				Assert.Equal(@"C:\Program Files\Zaltevo\Host SW\I151SX-PCIF.mot", Get<ComboBox>(form, "comboBox_File").Text);
				Assert.Equal("COM 1", Get<ComboBox>(form, "comboBox_COMPort").Text);
				board.Reset();
				string[] lines = Until(form, l => l.Contains("- Stop"));
				Assert.StartsWith("< Calc checksum", lines[0]);
				Assert.Equal("- Target reset !!", lines[1]);
				Assert.Contains("- DOWNLOAD found", lines);
				Assert.Contains(lines, l => l.StartsWith("- Error file open: "));	// no such file here
			}
		}

		private static T Get<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls[name];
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
				try
				{
					string[] lines = list.Items.Cast<object>().Select(o => o.ToString()).ToArray();
					if (done(lines))
						return lines;
				}
				catch (Exception)		// the read thread added a line meanwhile
				{
				}
				Thread.Sleep(10);
			}
			Assert.Fail("the list lacks what was awaited: " + string.Join(" | ", list.Items.Cast<object>()));
			return null;
		}
	}
}
