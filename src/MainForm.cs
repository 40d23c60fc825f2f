/*
 * Builds a small window whose three page buttons open fixed addresses through the system shell,
 * whose "Read card" button fills the first two text boxes with tracks 2 and 3, and whose last text
 * box shows barcodes. The constructor stores the settings, sets the thread's culture and creates
 * both readers, but the barcode reader is only initialized in OnLoad. If that succeeds, a 500 ms
 * Windows Forms timer polls it, and closing the form stops the timer and deinitializes the reader.
 * Failures from reading the card, initializing the barcode reader or opening a page are shown in
 * message boxes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace ManagerCash
{
    /// <summary>
    /// The cash desk's main window: opens the manager, cash desk and terminal pages, reads the card in
    /// the card reader and shows each barcode scanned.
    /// </summary>
    class MainForm : Form
    {
        string m_manager_url;
        string m_cashdesk_url;
        string m_terminal_url;
        // Nothing in the program says yet what consumes these two settings.
        UInt32 m_smartcard_pass;
        bool m_print_ticket_auto;
        CardReader m_card_reader;
        TextBox m_track2;
        TextBox m_track3;
        BarcodeReader m_barcode_reader;
        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so ReadBarcode can set the text box
        /// directly; it stays stopped until OnLoad starts it.
        /// </summary>
        System.Windows.Forms.Timer m_barcode_timer = new System.Windows.Forms.Timer();
        TextBox m_barcode;

        public MainForm(string app_name, string culture, string manager_url, string cashdesk_url, string terminal_url, string cashdesk_code, Int16 smartcardreader_comport, UInt32 smartcard_pass, Int16 barcodereader_com_port, bool print_ticket_auto)
        {
            // Changes the culture of the thread that builds the form; an unknown culture name
            // makes the CultureInfo constructor throw, so no form is created.
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
            m_manager_url = manager_url;
            m_cashdesk_url = cashdesk_url;
            m_terminal_url = terminal_url;
            m_smartcard_pass = smartcard_pass;
            m_print_ticket_auto = print_ticket_auto;
            m_card_reader = new CardReader(smartcardreader_comport);
            m_barcode_reader = new BarcodeReader(barcodereader_com_port);
            // Polls twice a second; a barcode can take up to half a second to appear.
            m_barcode_timer.Interval = 500;
            m_barcode_timer.Tick += delegate { ReadBarcode(); };

            // With app_name "ManagerCash" and cashdesk_code "1" the caption is "ManagerCash - 1",
            // which StartTests checks.
            Text = app_name + " - " + cashdesk_code;
            ClientSize = new Size(340, 160);
            // Buttons start at x 10, 120 and 230 and are 100 wide, leaving 10-pixel gaps in the
            // 340-wide client area.
            AddButton("Manager", 10, 10, delegate { OpenURL(m_manager_url); });
            AddButton("Cash desk", 120, 10, delegate { OpenURL(m_cashdesk_url); });
            AddButton("Terminal", 230, 10, delegate { OpenURL(m_terminal_url); });
            AddButton("Read card", 10, 50, delegate { ReadCard(); });
            // The add order matters: the tests take the first two text boxes as tracks 2 and 3 and
            // the last one as the barcode box.
            m_track2 = AddTextBox(120, 50);
            m_track3 = AddTextBox(120, 80);
            m_barcode = AddTextBox(120, 120);
        }

        void AddButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            // Every button is 100 by 30 pixels.
            button.SetBounds(x, y, 100, 30);
            button.Click += click;
            Controls.Add(button);
        }

        TextBox AddTextBox(int x, int y)
        {
            TextBox text_box = new TextBox();
            // Read-only so the boxes only display reader output.
            text_box.ReadOnly = true;
            text_box.SetBounds(x, y, 210, 25);
            Controls.Add(text_box);
            return text_box;
        }

        /// <summary>
        /// Shows tracks 2 and 3 of the card in the reader, or the reader's error text.
        /// </summary>
        void ReadCard()
        {
            string track2, track3, error;
            try
            {
                // A non-zero return means failure, and error then holds the reader's text; the
                // track boxes keep their previous contents.
                if (m_card_reader.ReadData_Track23(out track2, out track3, out error) != 0)
                {
                    System.Windows.Forms.MessageBox.Show(error);
                    return;
                }
            }
            catch (DllNotFoundException ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                return;
            }
            // Reached only after a zero return.
            m_track2.Text = track2;
            m_track3.Text = track3;
        }

        /// <summary>
        /// Starts polling the barcode reader once it is initialized.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            short retval;
            try
            {
                // A missing library or a non-zero code leaves the timer stopped, so no polling
                // happens and OnFormClosed skips Deinitialize.
                retval = m_barcode_reader.Initialize();
            }
            catch (DllNotFoundException ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
                return;
            }
            if (retval != 0)
            {
                System.Windows.Forms.MessageBox.Show("Error: the barcode reader's Initialize returned " + retval.ToString());
                return;
            }
            m_barcode_timer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer's Enabled state marks a successful Initialize, so Deinitialize runs only
            // for a reader that was initialized.
            if (m_barcode_timer.Enabled)
            {
                m_barcode_timer.Stop();
                m_barcode_reader.Deinitialize();
            }
            base.OnFormClosed(e);
        }

        void ReadBarcode()
        {
            string barcode;
            // A non-zero return, such as 1 once no barcode is waiting, leaves the last barcode on
            // screen.
            if (m_barcode_reader.GetBarcode(out barcode) == 0) m_barcode.Text = barcode;
        }

        /// <summary>
        /// Opens the page in the system's browser.
        /// </summary>
        void OpenURL(string url)
        {
            try
            {
                // The shell opens the address with its default handler; any failure, including an
                // empty address, is shown rather than thrown.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message);
            }
        }
    }
}
