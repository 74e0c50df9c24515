/*
 * A Windows Forms tool that sends a chosen file over a serial port to a target device once the
 * target reports it is ready. The constructor restores the saved file list and port choice, opens
 * the port, and starts a reading thread and a writing thread that loop until the form closes. The
 * reading thread scans incoming text and control bytes and sets the shared state field under a
 * lock on the form. The writing thread polls that field and steps through Start, Send, Stop and
 * Idle, streaming the file in chunks. Both threads route their control changes through
 * UpdateControls, and the settings are saved again on close.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Text;
using System.IO;
using RS232;

namespace LoadX
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Threading.Thread tRead;
		private System.Threading.Thread tWrite;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.ComboBox comboBox_File;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.ComboBox comboBox_COMPort;
		private System.Windows.Forms.ListBox listBox;
		private System.Windows.Forms.ProgressBar progressBar1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Serial port wrapper shared by both threads; OpenComport opens it with the port chosen in
		/// comboBox_COMPort.
		/// </summary>
		private CRS232 IO = new CRS232();
		/// <summary>
		/// The reading thread moves the state from target input (Start, Send, Idle, Error); the
		/// writing thread performs each state and moves it on to Send, Stop or Idle.
		/// </summary>
		private enum eState { Start, Send, Stop, Idle, Error };
		/// <summary>
		/// Loop condition for both threads; cleared before they are aborted.
		/// </summary>
		private bool m_fRunning = false;
		/// <summary>
		/// Shared between both threads; every read and write of it is done inside lock(this).
		/// </summary>
		private eState m_eState = eState.Idle;
		
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Must follow InitializeComponent because it fills the combo boxes, and precede
			// OpenComport, which uses the restored port index.
			SerializeData(true);
			OpenComport();
			//
			// Start thread for read
			//
			tRead = new Thread(new ThreadStart(ThreadProcRead));
			tWrite = new Thread(new ThreadStart(ThreadProcWrite));
			// Set before the threads start, otherwise their while loops would exit at once.
			m_fRunning = true;
			tRead.Start();
			tRead.Priority = ThreadPriority.Highest;
			tWrite.Start();
			tWrite.Priority = ThreadPriority.Highest;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The same shutdown also runs in Form1_Closed; the IsAlive checks skip threads that
			// have already ended.
			m_fRunning = false;
			if (tRead.IsAlive)
				tRead.Abort();
			if (tWrite.IsAlive)
				tWrite.Abort();
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Form1));
			this.label1 = new System.Windows.Forms.Label();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.comboBox_File = new System.Windows.Forms.ComboBox();
			this.button1 = new System.Windows.Forms.Button();
			this.comboBox_COMPort = new System.Windows.Forms.ComboBox();
			this.listBox = new System.Windows.Forms.ListBox();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.label1.Location = new System.Drawing.Point(8, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(472, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Select file to download - comport and reset target";
			this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// comboBox_File
			// 
			this.comboBox_File.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.comboBox_File.Location = new System.Drawing.Point(8, 40);
			this.comboBox_File.Name = "comboBox_File";
			this.comboBox_File.Size = new System.Drawing.Size(512, 24);
			this.comboBox_File.TabIndex = 1;
			// 
			// button1
			// 
			this.button1.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
			this.button1.Location = new System.Drawing.Point(536, 40);
			this.button1.Name = "button1";
			this.button1.TabIndex = 2;
			this.button1.Text = "Browse";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// comboBox_COMPort
			// 
			this.comboBox_COMPort.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.comboBox_COMPort.Items.AddRange(new object[] {
																  "COM 1",
																  "COM 2",
																  "COM 3",
																  "COM 4"});
			this.comboBox_COMPort.Location = new System.Drawing.Point(488, 8);
			this.comboBox_COMPort.Name = "comboBox_COMPort";
			this.comboBox_COMPort.Size = new System.Drawing.Size(121, 24);
			this.comboBox_COMPort.TabIndex = 4;
			this.comboBox_COMPort.Text = "comboBox1";
			this.comboBox_COMPort.SelectionChangeCommitted += new System.EventHandler(this.comboBox_COMPort_SelectionChangeCommitted);
			// 
			// listBox
			// 
			this.listBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left |  AnchorStyles.Right);
			this.listBox.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(255)), ((System.Byte)(192)), ((System.Byte)(192)));
			this.listBox.ItemHeight = 16;
			this.listBox.Location = new System.Drawing.Point(8, 72);
			this.listBox.Name = "listBox";
			this.listBox.Size = new System.Drawing.Size(608, 260);
			this.listBox.TabIndex = 7;
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom |System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.progressBar1.Location = new System.Drawing.Point(8, 344);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(608, 23);
			this.progressBar1.TabIndex = 8;
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.ClientSize = new System.Drawing.Size(622, 378);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.listBox);
			this.Controls.Add(this.comboBox_COMPort);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.comboBox_File);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimumSize = new System.Drawing.Size(632, 416);
			this.Name = "Form1";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Download of System X Software";
			this.Closed += new System.EventHandler(this.Form1_Closed);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		private void Form1_Closed(object sender, System.EventArgs e)
		{
			m_fRunning = false;
			if (tRead.IsAlive)
				tRead.Abort();
			if (tWrite.IsAlive)
				tWrite.Abort();
			// Stores the file list and selections so the next start restores them.
			SerializeData(false);	
		}

		/// <summary>
		/// Format is an Int32 count, that many length-prefixed strings, then the file index and the
		/// port index as Int32. Any exception is swallowed, so a missing or damaged file falls back
		/// to the defaults below. Items read before the failure stay in the list.
		/// </summary>
		private void SerializeData(bool fRead)
		{
			if (fRead)
			{
				try 
				{   
					System.IO.Stream stream  = new System.IO.FileStream(Application.UserAppDataPath +  "\\LoadX.bin", System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
					System.IO.BinaryReader reader = new System.IO.BinaryReader(stream);
					int nItems = reader.ReadInt32();
					for(int i=0;i<nItems;i++)
					{
						comboBox_File.Items.Add(reader.ReadString()); 
					}
					// An index outside the list throws and lands in the catch, leaving the port
					// unset; the check below then selects the first port.
					comboBox_File.SelectedIndex = reader.ReadInt32(); 
					comboBox_COMPort.SelectedIndex = reader.ReadInt32(); 
					stream.Close();
				}
				catch(Exception) 
				{
				}
				if (comboBox_File.Items.Count == 0)
				{
					comboBox_File.Items.Add(@"C:\Program Files\Zaltevo\Host SW\I151SX-PCIF.mot");
					comboBox_File.SelectedIndex = 0;
				}
				if (comboBox_COMPort.SelectedIndex < 0)
					comboBox_COMPort.SelectedIndex = 0;
			}
			else
			{
				try 
				{
					// OpenOrCreate does not truncate, but the leading count keeps the reader from
					// reaching any older trailing bytes.
					System.IO.Stream stream = new System.IO.FileStream(Application.UserAppDataPath + "\\LoadX.bin", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
					System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream);
					writer.Write(comboBox_File.Items.Count);
					foreach(string sFile in comboBox_File.Items)
					{
						writer.Write(sFile);
					}
					writer.Write(comboBox_File.SelectedIndex);
					writer.Write(comboBox_COMPort.SelectedIndex);
					writer.Flush();
					stream.Close();
				}
				catch(Exception)
				{
				}
			}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			this.openFileDialog1.InitialDirectory = @"c:\";
			this.openFileDialog1.Filter = "txt files (*.txt)|*.txt|All files (*.*)|*.*" ;
			this.openFileDialog1.FilterIndex = 2 ;
			this.openFileDialog1.RestoreDirectory = true ;
			if(this.openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				// Add returns the new item's index, which becomes the selection; a file already in
				// the list is added again.
				comboBox_File.SelectedIndex = comboBox_File.Items.Add(openFileDialog1.FileName);
			}
		}

		private void EnableControls(bool fEnable)
		{
			comboBox_COMPort.Enabled = fEnable;
			button1.Enabled = fEnable;
			comboBox_File.Enabled = fEnable;
		}

		private void UpdateControls(MethodInvoker update)		// the read and write threads change the controls on the form's thread
		{
			if (InvokeRequired)
				Invoke(update);
			else
				update();
		}

		/// <summary>
		/// 38400 baud, 8 data bits, no parity, one stop bit, with XON/XOFF software flow control
		/// both ways and no hardware handshake. The port number is the combo index plus one, so
		/// "COM 1" at index 0 opens port 1.
		/// </summary>
		private void OpenComport()
		{
			CRS232.DCB dcb = new CRS232.DCB();
			dcb.BaudRate = 38400;
			dcb.fBinary = false;
			dcb.fParity = true;
			dcb.fOutxCtsFlow = false;
			dcb.fOutxDsrFlow = false;
			dcb.fDtrControl = CRS232.DCB.DTR_CONTROL_DISABLE;
			dcb.fDsrSensitivity = false;
			dcb.fTXContinueOnXoff = false;
			dcb.fOutX = true;
			dcb.fInX = true;
			dcb.fErrorChar = false;
			dcb.fNull = false;
			dcb.fRtsControl = CRS232.DCB.RTS_CONTROL_DISABLE;
			dcb.fAbortOnError = true;
			dcb.XonLim = 0;
			dcb.XoffLim =1000;
			dcb.ByteSize = 8;
			dcb.Parity = CRS232.DCB.NOPARITY;
			dcb.StopBits = CRS232.DCB.ONESTOPBIT;
			dcb.XonChar = 0x11;
			dcb.XoffChar = 0x13;
			CRS232.COMMTIMEOUTS ct = new CRS232.COMMTIMEOUTS();
			// Reads return after about 1 ms, so the reading thread keeps looping. A write may take
			// 100 ms plus 10 ms per byte, so a 200-byte chunk allows 2100 ms.
			ct.ReadIntervalTimeout = 0x00;
			ct.ReadTotalTimeoutConstant = 0x01;
			ct.ReadTotalTimeoutMultiplier =  0x00;
			ct.WriteTotalTimeoutConstant = 0x64;
			ct.WriteTotalTimeoutMultiplier = 0x0A;
			try
			{
				IO.Open((uint)(comboBox_COMPort.SelectedIndex+1),dcb,ct);
			}
			catch(Exception ee)			// Load-X goes on, so that another COM port can be chosen
			{
				listBox.Items.Add("- " + ee.Message);
			}
		}

		private void comboBox_COMPort_SelectionChangeCommitted(object sender, System.EventArgs e)
		{
			OpenComport();
		}
		/// <summary>
		/// Reads up to 100 bytes at a time, logs them, and turns keywords and control bytes into
		/// state changes for the writing thread.
		/// </summary>
		private void ThreadProcRead()
		{
			Byte[]Bytes = new byte[1000];
			System.Text.ASCIIEncoding ascii = new ASCIIEncoding();
			bool fNak = false;
			while(m_fRunning)
			{
				// Keeps the log at about 100 entries by removing the oldest.
				while(listBox.Items.Count>100)
					UpdateControls(delegate { listBox.Items.RemoveAt(0); });
				if (IO.IsOpen)
				{
					int n = IO.Read(Bytes,100);
					if (n > 0)
					{
						UpdateControls(delegate { listBox.Items.Add("< " + ascii.GetString(Bytes,0,n)); });
						string sReceived = ascii.GetString(Bytes,0,n);
						// The target announces readiness with "DOWNLOAD"; Start is set only if a
						// file name is entered.
						if (sReceived.IndexOf("DOWNLOAD") >= 0 && comboBox_File.Text.Length > 0)
						{
							UpdateControls(delegate { listBox.Items.Add("- DOWNLOAD found"); });
							lock(this)
							{
								m_eState = eState.Start;
							}
						}
						// "Calc" means the target restarted; this is an error only while a file is
						// being sent.
						if (sReceived.IndexOf("Calc") >= 0)
						{
							UpdateControls(delegate { listBox.Items.Add("- Target reset !!"); });
							lock(this)
							{
								if (m_eState == eState.Send)
									m_eState = eState.Error;
							}
						}
						// A NAK (0x15) is followed by a byte of error flags. If the NAK was the
						// last byte of the previous read, this read's first byte is that flag.
						// Example: a read ends in 0x15 and the next starts with 0x04, so the flag
						// is 4.
						byte flag = fNak ? Bytes[0] : (byte)0;		// the flag of a NAK that ended the last read
						fNak = false;
						for(int i=0;i<n;i++)
						{
							switch (Bytes[i])
							{
								// With several NAKs in one read, the last flag byte wins.
								case 0x15: if (i+1 < n) flag = Bytes[i+1]; else fNak = true;
									break;
								// XON means the target can take data, so sending starts or
								// resumes. XOFF sets Idle, and the send loop stops after its
								// current chunk.
								case 0x11: UpdateControls(delegate { listBox.Items.Add("- XOn"); });
									lock(this)
									{
										m_eState = eState.Send;
									}
									break;
								case 0x13: UpdateControls(delegate { listBox.Items.Add("- XOff"); });
									lock(this)
									{
										m_eState = eState.Idle;
									}
									break;
							}
						}
						if (flag > 0)
						{
							lock(this)
							{
								m_eState = eState.Error;
							}
							UpdateControls(delegate { listBox.Items.Add("- Error " + Bytes[0] + " " + flag); });
							// Tests bits 0 to 6 one at a time and logs one line per set bit.
							// Example: flag 0x41 logs "<No S-record>" and "<Checksum error>".
							for(int mask=1;mask<128;mask *= 2)
							{
								switch(flag & mask)
								{
									case 0x01: UpdateControls(delegate { listBox.Items.Add("<No S-record>"); });
										break;
									case 0x02: UpdateControls(delegate { listBox.Items.Add("<Startheader missing>"); });
										break;
									case 0x04: UpdateControls(delegate { listBox.Items.Add("<Illegal type>>"); });
										break;
									case 0x08: UpdateControls(delegate { listBox.Items.Add("<Type missing>"); });
										break;
									case 0x10: UpdateControls(delegate { listBox.Items.Add("<Type missing>"); });
										break;
									case 0x20: UpdateControls(delegate { listBox.Items.Add("<Illegal address>"); });
										break;
									case 0x40: UpdateControls(delegate { listBox.Items.Add("<Checksum error>"); });
										break;
								}
							}
						}
					}
					else					// sleep if no data
					{
						// Short sleep when no data has arrived.
						if (m_fRunning) 
							Thread.Sleep(10);		
					}
				}
				else								// sleep if port not open
				{
					if (m_fRunning) 
						Thread.Sleep(1000);
				}
			
			}
		}
		/// <summary>
		/// Performs the current state on each pass. After leaving Send for Idle, the file stays
		/// open at its position, so a later XON resumes where sending stopped.
		/// </summary>
		private void ThreadProcWrite()			// additional thread
		{
			long nTotal = 0;
			long nSend = 0;
			System.Text.ASCIIEncoding ascii = new ASCIIEncoding();
			System.IO.FileStream  fs = null;
			Byte[] bytes = new byte[10000];
			long nStartTicks = 0;
			System.DateTime now;
			while(m_fRunning)
			{
				eState e;
				lock(this)							// Cross thread code so as recommended lock all refenses with lock
				{
					e = m_eState;			// local statemachine so as Not to get blocking code
				}
				switch (e)
				{
					// Sends the extension upper-cased and without its dot, for example "image.mot"
					// becomes "MOT", before any file content. It then opens the file and resets
					// the progress bar to 0..1000.
					case eState.Start:	if (comboBox_File.Text.Length == 0)
										{
											lock(this) 
											{ 
												m_eState = eState.Stop; 
											}
											UpdateControls(delegate { listBox.Items.Add("- No file to send"); });
										}
										else
										{
											UpdateControls(delegate { EnableControls(false); });
											string sExtension = Path.GetExtension(comboBox_File.Text).ToUpper(); 
											sExtension = sExtension.TrimStart('.');		// remove .
											IO.Write(ascii.GetBytes(sExtension),sExtension.Length);
											UpdateControls(delegate { listBox.Items.Add("> " + sExtension); });
											try
											{
												fs = new System.IO.FileStream(comboBox_File.Text,System.IO.FileMode.Open,System.IO.FileAccess.Read);
												nTotal = new System.IO.FileInfo(comboBox_File.Text).Length;
												nSend = 0;
												UpdateControls(delegate { progressBar1.Minimum = 0; progressBar1.Maximum = 1000; progressBar1.Value = 0; });
												now = System.DateTime.Now;
												nStartTicks = now.Ticks;
												lock(this) 
												{ 
													m_eState = eState.Send; 
												}
												UpdateControls(delegate { listBox.Items.Add("- Starts " + now); });
											}
											catch(Exception ee)
											{
												lock(this)
												{ 
													m_eState = eState.Stop; 
												}
												UpdateControls(delegate { listBox.Items.Add("- Error file open: " + ee); });
											}
										}
										break;
					case eState.Send: if (!IO.IsOpen)
									{
										lock(this) 
										{
											m_eState = eState.Stop; 
										}
										UpdateControls(delegate { listBox.Items.Add("- COM not open"); });
									}
									else
									{
										try
										{
											// Sends 200-byte chunks and re-reads the shared state
											// after each one, so XOFF, an error or a reset ends
											// the loop.
											while(e == eState.Send)
											{
												int n = fs.Read(bytes,0,200);
												if (n > 0)
												{
													nSend += n;
													IO.Write(bytes,n);
													// Progress in tenths of a percent: 500 of 2000 bytes
													// gives 250. An empty file never reaches this line,
													// because its first Read returns 0.
													int i = (int)(1000*nSend/nTotal);
													if (progressBar1.Value != i)
													{
														UpdateControls(delegate { progressBar1.Value = i; });
														// At each whole percent the log background shifts
														// from red toward green in proportion to the bytes
														// sent.
														if (i % 10 == 0)
														{
															Byte r = (byte)(255*nSend/nTotal);
															UpdateControls(delegate { listBox.BackColor = Color.FromArgb(255-r,r,0); });
														}
													}
													Thread.Sleep(1);
												}
												else
												{
													now = System.DateTime.Now;
													TimeSpan tsDownload = TimeSpan.FromTicks(now.Ticks-nStartTicks);
													// At least one second, so the rates below never
													// divide by zero.
													long nSeconds = Math.Max(1L, (long)tsDownload.TotalSeconds);
													UpdateControls(delegate { listBox.BackColor = Color.FromArgb(0,255,0); });
													lock(this) 
													{ 
														m_eState = eState.Stop; 
													}
													// Each byte costs 10 bits on the wire (start, 8
													// data, stop). Example: 38400 bytes in 20 s gives
													// 38400*10*100/(20*38400) = 50 %.
													UpdateControls(delegate { listBox.Items.Add("- End of file, Download time= " + (long)tsDownload.TotalSeconds + "." + tsDownload.Milliseconds.ToString("000") + " Sec " + 
																		(nTotal/nSeconds)+ " Bytes/sec " +
																		(nTotal*10*100/(nSeconds*38400)) + " % of bandwidth"); });
													break;
												}
												lock(this)
												{
													e = m_eState;
												}
											}
										}
										catch(Exception ee)
										{
											lock(this) 
											{ 
												m_eState = eState.Stop; 
											}
											UpdateControls(delegate { listBox.Items.Add("- Error file read: " + ee); });
										}
									}
									break;
						// Closes the file, logs, returns to Idle and re-enables the controls that
						// Start disabled.
						case eState.Stop:	if (fs != null)
												fs.Close();
											UpdateControls(delegate { listBox.Items.Add("- Stop"); });
											lock(this)
											{
												m_eState = eState.Idle;
											}
											UpdateControls(delegate { EnableControls(true); });
											break;
						// Sleeps 1 ms so that waiting does not spin the processor.
						case eState.Idle:	Thread.Sleep(1); 
											break;
						// Turns the log red, then hands over to Stop, which closes the file and
						// re-enables the controls.
						case eState.Error:	UpdateControls(delegate { listBox.BackColor = Color.FromArgb(255,0,0); });
											UpdateControls(delegate { listBox.Items.Add("- Error"); });
											lock(this)
											{
												m_eState = eState.Stop;
											}
											break;
						default:
											break;
				}
			}
		}
	}
}
