/*
 * Each test points ZT607_CARD at a fresh path under the temp folder and deletes it afterwards. The
 * first test writes track combinations and reads them back, showing that each write replaces only
 * the tracks it names. The second reads without creating the file and expects a non-zero return
 * with the error "No card". The third writes a three-line card, clicks "Read card" on a shown
 * MainForm and checks the track boxes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ManagerCash.Tests
{
    /// <summary>
    /// Through the stand-in for zt607.dll, whose card is the file that ZT607_CARD names.
    /// </summary>
    public class CardReaderTests : IDisposable
    {
        /// <summary>
        /// Unlike GetTempFileName, this does not create the file, so a test that never writes one
        /// sees no card; File.Delete does not throw when the file is missing.
        /// </summary>
        string m_card_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".card");

        public CardReaderTests()
        {
            Environment.SetEnvironmentVariable("ZT607_CARD", m_card_file);
        }

        public void Dispose()
        {
            File.Delete(m_card_file);
        }

        [Fact]
        public void WrittenTracksReadBack()
        {
            CardReader reader = new CardReader(1);
            string track1, track2, track3, error;
            Assert.Equal(0, reader.WriteData_Track123("%B1234^CARDHOLD?", "1234567890123456", "3333", out error));
            // Only track 2 changes, so the read below still returns track 1 and track 3 from the
            // previous write.
            Assert.Equal(0, reader.WriteData_Track2("12345678", out error));
            Assert.Equal(0, reader.ReadData_Track123(out track1, out track2, out track3, out error));
            Assert.Equal(new[] { "%B1234^CARDHOLD?", "12345678", "3333" }, new[] { track1, track2, track3 });
            // Replaces tracks 1 and 2, and the next line replaces track 3 with 32 characters.
            Assert.Equal(0, reader.WriteData_Track12("%B5678^NEW^NAME?", "22", out error));
            Assert.Equal(0, reader.WriteData_Track3("87654321876543218765432187654321", out error));
            Assert.Equal(0, reader.ReadData_Track123(out track1, out track2, out track3, out error));
            Assert.Equal(new[] { "%B5678^NEW^NAME?", "22", "87654321876543218765432187654321" }, new[] { track1, track2, track3 });
            // Track 1 keeps "%B5678^NEW^NAME?" from the write above.
            Assert.Equal(0, reader.WriteData_Track23("2222222222222222", "3", out error));
            Assert.Equal(0, reader.ReadData_Track2(out track2, out error));
            Assert.Equal("2222222222222222", track2);
            Assert.Equal(0, reader.ReadData_Track3(out track3, out error));
            Assert.Equal("3", track3);
            Assert.Equal(0, reader.ReadData_Track23(out track2, out track3, out error));
            // On success the error comes back as an empty string.
            Assert.Equal(new[] { "2222222222222222", "3", "" }, new[] { track2, track3, error });
        }

        [Fact]
        public void NoCardGivesTheReadersTrimmedError()
        {
            string track2, error;
            Assert.NotEqual(0, new CardReader(1).ReadData_Track2(out track2, out error));
            Assert.Equal("No card", error);
        }

        [Fact]
        public void ReadCardShowsTracks2And3()
        {
            // One line per track, tracks 1 to 3 in order; the form shows only the second and third
            // lines.
            File.WriteAllLines(m_card_file, new[] { "track one", "track two", "track three" });
            MainForm form = StartTests.NewForm();
            form.Show();
            try
            {
                form.Controls.OfType<Button>().Single(b => b.Text == "Read card").PerformClick();
                // The first two text boxes are the track 2 and track 3 boxes, because of the
                // constructor's add order.
                TextBox[] text_boxes = form.Controls.OfType<TextBox>().ToArray();
                Assert.Equal("track two", text_boxes[0].Text);
                Assert.Equal("track three", text_boxes[1].Text);
            }
            finally
            {
                form.Close();
            }
        }
    }
}
