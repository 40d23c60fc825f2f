/*
 * Wraps two native device libraries, a barcode reader and a magnetic card reader, in classes that
 * turn fixed 1024-byte native buffers into .NET strings, and it also holds the startup routine.
 * Each wrapper keeps a port number in m_port, passes it to every native call and returns the
 * native short result unchanged, so callers must read that code themselves. Main reads ten
 * settings from the application configuration in a fixed order, and the first missing or
 * unparsable one shows a message box and ends the program before any window opens. When all of
 * them load, the values go to the MainForm constructor and the message loop runs on that form.
 */
using System;
using System.Windows.Forms;
using System.Configuration;
using System.Globalization;
using System.Runtime.InteropServices;

namespace ManagerCash
{
    /// <summary>
    /// Holds only P/Invoke declarations for the barcode library; they are protected, so only
    /// derived classes such as BarcodeReader can call them.
    /// </summary>
    class ArgoxAS8150
    {
        /// <summary>
        /// SetLastError = true lets a caller read the native error with Marshal.GetLastWin32Error
        /// right after any of these calls.
        /// </summary>
        [DllImport("ArgoxAS8150_Dll.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern System.Int16 Initialize(System.Int16 ComPortNumber);
        [DllImport("ArgoxAS8150_Dll.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern System.Int16 Deinitialize();
        [DllImport("ArgoxAS8150_Dll.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern System.Int16 GetBarcode(System.Int16 nPort, System.Byte[] OutbarCode);
    }

    /// <summary>
    /// Managed wrapper around the barcode reader calls. Every method passes the native return code
    /// back unchanged, and its meaning is defined by the library.
    /// </summary>
    class BarcodeReader : ArgoxAS8150
    {
        /// <summary>
        /// Sent to every native call in BarcodeReader; there is no setter, so the port is fixed for
        /// the object's lifetime.
        /// </summary>
        protected short m_port;
        public BarcodeReader(short port)
        {
            // The port is only stored here, as in CardReader.
            m_port = port;
        }
        /// <summary>
        /// The unqualified call with a short argument binds to the inherited static extern
        /// Initialize(short), not to this parameterless method, so it does not recurse.
        /// </summary>
        public short Initialize()
        {
            return Initialize(m_port);
        }
        /// <summary>
        /// 'new' hides the inherited static Deinitialize with the same signature; the call is
        /// qualified with the base class because an unqualified Deinitialize() here would bind to
        /// this method and recurse forever.
        /// </summary>
        public new short Deinitialize()
        {
            return ArgoxAS8150.Deinitialize();
        }
        /// <summary>
        /// The native call writes into a 1024-byte buffer that starts out all zero. The text ends
        /// at the first zero byte.
        /// </summary>
        public short GetBarcode(out string Barcode)
        {
            // A fresh buffer on each call, so data from an earlier scan can never leak into this
            // result.
            Byte[] barcode = new Byte[1024];
            Int16 retval = GetBarcode(m_port, barcode);
            Barcode = System.Text.Encoding.ASCII.GetString(barcode);
            // Example: native bytes 'A','B','C',0,… give "ABC". If the library fills all 1024
            // bytes with no zero, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException; bytes above 127 decode as '?'.
            Barcode = Barcode.Substring(0, Barcode.IndexOf('\0'));
            return retval;
        }
    }

    /// <summary>
    /// P/Invoke declarations for the magnetic card library; each function takes the port first and
    /// a byte buffer last that receives the library's error text.
    /// </summary>
    class zt607
    {
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_ReadData2(short nPort, byte[] Data, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_WriteData2(short nPort, byte[] Data, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_ReadData3(short nPort, byte[] Data, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_WriteData3(short nPort, byte[] Data, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_ReadData23(short nPort, byte[] pchRTrack2, byte[] pchRTrack3, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_WriteData23(short nPort, byte[] pchRTrack2, byte[] pchRTrack3, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_ReadData123(short nPort, byte[] pchRTrack1, byte[] pchRTrack2, byte[] pchRTrack3, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_WriteData123(short nPort, byte[] pchRTrack1, byte[] pchRTrack2, byte[] pchRTrack3, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_WriteData12(short nPort, byte[] pchRTrack1, byte[] pchRTrack2, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_Reset(short nPort, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_SetBaudRate(short nPort, Int64 nBaudRate, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_SetDensity(short nPort, char chDensity, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_SetVerifyMode(short nPort, char chVerifyMode, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_ReadVersion(short nPort, byte[] Version, byte[] pchErrMsg);
        [DllImport("zt607.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected static extern short gMagCard_SetCharSet(short nPort, Int64 nCharSet, byte[] pchErrMsg);
    }

    /// <summary>
    /// Managed wrapper for the card library. Every method allocates fresh 1024-byte buffers, calls
    /// one native function with the current m_port, and cuts each output buffer at its first zero
    /// byte into a string; the native return code is passed back unchanged.
    /// </summary>
    class CardReader : zt607
    {
        protected short m_port;
        public CardReader(short port)
        {
            m_port = port;
        }
        /// <summary>
        /// Unlike BarcodeReader, the port can be changed after construction; each later call uses
        /// whatever value is current at that moment.
        /// </summary>
        public short Port
        {
            get
            {
                return m_port;
            }
            set
            {
                m_port = value;
            }
        }
        /// <summary>
        /// Track data and error text come back in separate buffers, so both out strings are set
        /// whatever the return code is, and either may be empty if the library leaves its buffer
        /// zeroed.
        /// </summary>
        public short ReadData_Track2(out string DataTrack2, out string Error)
        {
            Byte[] dtrack2 = new Byte[1024];
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_ReadData2(m_port, dtrack2, err);
            DataTrack2 = System.Text.Encoding.ASCII.GetString(dtrack2);
            // Same cut-off rule as for the barcode: a buffer with no zero byte makes Substring
            // throw, so a read longer than 1023 characters fails with an exception instead of
            // returning.
            DataTrack2 = DataTrack2.Substring(0, DataTrack2.IndexOf('\0'));
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// A null DataTrack2 throws NullReferenceException at .Length before any native call; a
        /// string longer than 1024 characters makes GetBytes throw ArgumentException because the
        /// buffer is too small.
        /// </summary>
        public short WriteData_Track2(string DataTrack2, out string Error)
        {
            Byte[] dtrack2 = new Byte[1024];
            Byte[] err = new Byte[1024];
            // The string's bytes go into the zeroed buffer, so a zero byte follows them.
            // ASCII.GetBytes writes '?' for any character outside 0–127.
            System.Text.Encoding.ASCII.GetBytes(DataTrack2, 0, DataTrack2.Length, dtrack2, 0);
            // At exactly 1024 characters the input buffer has no room left for a terminating zero
            // byte.
            Int16 retval = gMagCard_WriteData2(m_port, dtrack2, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        public short ReadData_Track3(out string DataTrack3, out string Error)
        {
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_ReadData3(m_port, dtrack3, err);
            DataTrack3 = System.Text.Encoding.ASCII.GetString(dtrack3);
            DataTrack3 = DataTrack3.Substring(0, DataTrack3.IndexOf('\0'));
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        public short WriteData_Track3(string DataTrack3, out string Error)
        {
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            System.Text.Encoding.ASCII.GetBytes(DataTrack3, 0, DataTrack3.Length, dtrack3, 0);
            Int16 retval = gMagCard_WriteData3(m_port, dtrack3, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Reads tracks 2 and 3 in a single native call; the three outputs are decoded in the order
        /// track 2, track 3, error, and any one of them lacking a zero byte throws before the rest
        /// are set.
        /// </summary>
        public short ReadData_Track23(out string DataTrack2, out string DataTrack3, out string Error)
        {
            Byte[] dtrack2 = new Byte[1024];
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_ReadData23(m_port, dtrack2, dtrack3, err);
            DataTrack2 = System.Text.Encoding.ASCII.GetString(dtrack2);
            DataTrack2 = DataTrack2.Substring(0, DataTrack2.IndexOf('\0'));
            DataTrack3 = System.Text.Encoding.ASCII.GetString(dtrack3);
            DataTrack3 = DataTrack3.Substring(0, DataTrack3.IndexOf('\0'));
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Both tracks are encoded before the single native call, so an encoding exception on
        /// either string means nothing is written to the card.
        /// </summary>
        public short WriteData_Track23(string DataTrack2, string DataTrack3, out string Error)
        {
            Byte[] dtrack2 = new Byte[1024];
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            System.Text.Encoding.ASCII.GetBytes(DataTrack2, 0, DataTrack2.Length, dtrack2, 0);
            System.Text.Encoding.ASCII.GetBytes(DataTrack3, 0, DataTrack3.Length, dtrack3, 0);
            Int16 retval = gMagCard_WriteData23(m_port, dtrack2, dtrack3, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Same pattern as the track 2 and 3 read, widened to all three tracks with four separate
        /// 1024-byte buffers.
        /// </summary>
        public short ReadData_Track123(out string DataTrack1, out string DataTrack2, out string DataTrack3, out string Error)
        {
            Byte[] dtrack1 = new Byte[1024];
            Byte[] dtrack2 = new Byte[1024];
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_ReadData123(m_port, dtrack1, dtrack2, dtrack3, err);
            DataTrack1 = System.Text.Encoding.ASCII.GetString(dtrack1);
            DataTrack1 = DataTrack1.Substring(0, DataTrack1.IndexOf('\0'));
            DataTrack2 = System.Text.Encoding.ASCII.GetString(dtrack2);
            DataTrack2 = DataTrack2.Substring(0, DataTrack2.IndexOf('\0'));
            DataTrack3 = System.Text.Encoding.ASCII.GetString(dtrack3);
            DataTrack3 = DataTrack3.Substring(0, DataTrack3.IndexOf('\0'));
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// All three strings are encoded into their own buffers first; failure on any of them
        /// throws before the device is touched.
        /// </summary>
        public short WriteData_Track123(string DataTrack1, string DataTrack2, string DataTrack3, out string Error)
        {
            Byte[] dtrack1 = new Byte[1024];
            Byte[] dtrack2 = new Byte[1024];
            Byte[] dtrack3 = new Byte[1024];
            Byte[] err = new Byte[1024];
            System.Text.Encoding.ASCII.GetBytes(DataTrack1, 0, DataTrack1.Length, dtrack1, 0);
            System.Text.Encoding.ASCII.GetBytes(DataTrack2, 0, DataTrack2.Length, dtrack2, 0);
            System.Text.Encoding.ASCII.GetBytes(DataTrack3, 0, DataTrack3.Length, dtrack3, 0);
            Int16 retval = gMagCard_WriteData123(m_port, dtrack1, dtrack2, dtrack3, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Writes tracks 1 and 2 together; unlike the other combinations there is no matching
        /// combined read method for this pair.
        /// </summary>
        public short WriteData_Track12(string DataTrack1, string DataTrack2, out string Error)
        {
            Byte[] dtrack1 = new Byte[1024];
            Byte[] dtrack2 = new Byte[1024];
            Byte[] err = new Byte[1024];
            System.Text.Encoding.ASCII.GetBytes(DataTrack1, 0, DataTrack1.Length, dtrack1, 0);
            System.Text.Encoding.ASCII.GetBytes(DataTrack2, 0, DataTrack2.Length, dtrack2, 0);
            Int16 retval = gMagCard_WriteData12(m_port, dtrack1, dtrack2, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Only the error buffer is needed here; the result is the native code plus whatever
        /// message the library wrote.
        /// </summary>
        public short Reset(out string Error)
        {
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_Reset(m_port, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// Int64 matches the 64-bit parameter type in the extern declaration, so the value is
        /// passed without narrowing.
        /// </summary>
        public short SetBaudRate(Int64 nBaudRate, out string Error)
        {
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_SetBaudRate(m_port, nBaudRate, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        public short SetDensity(char chDensity, out string Error)
        {
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_SetDensity(m_port, chDensity, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        public short SetVerifyMode(char chVerifyMode, out string Error)
        {
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_SetVerifyMode(m_port, chVerifyMode, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// The version text uses the same 1024-byte buffer and first-zero cut-off as the track
        /// reads.
        /// </summary>
        public short ReadVersion(out string Version, out string Error)
        {
            Byte[] p_version = new Byte[1024];
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_ReadVersion(m_port, p_version, err);
            Version = System.Text.Encoding.ASCII.GetString(p_version);
            Version = Version.Substring(0, Version.IndexOf('\0'));
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
        /// <summary>
        /// The character set value is passed straight through as a 64-bit integer; no check is done
        /// on the managed side.
        /// </summary>
        public short SetCharSet(Int64 nCharSet, out string Error)
        {
            Byte[] err = new Byte[1024];
            Int16 retval = gMagCard_SetCharSet(m_port, nCharSet, err);
            Error = System.Text.Encoding.ASCII.GetString(err);
            Error = Error.Substring(0, Error.IndexOf('\0'));
            return retval;
        }
    }

    /// <summary>
    /// Entry point; the settings fields are written once in Main and then handed to MainForm.
    /// </summary>
    static class Program
    {
        static string app_name;
        static string culture;
        static string manager_url;
        static string cashdesk_url;
        static string terminal_url;
        static string cashdesk_code;
        static Int16 smartcardreader_comport;
        static UInt32 smartcard_pass;
        static Int16 barcodereader_com_port;
        static bool print_ticket_auto;

        /// <summary>
        /// Null until Main has read every setting and built the form; stays null if startup stops
        /// on a settings error.
        /// </summary>
        static MainForm mf;
        /// <summary>
        /// Gives other code access to the running main form; callers that run before Main creates
        /// the form get null.
        /// </summary>
        public static MainForm MF
        {
            get
            {
                return mf;
            }
        }

        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Declared outside the try so the later reads can use it after construction succeeds.
            AppSettingsReader appsettings_reader;
            // Читаем параметры из конфигурации
            try
            {
                appsettings_reader = new AppSettingsReader();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                return;
            }
            // AppName
            try
            {
                // AppSettingsReader.GetValue throws InvalidOperationException when the key is
                // absent from appSettings; the bare catch turns that into a message and ends
                // startup.
                app_name = (string)appsettings_reader.GetValue("AppName", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("AppName is not defined in configuration file");
                return;
            }
            // Culture
            try
            {
                culture = (string)appsettings_reader.GetValue("Culture", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Culture is not defined in configuration file");
                return;
            }
            // The comparison is ordinal and case-sensitive, so any value except exactly "ru-RU"
            // becomes "en-US". Example: "de-DE" and "ru-ru" both become "en-US".
            if (culture != "ru-RU") culture = "en-US";
            // ManagerURL
            try
            {
                manager_url = (string)appsettings_reader.GetValue("ManagerURL", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("ManagerURL is not defined in configuration file");
                return;
            }
            // CashDeskURL
            try
            {
                cashdesk_url = (string)appsettings_reader.GetValue("CashDeskURL", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("CashDeskURL is not defined in configuration file");
                return;
            }
            // TerminalURL
            try
            {
                terminal_url = (string)appsettings_reader.GetValue("TerminalURL", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("TerminalURL is not defined in configuration file");
                return;
            }
            // CashDeskCode
            try
            {
                cashdesk_code = (string)appsettings_reader.GetValue("CashDeskCode", typeof(string));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("CashDeskCode is not defined in configuration file");
                return;
            }
            // SmartCardReader_COM_Port
            try
            {
                // Int16.Parse also throws on text such as "COM3" or on a number above 32767; the
                // catch shows the same "not defined" message in those cases.
                smartcardreader_comport = Int16.Parse((string)appsettings_reader.GetValue("SmartCardReader_COM_Port", typeof(string)));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("SmartCardReader_COM_Port is not defined in configuration file");
                return;
            }
            // SmartCard_Password
            try
            {
                string strpass = (string)appsettings_reader.GetValue("SmartCard_Password", typeof(string));
                // The value is read as hex without a prefix. Example: "1A2B" gives 6699, while
                // "0x1A2B" throws FormatException and shows the not-defined message.
                smartcard_pass = UInt32.Parse(strpass, NumberStyles.HexNumber);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("SmartCard_Password is not defined in configuration file");
                return;
            }
            // BarcodeReader_COM_Port
            try
            {
                barcodereader_com_port = Int16.Parse((string)appsettings_reader.GetValue("BarcodeReader_COM_Port", typeof(string)));
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("BarcodeReader_COM_Port is not defined in configuration file");
                return;
            }
            // PrintTicketAuto
            try
            {
                string strprinttc = (string)appsettings_reader.GetValue("PrintTicketAuto", typeof(string));
                // Only the exact lowercase text "true" turns the option on; "True", "1" or "yes"
                // all give false with no error.
                print_ticket_auto = (strprinttc == "true");
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("PrintTicketAuto is not defined in configuration file");
                return;
            }

            // Both calls must run before the first window is created;
            // SetCompatibleTextRenderingDefault throws InvalidOperationException if a window
            // already exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The argument order must match the MainForm constructor's parameter order, and mf is
            // set here so MF is usable while the form runs.
            mf = new MainForm(app_name, culture, manager_url, cashdesk_url, terminal_url, cashdesk_code, smartcardreader_comport, smartcard_pass, barcodereader_com_port, print_ticket_auto);
            // Blocks on this thread's message loop until the main form closes, and Main returns
            // after that.
            Application.Run(mf);
        }
    }
}
