using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoadX.Tests
{
	/// <summary>
	/// The target board: stubs/target at the far end of the port that the variable COMn names.
	/// </summary>
	public sealed class Board : IDisposable
	{
		private Process process;

		/// <summary>
		/// Starts the target with flagLag as its argument and stores its first output line in the
		/// variable comPort names, such as "COM3". Later lines belong to Report, so a board must
		/// exist before the port is opened.
		/// </summary>
		public Board(string comPort, int flagLag = 0)
		{
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "target"), flagLag.ToString());
			start.UseShellExecute = false;
			start.RedirectStandardInput = true;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			Environment.SetEnvironmentVariable(comPort, process.StandardOutput.ReadLine());
		}

		public void Reset()
		{
			// An empty line resets the target.
			process.StandardInput.WriteLine();
			process.StandardInput.Flush();
		}

		/// <summary>
		/// The target's line on a download's end or error.
		/// </summary>
		public string Report()
		{
			Task<string> line = process.StandardOutput.ReadLineAsync();
			// The 20 s bound makes a silent target fail the test instead of hanging it.
			Assert.True(line.Wait(20000), "no report from the target");
			return line.Result;
		}

		public void Dispose()
		{
			process.Kill();
			process.Dispose();
		}

		/// <summary>
		/// A header record, n data records of 32 bytes and an end record.
		/// </summary>
		public static string SRecords(int n)
		{
			// Data record i sits at address i × 32 and holds bytes i to i + 31; n = 2 gives 4
			// records and 64 data bytes. n up to 2048 fits the 16-bit address.
			StringBuilder s = new StringBuilder(Record(0, 0, Encoding.ASCII.GetBytes("HDR")));
			for (int i = 0; i < n; i++)
			{
				byte[] data = new byte[32];
				for (int j = 0; j < data.Length; j++)
					data[j] = (byte)(i + j);
				s.Append(Record(1, i * data.Length, data));
			}
			return s.Append(Record(9, 0, new byte[0])).ToString();
		}

		private static string Record(int type, int address, byte[] data)
		{
			List<byte> bytes = new List<byte>();
			// The count covers the two address bytes, the data and the checksum. The checksum is
			// the one's complement of the sum's low byte: an end record is 03 00 00, sum 3, giving
			// "S9030000FC".
			bytes.Add((byte)(data.Length + 3));
			bytes.Add((byte)(address >> 8));
			bytes.Add((byte)address);
			bytes.AddRange(data);
			int sum = 0;
			foreach (byte b in bytes)
				sum += b;
			bytes.Add((byte)~sum);
			return "S" + type + BitConverter.ToString(bytes.ToArray()).Replace("-", "") + "\r\n";
		}
	}
}
