/*
 * Exercises CRS232 as an outside caller would, against a target process whose first output line a
 * Board stores in the COMn variable matching the number later given to Open. It covers a full
 * open, read, write and close round, XON/XOFF with a read timeout, the DCB and timeout structures
 * passed through ConfigDialog, and the exception messages callers catch.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using RS232;
using Xunit;

namespace LoadX.Tests
{
	/// <summary>
	/// CRS232 for other callers, through the kernel32 stand-in.
	/// </summary>
	public class CRS232Tests
	{
		[Fact]
		public async Task OpenWriteReadClose()
		{
			using (Board board = new Board("COM3"))
			{
				CRS232 io = new CRS232();
				io.Open(3, CRS232.DataBaudRates.CBR_9600, 8, CRS232.DataParitys.EVENPARITY, CRS232.DataStopBits.ONESTOPBIT);
				Assert.True(io.IsOpen);
				board.Reset();
				byte[] bytes = new byte[25];
				// 25 bytes is exactly "Calc checksum\r\n" (15) plus "DOWNLOAD\r\n" (10); running
				// the read on the pool lets the 20 s WhenAny fail the test instead of hanging it.
				Task<int> read = Task.Run(() => io.Read(bytes, bytes.Length));	// no timeouts: waits for all
				Assert.Same(read, await Task.WhenAny(read, Task.Delay(20000)));
				Assert.Equal("Calc checksum\r\nDOWNLOAD\r\n", Encoding.ASCII.GetString(bytes, 0, await read));
				// Header, two data records and end record give records=4, and 2 × 32 data bytes
				// give bytes=64.
				io.Write("MOT" + Board.SRecords(2));
				Assert.Equal("type=MOT records=4 bytes=64", board.Report());
				io.Close();
				Assert.False(io.IsOpen);
			}
		}

		[Fact]
		public void XonXoffAndTimeouts_OnAnOpenPort()
		{
			using (Board board = new Board("COM3"))
			{
				CRS232 io = new CRS232();
				io.Open(3, CRS232.DataBaudRates.CBR_38400, 8, CRS232.DataParitys.NOPARITY, CRS232.DataStopBits.ONESTOPBIT);
				io.XonXoff(true, true);
				// The board is never reset, so the line stays silent and only the timeout of 200
				// can end the read, with zero bytes.
				io.Timeouts(0, 0, 200, 0, 0);
				Stopwatch watch = Stopwatch.StartNew();
				Assert.Equal(0, io.Read(new byte[10], 10));
				Assert.InRange(watch.ElapsedMilliseconds, 150, 5000);
				io.Close();
			}
		}

		[Fact]
		public void ConfigDialog_HandsTheSettingsBack()
		{
			CRS232.DCB dcb = new CRS232.DCB();
			dcb.BaudRate = 19200;
			dcb.ByteSize = 7;
			dcb.Parity = CRS232.DCB.EVENPARITY;
			dcb.fOutX = true;
			dcb.fDtrControl = CRS232.DCB.DTR_CONTROL_ENABLE;
			dcb.fRtsControl = CRS232.DCB.RTS_CONTROL_TOGGLE;
			CRS232.COMMTIMEOUTS cto = new CRS232.COMMTIMEOUTS();
			Assert.True(new CRS232().ConfigDialog(1, IntPtr.Zero, ref dcb, ref cto));
			Assert.Equal(19200, dcb.BaudRate);
			Assert.Equal(7, (int)dcb.ByteSize);
			Assert.Equal(CRS232.DCB.EVENPARITY, (int)dcb.Parity);
			Assert.True(dcb.fOutX);
			Assert.Equal(CRS232.DCB.DTR_CONTROL_ENABLE, (int)dcb.fDtrControl);
			Assert.Equal(CRS232.DCB.RTS_CONTROL_TOGGLE, (int)dcb.fRtsControl);
		}

		[Fact]
		public void Errors_ThatCallersCatch()
		{
			// These objects were never opened, so Write and Read fail the open check and XonXoff
			// fails reading the port state.
			Assert.Equal("Com port not open", Assert.Throws<Exception>(() => new CRS232().Write("S9")).Message);
			Assert.Equal("Com port not open", Assert.Throws<Exception>(() => new CRS232().Read(new byte[1], 1)).Message);
			Assert.Equal("Unable to GetCommState", Assert.Throws<Exception>(() => new CRS232().XonXoff(true, true)).Message);
			// The open fails on this path; the Board below then points COM4 at a target that
			// refuses 14400 baud.
			Environment.SetEnvironmentVariable("COM4", "/nonexistent");
			Assert.Equal("Unable to open com port", Assert.Throws<Exception>(() => Open(4, CRS232.DataBaudRates.CBR_9600)).Message);
			using (Board board = new Board("COM4"))
				Assert.Equal("Unable to SetCommState", Assert.Throws<Exception>(() => Open(4, CRS232.DataBaudRates.CBR_14400)).Message);
		}

		/// <summary>
		/// Close in finally must not throw after a failed Open, or its exception would replace the
		/// one the caller asserts on.
		/// </summary>
		private static void Open(uint port, CRS232.DataBaudRates baud)
		{
			CRS232 io = new CRS232();
			try
			{
				io.Open(port, baud, 8, CRS232.DataParitys.NOPARITY, CRS232.DataStopBits.ONESTOPBIT);
			}
			finally
			{
				io.Close();
			}
		}
	}
}
