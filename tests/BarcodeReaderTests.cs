/*
 * Each test gets its own empty temporary file, whose path goes into ARGOX_BARCODES before the test
 * and which is deleted afterwards. Tests write barcodes into it one per line. One test drives
 * BarcodeReader directly, and the other shows a MainForm and pumps messages until its polling
 * timer fills the barcode box.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ManagerCash.Tests
{
    /// <summary>
    /// Through the stand-in for ArgoxAS8150_Dll.dll, which scans the lines of the file that
    /// ARGOX_BARCODES names.
    /// </summary>
    public class BarcodeReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with a fresh empty file.
        /// </summary>
        string m_barcodes_file = Path.GetTempFileName();

        public BarcodeReaderTests()
        {
            Environment.SetEnvironmentVariable("ARGOX_BARCODES", m_barcodes_file);
        }

        public void Dispose()
        {
            File.Delete(m_barcodes_file);
        }

        [Fact]
        public void HandsOutBarcodesInOrderThenNone()
        {
            File.WriteAllLines(m_barcodes_file, new[] { "4006381333931", "12345670" });
            BarcodeReader reader = new BarcodeReader(2);
            string barcode;
            Assert.Equal(0, reader.Initialize());
            Assert.Equal(0, reader.GetBarcode(out barcode));
            Assert.Equal("4006381333931", barcode);
            Assert.Equal(0, reader.GetBarcode(out barcode));
            Assert.Equal("12345670", barcode);
            // After both lines are used, the call returns 1 with an empty string.
            Assert.Equal(1, reader.GetBarcode(out barcode));
            Assert.Equal("", barcode);
            Assert.Equal(0, reader.Deinitialize());
        }

        [Fact]
        public void FormShowsAScannedBarcode()
        {
            MainForm form = StartTests.NewForm();
            form.Show();
            try
            {
                // Written after Show, so OnLoad has already initialized the reader and started the
                // timer.
                File.WriteAllText(m_barcodes_file, "4006381333931\n");
                TextBox barcode = form.Controls.OfType<TextBox>().Last();
                // Allows five seconds, during which DoEvents lets the 500 ms timer tick on this
                // thread.
                DateTime until = DateTime.Now.AddSeconds(5);
                while (barcode.Text == "" && DateTime.Now < until) Application.DoEvents();
                Assert.Equal("4006381333931", barcode.Text);
            }
            finally
            {
                form.Close();
            }
        }
    }
}
