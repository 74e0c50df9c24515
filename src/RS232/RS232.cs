/*
 * Wraps a Windows serial port in kernel32 calls. Either Open overload creates the handle with
 * CreateFile and applies a DCB; the first also sets queue sizes and timeouts. After that, Write
 * and Read move bytes synchronously, and Close releases the handle. Every instance method shares
 * the single hPort field, where zero means no port is open; both Open overloads call Close first,
 * so reopening replaces the old handle. DCB packs its boolean and two-bit flags into one 32-bit
 * field through properties, and static helpers return fixed arrays of port, baud, parity, stop-bit
 * and data-bit choices, each paired with a label.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RS232
{
    public class CRS232
    {
        #region const
        //Purge Constants
        private const int PURGE_RXABORT =0x0002;	
        private const int PURGE_RXCLEAR =0x0008;	
        private const int PURGE_TXABORT =0x0001;
        private const int PURGE_TXCLEAR	=0x0004;	
	
        //Error Constants
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const int OPEN_EXISTING = 3;
        private const int IO_BUFFER_SIZE = 1024;
        private const int FILE_FLAG_OVERLAPPED = 0x40000000;
        private const int ERROR_IO_PENDING = 997;
        private const int WAIT_OBJECT_0 = 0;
        private const int ERROR_IO_INCOMPLETE = 996;
        private const int WAIT_TIMEOUT = 258;
        /// <summary>
        /// All 32 bits set; besides its wait meaning it serves as an all-ones mask in the DCB
        /// two-bit setters, where XOR with it inverts a mask.
        /// </summary>
        private const uint INFINITE = 0xFFFFFFFF;
        private const int INVALID_HANDLE_VALUE = -1;
        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00000040;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
        private const uint FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
        private const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        private const uint FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
        #endregion

        #region declaration

        /// <summary>
        /// Enum values equal the bits per second themselves, so Open casts one straight to int for
        /// DCB.BaudRate, e.g. CBR_9600 becomes 9600.
        /// </summary>
        public enum DataBaudRates
        {
            CBR_110 = 110,
            CBR_300 = 300,
            CBR_600 = 600,
            CBR_1200 = 1200,
            CBR_2400 = 2400,
            CBR_4800 = 4800,
            CBR_9600 = 9600,
            CBR_14400 = 14400,
            CBR_19200 = 19200,
            CBR_38400 = 38400,
            CBR_56000 = 56000,
            CBR_57600 = 57600,
            CBR_115200 = 115200,
            CBR_128000 = 128000,
            CBR_256000 = 256000,

            /// <summary>
            /// Equals the count of rate members above it (110 through 256000 is 15 values).
            /// </summary>
            CBR_NUM=15,
            
        }

        /// <summary>
        /// Numbered 0 to 4 to match the DCB parity constants, so Open can cast a value straight
        /// into the DCB.Parity byte.
        /// </summary>
        public enum DataParitys
        {
            NOPARITY = 0,
            ODDPARITY = 1,
            EVENPARITY = 2,
            MARKPARITY = 3,
            SPACEPARITY = 4

        }

        /// <summary>
        /// Numbered to match DCB.ONESTOPBIT, ONE5STOPBITS and TWOSTOPBITS, so Open casts a value
        /// directly into DCB.StopBits.
        /// </summary>
        public enum DataStopBits
        {
            ONESTOPBIT = 0,
            ONE5STOPBITS = 1,
            TWOSTOPBITS = 2
        }

        [StructLayout(LayoutKind.Sequential)]
        public class DCB
        {
            public const int NOPARITY = 0;
            public const int ODDPARITY = 1;
            public const int EVENPARITY = 2;
            public const int MARKPARITY = 3;
            public const int SPACEPARITY = 4;

            public const int ONESTOPBIT = 0;
            public const int ONE5STOPBITS = 1;
            public const int TWOSTOPBITS = 2;

             public const int DTR_CONTROL_DISABLE = 0;
            public const int DTR_CONTROL_ENABLE = 1;
            public const int DTR_CONTROL_HANDSHAKE = 2;

            public const int RTS_CONTROL_DISABLE = 0;
            public const int RTS_CONTROL_ENABLE = 1;
            public const int RTS_CONTROL_HANDSHAKE = 2;
            public const int RTS_CONTROL_TOGGLE = 3;


            public int DCBlength;
            public int BaudRate;
            /// <summary>
            /// Holds every flag property below; each property reads or writes its own bit or bit
            /// pair, and the field is marshalled as one 32-bit value between BaudRate and
            /// wReserved.
            /// </summary>
            private UInt32 wBits;
            public Int16 wReserved;
            public Int16 XonLim;
            public Int16 XoffLim;
            public Byte ByteSize;
            public Byte Parity;
            public Byte StopBits;
            public Byte XonChar;
            public Byte XoffChar;
            public Byte ErrorChar;
            public Byte EofChar;
            public Byte EvtChar;
            public Int16 wReserved1;

            public Boolean fBinary
            {
                set
                {
                    // Setting ORs the bit in, clearing ANDs with the mask that has only that bit
                    // zero; the other flags in wBits are left as they were.
                    if (value) wBits |= 0x80000000;
                    else wBits &= 0x7FFFFFFF;
                }
                get
                {
                    return !((wBits & 0x80000000) == 0);
                }
            }

            public Boolean fParity
            {
                set
                {
                    if (value) wBits |= 0x40000000;
                    else wBits &= 0xBFFFFFFF;
                }
                get
                {
                    return !((wBits & 0x40000000) == 0);
                }
            }

            public Boolean fOutxCtsFlow
            {
                set
                {
                    if (value) wBits |= 0x20000000;
                    else wBits &= 0xDFFFFFFF;
                }
                get
                {
                    return !((wBits & 0x20000000) == 0);
                }
            }

            public Boolean fOutxDsrFlow
            {
                set
                {
                    if (value) wBits |= 0x10000000;
                    else wBits &= 0xEFFFFFFF;
                }
                get
                {
                    return !((wBits & 0x10000000) == 0);
                }
            }
            public Byte fDtrControl
            {
                set
                {
                    // Writes a two-bit value into bits 26-27: the OR sets the bits that are one in
                    // value, then the AND clears the bits that are zero. Example value 2:
                    // value<<26 is 0x08000000, so the OR sets bit 27; mask & ~0x08000000 is
                    // 0x04000000, and XOR with INFINITE gives 0xFBFFFFFF, which clears bit 26,
                    // leaving the field at 2. Bits of value above the low two fall outside the
                    // mask and are dropped.
                    wBits |= (0x0C000000 & (((UInt32)value) << 26));
                    wBits &= (0x0C000000 & ~(((UInt32)value) << 26)) ^ INFINITE;
                }
                get
                {
                    // Masks out bits 26-27 and shifts them down, giving 0 to 3.
                    return (Byte)((wBits & 0x0C000000) >> 26);
                }
            }
            public Boolean fDsrSensitivity
            {
                set
                {
                    if (value) wBits |= 0x02000000;
                    else wBits &= 0xFDFFFFFF;
                }
                get
                {
                    return !((wBits & 0x02000000) == 0);
                }
            }
            public Boolean fTXContinueOnXoff
            {
                set
                {
                    if (value) wBits |= 0x01000000;
                    else wBits &= 0xFEFFFFFF;
                }
                get
                {
                    return !((wBits & 0x01000000) == 0);
                }
            }
            public Boolean fOutX
            {
                set
                {
                    if (value) wBits |= 0x00800000;
                    else wBits &= 0xFF7FFFFF;
                }
                get
                {
                    return !((wBits & 0x00800000) == 0);
                }
            }
            public Boolean fInX
            {
                set
                {
                    if (value) wBits |= 0x00400000;
                    else wBits &= 0xFFBFFFFF;
                }
                get
                {
                    return !((wBits & 0x00400000) == 0);
                }
            }
            public Boolean fErrorChar
            {
                set
                {
                    if (value) wBits |= 0x00200000;
                    else wBits &= 0xFFDFFFFF;
                }
                get
                {
                    return !((wBits & 0x00200000) == 0);
                }
            }
            public Boolean fNull
            {
                set
                {
                    if (value) wBits |= 0x00100000;
                    else wBits &= 0xFFEFFFFF;
                }
                get
                {
                    return !((wBits & 0x00100000) == 0);
                }
            }
            public Byte fRtsControl
            {
                set
                {
                    // Same two-step update as fDtrControl, but for bits 18-19; e.g. value 3 sets
                    // both bits and the AND clears neither.
                    wBits |= (0x000C0000 & (((UInt32)value) << 18));
                    wBits &= (0x000C0000 & ~(((UInt32)value) << 18)) ^ INFINITE;
                }
                get
                {
                    return (Byte)((wBits & 0x000C0000) >> 18);
                }
            }
            public Boolean fAbortOnError
            {
                set
                {
                    if (value) wBits |= 0x00020000;
                    else wBits &= 0xFFFDFFFF;
                }
                get
                {
                    return !((wBits & 0x00020000) == 0);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        class COMM_CONFIG
        {
            public Int32 dwSize;
            public Int16 wVersion;
            public Int16 wReserved = 0;
            public DCB dcb;
            public Int32 dwProviderSubType;
            public Int32 dwProviderOffset;
            public Int32 dwProviderSize;
            public Int16 wcProviderData = 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class COMMTIMEOUTS
        {
            public Int32 ReadIntervalTimeout;
            public Int32 ReadTotalTimeoutMultiplier;
            public Int32 ReadTotalTimeoutConstant;
            public Int32 WriteTotalTimeoutMultiplier;
            public Int32 WriteTotalTimeoutConstant;
        }
        #endregion

        #region interop


        [DllImport("kernel32.dll")]
        private static extern bool SetCommState(IntPtr hCommDev, [In, MarshalAs(UnmanagedType.LPStruct)] DCB dcb);


        [DllImport("kernel32.dll")]
        private static extern bool GetCommState(IntPtr hCommDev, [Out, MarshalAs(UnmanagedType.LPStruct)] DCB dcb);


        [DllImport("kernel32.dll")]
        private static extern bool BuildCommDCB(string Def, [Out, MarshalAs(UnmanagedType.LPStruct)] DCB dcb);


        [DllImport("kernel32.dll")]
        private static extern bool SetupComm(IntPtr hFile, Int32 dwInQueue, Int32 dwOutQueue);


        [DllImport("kernel32.dll")]
        private static extern bool SetCommTimeouts(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] COMMTIMEOUTS lpCommTimeouts);


        [DllImport("kernel32.dll")]
        private static extern bool GetCommTimeouts(IntPtr hFile, [Out, MarshalAs(UnmanagedType.LPStruct)] COMMTIMEOUTS lpCommTimeouts);


        [DllImport("kernel32.dll")]
        private static extern bool ClearCommError(IntPtr hFile, [Out, MarshalAs(UnmanagedType.I4)] int Errors, [Out, MarshalAs(UnmanagedType.I4)] int Stat);


        [DllImport("kernel32.dll")]
        private static extern bool PurgeComm(IntPtr hFile, Int32 dwFlags);


        [DllImport("kernel32.dll")]
        private static extern bool EscapeCommFunction(IntPtr hFile, Int32 dwFunc);


        [DllImport("kernel32.dll")]
        private static extern bool WaitCommEvent(IntPtr hFile, out EventMasks Mask, [In, MarshalAs(UnmanagedType.LPStruct)] OVERLAPPED Overlapped);


        [DllImport("kernel32.dll")]
        private static extern bool WriteFile(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] Buffer, Int32 nNumberOfBytesToWrite, out Int32 lpNumberOfBytesWritten, [In, MarshalAs(UnmanagedType.LPStruct)] OVERLAPPED Overlapped);


        [DllImport("kernel32.dll")]
        private static extern bool WriteFile(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPArray)] Byte[] Buffer, Int32 nNumberOfBytesToWrite, out Int32 lpNumberOfBytesWritten, IntPtr Overlapped);


        [DllImport("kernel32.dll")]
        private static extern bool ReadFile(IntPtr hFile, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1000, SizeParamIndex = 0)] Byte[] Buffer, Int32 nNumberOfBytesToRead, out Int32 lpNumberOfBytesRead, [In, MarshalAs(UnmanagedType.LPStruct)] OVERLAPPED Overlapped);


        [DllImport("kernel32.dll")]
        private static extern bool ReadFile(IntPtr hFile, [Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 1000, SizeParamIndex = 0)] Byte[] Buffer, Int32 nNumberOfBytesToRead, out Int32 lpNumberOfBytesRead, IntPtr Overlapped);


        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateFile(
            [In, MarshalAs(UnmanagedType.LPStr)] String lpFileName, [In] UInt32 dwDesiredAccess, [In] UInt32 dwShareMode, [In, MarshalAs(UnmanagedType.LPStruct)] SECURITY_ATTRIBUTES SecurityAttributes, [In] UInt32 dwCreationDisposition, [In] UInt32 dwFlagsAndAttributes, [In] IntPtr hTemplateFile);

        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateFile(
            [In, MarshalAs(UnmanagedType.LPStr)] String lpFileName, [In] UInt32 dwDesiredAccess, [In] UInt32 dwShareMode, [In] IntPtr SecurityAttributes, [In] UInt32 dwCreationDisposition, [In] UInt32 dwFlagsAndAttributes, [In] IntPtr hTemplateFile);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);


        [DllImport("kernel32.dll")]
        private static extern bool GetCommModemStatus(IntPtr hFile, out Int32 ModemStat);


        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent([In, MarshalAs(UnmanagedType.LPStruct)] SECURITY_ATTRIBUTES lpEventAttributes, bool bManualReset, bool bInitialState, [In, MarshalAs(UnmanagedType.LPStr)] string lpName);


        [DllImport("kernel32.dll")]
        private static extern int GetLastError();


        [DllImport("kernel32.dll")]
        private static extern int WaitForSingleObject(IntPtr hHandle, Int32 dwMilliseconds);


        [DllImport("kernel32.dll")]
        private static extern bool GetOverlappedResult(IntPtr hFile, [In, MarshalAs(UnmanagedType.LPStruct)] OVERLAPPED Overlapped, out Int32 NumberOfBytesTransferred, bool bWait);

        [DllImport("kernel32.dll")]
        private static extern bool SetCommMask(IntPtr hFile, Int32 EvtMask);

        [DllImport("kernel32.dll")]
        private static extern bool CommConfigDialog([In, MarshalAs(UnmanagedType.LPStr)] String Name, IntPtr hWnd, [In, Out, MarshalAs(UnmanagedType.LPStruct)] COMM_CONFIG CC);


        [StructLayout(LayoutKind.Sequential)]
        class COMMCONFIG
        {
            public Int32 dwSize = 0;
            public Int16 wVersion = 0;
            public Int16 wReserved = 0;
            public DCB dcbx = null;
            public Int32 dwProviderSubType = 0;
            public Int32 dwProviderOffset = 0;
            public Int32 dwProviderSize = 0;
            public Byte wcProviderData = 0;
        }


        [StructLayout(LayoutKind.Sequential)]
        class SECURITY_ATTRIBUTES
        {
            public Int32 nLength = 0;
            public IntPtr lpSecurityDescriptor = (IntPtr)0;
            public Boolean bInheritHandle = false;
        }


        [StructLayout(LayoutKind.Sequential)]
        class OVERLAPPED
        {
            public Int32 Internal = 0;
            public Int32 InternalHigh = 0; // IntPtr
            public Int32 Offset = 0;
            public Int32 OffsetHigh = 0;
            public Int32 hEvent = 0; // IntPtr
        }




        #endregion

        /// <summary>
        /// Single-bit values, so several can be ORed into one mask for SetCommMask or tested in the
        /// mask WaitCommEvent returns.
        /// </summary>
        public enum EventMasks
        {
            RxChar = 0x0001,
            RXFlag = 0x0002,
            TxBufferEmpty = 0x0004,
            ClearToSend = 0x0008,
            DataSetReady = 0x0010,
            ReceiveLine = 0x0020,
            Break = 0x0040,
            StatusError = 0x0080,
            Ring = 0x0100
        }

        /// <summary>
        /// Function codes for EscapeCommFunction, which raise or drop RTS and DTR, reset the
        /// device, or set and clear a break.
        /// </summary>
        private enum Lines
        {
            SetRts = 3,
            ClearRts = 4,
            SetDtr = 5,
            ClearDtr = 6,
            ResetDev = 7,
            SetBreak = 8,
            ClearBreak = 9
        }

        public enum Mode
        {
            NonOverlapped = 0,
            Overlapped = 1
        }

        /// <summary>
        /// Bit values found in the word GetCommModemStatus returns; test each with a bitwise AND.
        /// </summary>
        public enum ModemStatusBits
        {
            ClearToSendOn = 16,
            DataSetReadyOn = 32,
            RingIndicatorOn = 64,
            CarrierDetect = 128
        }

        private enum PurgeBuffers
        {
            RXAbort = PURGE_RXABORT,
            RXClear = PURGE_RXCLEAR,
            TxAbort = PURGE_TXABORT,
            TxClear = PURGE_TXCLEAR
        }

        #region class

        public class CComPorts
        {
            public uint Port;
            private string sText;

            public CComPorts(uint Port,string sText)
            {
                 this.Port = Port;
                this.sText = sText;
            }

	        public override string ToString() 
	        {
        		return sText;
	        }
        }

       public class CBaudRates
        {
            public DataBaudRates Baud;
            private string sText;

            public CBaudRates(DataBaudRates Baud, string sText)
            {
                this.Baud = Baud;
                this.sText = sText;
            }

	        public override string ToString() 
	        {
        		return sText;
	        }
        }

        public class CParitys
        {
            public DataParitys Parity;
            private string sText;

            public CParitys(DataParitys Parity, string sText)
            {
                this.Parity = Parity;
                this.sText = sText;
            }

	        public override string ToString() 
	        {
        		return sText;
	        }
        }

        public class CStopBits
        {
            public DataStopBits StopBit;
            private string sText;

            public CStopBits(DataStopBits StopBit, string sText)
            {
                this.StopBit = StopBit;
                this.sText = sText;
            }

	        public override string ToString() 
	        {
        		return sText;
	        }
        }

        public class CDataBits
        {
            public UInt32 DataBit;
            private string sText;

            public CDataBits(uint DataBit, string sText)
            {
                this.DataBit = DataBit;
                this.sText = sText;
            }

            public override string ToString()
            {
                return sText;
            }
        }

        #endregion

        #region class functions

        /// <summary>
        /// Zero pointer passed wherever a Win32 argument is optional: security attributes, template
        /// file and the OVERLAPPED pointer.
        /// </summary>
        IntPtr NULL_PARAM = (IntPtr)0;
        /// <summary>
        /// The one open port handle shared by every instance method; zero means closed, and Open,
        /// Close and the failure path of Open are the only places that change it.
        /// </summary>
        IntPtr hPort = (IntPtr)0;

        public CRS232()
        {
        }

        /// <summary>
        /// Returns a fixed list of COM1 to COM4; it does not query which ports exist on the
        /// machine.
        /// </summary>
        public static CComPorts[] ComPorts() 
        {
            CComPorts[] v =
            {
                new CComPorts(1,"COM 1"),
                new CComPorts(2,"COM 2"),
                new CComPorts(3,"COM 3"),
                new CComPorts(4,"COM 4")
            };

            return v;
        }

        public static CBaudRates[] BaudRates() 
        {
            CBaudRates[] v =
            {
                new CBaudRates(DataBaudRates.CBR_110,"110"),
                new CBaudRates(DataBaudRates.CBR_300,"300"),
                new CBaudRates(DataBaudRates.CBR_110,"110"),
                new CBaudRates(DataBaudRates.CBR_300,"300"),
                new CBaudRates(DataBaudRates.CBR_600,"600"),
                new CBaudRates(DataBaudRates.CBR_1200,"1200"),
                new CBaudRates(DataBaudRates.CBR_2400,"2400"),
                new CBaudRates(DataBaudRates.CBR_4800,"4800"),
                new CBaudRates(DataBaudRates.CBR_9600,"9600"),
                new CBaudRates(DataBaudRates.CBR_14400,"14400"),
                new CBaudRates(DataBaudRates.CBR_19200,"19200"),
                new CBaudRates(DataBaudRates.CBR_38400,"38400"),
                new CBaudRates(DataBaudRates.CBR_56000,"56000"),
                new CBaudRates(DataBaudRates.CBR_57600,"57600"),
                new CBaudRates(DataBaudRates.CBR_115200,"115200"),
                new CBaudRates(DataBaudRates.CBR_128000,"128000"),
                new CBaudRates(DataBaudRates.CBR_256000,"256000")
            };

            return v;
        }

        public static CParitys[] Paritys()
        {
            CParitys[] v =
            {
                new CParitys(DataParitys.NOPARITY,"No"),
                new CParitys(DataParitys.ODDPARITY,"Odd"),
                new CParitys(DataParitys.EVENPARITY,"even"),
                new CParitys(DataParitys.MARKPARITY,"Mark"),
                new CParitys(DataParitys.SPACEPARITY,"Space")
            };

            return v;
        }

        public static CStopBits[] StopBits()
        {
            CStopBits[] v =
            {
                new CStopBits(DataStopBits.ONESTOPBIT,"One"),
                new CStopBits(DataStopBits.ONE5STOPBITS,"One.five"),
                new CStopBits(DataStopBits.TWOSTOPBITS,"Two")
            };

            return v;
        }

        /// <summary>
        /// Lists data bit sizes from 8 down to 4; the DataBit value is cast to byte for
        /// DCB.ByteSize by the second Open overload.
        /// </summary>
        public static CDataBits[] DataBits()
        {
            CDataBits[] v =
            {
                new CDataBits(8,"Eight"),
                new CDataBits(7,"Seven"),
                new CDataBits(6,"Six"),
                new CDataBits(5,"five"),
                new CDataBits(4,"Four")
            };

            return v;
        }

        /// <summary>
        /// Shows the Win32 port configuration dialog for "COM" plus the port number, seeded with
        /// the caller's DCB, then assigns cc.dcb back to the ref parameter and returns the dialog's
        /// result.
        /// </summary>
        public bool ConfigDialog(uint Port, IntPtr hWnd, ref DCB dcb, ref COMMTIMEOUTS cto)
        {
            COMM_CONFIG cc = new COMM_CONFIG();

            // The dialog API requires dwSize set to the marshalled size of the structure before
            // the call.
            cc.dwSize = Marshal.SizeOf(cc);
            cc.wVersion = 1;
            cc.dwProviderSubType = 1;
            cc.dwProviderOffset = 0;
            cc.dwProviderSize = 0;
            cc.dcb = dcb;

            bool v = CommConfigDialog("COM" + Port.ToString(), hWnd, cc);

            dcb = cc.dcb;

            return v;
        }

        public bool IsOpen
        {
            // True whenever hPort is nonzero; after a failed CreateFile it is reset to zero so
            // this reads false.
            get { return hPort != (IntPtr)0; }
        }

        /// <summary>
        /// Opens the port and applies a caller-built DCB and timeouts in one call. If SetupComm,
        /// SetCommState or SetCommTimeouts fails, the exception leaves hPort holding the open
        /// handle, so IsOpen stays true until Close is called.
        /// </summary>
        public void Open(uint Port, DCB dcb, COMMTIMEOUTS cto)
        {
            // Releases any earlier handle first so the port can be reopened on the same object.
            Close();

            // Share mode 0 asks for exclusive access, and the flags omit FILE_FLAG_OVERLAPPED,
            // which is why Read and Write can pass a null OVERLAPPED pointer.
            hPort = CreateFile("COM" + Port.ToString(), (GENERIC_READ | GENERIC_WRITE), 0, NULL_PARAM, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, NULL_PARAM);
            
            if (hPort == (IntPtr)INVALID_HANDLE_VALUE) 
            {
                // Invalid-handle value is -1, not zero, so it is normalised to zero before
                // throwing to keep IsOpen accurate.
                hPort = (IntPtr)0;
                throw new Exception("Unable to open com port");
            }

            // Requests input and output queues of 1000 bytes each before applying the line
            // settings.
            if (SetupComm(hPort, 1000, 1000) == false)
                throw new Exception("Unable to setup com port");

				if (SetCommState(hPort,dcb) == false)
                    throw new Exception("Unable to SetCommState");
			
				if (SetCommTimeouts(hPort,cto) == false)
                    throw new Exception("Unable to SetCommTimeouts");
        }

        /// <summary>
        /// Opens the port and changes only baud rate, byte size, parity, stop bits and software
        /// flow control, keeping every other DCB field as the driver reports it; it sets no queue
        /// sizes or timeouts.
        /// </summary>
        public void Open(uint Port, DataBaudRates BaudRate, uint Bytesize, DataParitys Parity, DataStopBits StopBits)
        {
            Close();

            hPort = CreateFile("COM" + Port.ToString(), (GENERIC_READ | GENERIC_WRITE), 0, NULL_PARAM, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, NULL_PARAM);

            if (hPort == (IntPtr)INVALID_HANDLE_VALUE)
            {
                hPort = (IntPtr)0;
                throw new Exception("Unable to open com port");
            }

            DCB dcb = new DCB();
				
				// Reads the current state into the new DCB first so fields this method does not
				// touch keep their present values when SetCommState writes it back.
				if (GetCommState(hPort,dcb) == false)
                    throw new Exception("Unable to GetCommState");
				
				dcb.BaudRate = (int)BaudRate;
				
				// XON/XOFF flow control is switched off in both directions here; call XonXoff
				// afterwards to turn it on.
				dcb.fInX = false;
				dcb.fOutX = false;
				// Narrowing casts: byte size, parity and stop-bit values are each stored in one
				// byte, so only their low 8 bits reach the DCB.
				dcb.ByteSize = (byte)Bytesize;
				dcb.Parity = (byte)Parity;
				dcb.StopBits = (byte)StopBits;

				if (SetCommState(hPort,dcb) == false)
                    throw new Exception("Unable to SetCommState");
        }

        /// <summary>
        /// Turns software flow control on or off for receive (xin) and transmit (xout) on an
        /// already open port, by read-modify-write of the DCB.
        /// </summary>
        public void XonXoff(bool xin, bool xout)
        {
            DCB dcb = new DCB();

				if (GetCommState(hPort,dcb) == false)
                    throw new Exception("Unable to GetCommState");
			
				dcb.fInX  = xin;
				dcb.fOutX  = xout;
				// Thresholds in bytes of the input buffer at which XON or XOFF is sent: 100 for
				// XON and 1000 for XOFF.
				dcb.XonLim = 100;    
				dcb.XoffLim = 1000;
				// 0x11 and 0x13 are the ASCII DC1 and DC3 codes, the usual XON and XOFF
				// characters.
				dcb.XonChar  = 0x11;
				dcb.XoffChar = 0x13;
				
				if (SetCommState(hPort,dcb) == false)
                    throw new Exception("Unable to SetCommState");
        }

        /// <summary>
        /// Parameters map in order to ReadIntervalTimeout, ReadTotalTimeoutMultiplier,
        /// ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier and WriteTotalTimeoutConstant, all
        /// in milliseconds.
        /// </summary>
        public void Timeouts(int rit, int rttm, int rttc, int wttm, int wttc)
        {
            COMMTIMEOUTS cto = new COMMTIMEOUTS();

				// Fetches the current timeouts first, though all five fields are then overwritten;
				// it fails and throws if no port is open.
				if (GetCommTimeouts(hPort,cto) == false)
                    throw new Exception("Unable to GetCommTimeouts");
			
				cto.ReadIntervalTimeout = rit;
				cto.ReadTotalTimeoutMultiplier = rttm;
				cto.ReadTotalTimeoutConstant = rttc;
				cto.WriteTotalTimeoutMultiplier = wttm;
				cto.WriteTotalTimeoutConstant = wttc;
				
				if (SetCommTimeouts(hPort,cto) == false)
                    throw new Exception("Unable to SetCommTimeouts");
        }

        /// <summary>
        /// Called at the start of both Open overloads, so it runs even when hPort is zero;
        /// afterwards IsOpen reads false.
        /// </summary>
        public void Close()
        {
            CloseHandle(hPort);
            hPort = (IntPtr)0;
        }

        public Int32 Write(string s)
        {
            // ASCII encoding gives one byte per character; characters outside ASCII are each
            // written as a '?' byte.
            Byte[] byteArray = Encoding.ASCII.GetBytes(s);

            return Write(byteArray, byteArray.Length);
        }
        
        /// <summary>
        /// Writes the first iLen bytes of buffer synchronously and returns iLen; it throws if the
        /// port is closed, the call fails, or fewer bytes than requested were written, e.g. a write
        /// timeout after 3 of 10 bytes.
        /// </summary>
        public Int32 Write(Byte[] buffer, Int32 iLen)
        {
            // Overwritten by the out argument of WriteFile.
            Int32 iWritten = iLen;

				if (hPort == (IntPtr)0)
                    throw new Exception("Com port not open");

				if (WriteFile(hPort, buffer, iLen, out iWritten, NULL_PARAM) == false)
                    throw new Exception("Com port write error");
			
				if (iLen != iWritten)
                    throw new Exception("Com port write error");
			
	    		return iWritten;
        }

        /// <summary>
        /// Reads up to iLen bytes into buffer and returns the count actually read, which can be
        /// less than iLen or zero when the port timeouts expire first; buffer must hold at least
        /// iLen bytes.
        /// </summary>
        public Int32 Read(Byte[] buffer, Int32 iLen)
        {
				if (hPort == (IntPtr)0)
                    throw new Exception("Com port not open");
			
				int iRead;

			    // Synchronous call through the pointer overload, so it blocks until the data
			    // arrives or the timeouts set by Open or Timeouts end it.
			    if(ReadFile(hPort, buffer, iLen, out iRead, NULL_PARAM) == false)
                    throw new Exception("Com port read error");
			
                return iRead;
	}
        #endregion
    }
}
