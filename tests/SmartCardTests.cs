/*
 * Drives SCardManager, SCardConnection and the encoder's Program.Main through a WinSCard library
 * under stubs/ that is configured by WINSCARD_READERS. That variable is a ';'-separated list in
 * which "name=ATR hex" is a reader holding a card and a bare name is an empty reader. Each test
 * sets the variable, directly or through Manager, before a context is established. The helpers
 * build on one another: Manager sets the readers and opens a user-scope context, Connected adds a
 * shared connection to Reader A, and State builds a reader-state entry for GetStatusChange.
 */
using System;
using System.Threading.Tasks;
using AldaTo;
using SmartCtlessEncoder;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs AldaTo on the WinSCard stand-in of stubs/, whose readers come from WINSCARD_READERS.
    /// </summary>
    public class SmartCardTests
    {
        /// <summary>
        /// Forty hex digits, so the card's ATR is 20 bytes and ends in 0x6A, as GetStatus and
        /// GetStatusChange report below.
        /// </summary>
        const string Atr = "3B8F8001804F0CA000000306030001000000006A";

        static SCardManager Manager(string readers)
        {
            Environment.SetEnvironmentVariable("WINSCARD_READERS", readers);
            SCardManager manager = new SCardManager();
            manager.EstablishContext(SCOPE.User);
            return manager;
        }

        static SCardConnection Connected(string readers)
        {
            // Every readers string passed here must contain Reader A, or Connect throws unknown
            // reader.
            SCardConnection connection = Manager(readers).CreateConnection("Reader A");
            connection.Connect(SHARE.Shared, PROTOCOL.T0orT1);
            return connection;
        }

        static SCARD_READERSTATE State(string reader, SCARD_STATE current)
        {
            // rgbAtr gets a 36-byte buffer for the ATR that GetStatusChange fills in; cbAtr then
            // tells how many bytes were used.
            return new SCARD_READERSTATE { szReader = reader, dwCurrentState = (uint)current, rgbAtr = new byte[36] };
        }

        [Fact]
        public void EncoderExitsWithSuccessForACardAndExceptionForEmptyReaders()
        {
            Environment.SetEnvironmentVariable("WINSCARD_READERS", "Reader B;Reader A=" + Atr);
            Assert.Equal((int)ExitStatus.SUCCESS, Program.Main());

            Environment.SetEnvironmentVariable("WINSCARD_READERS", "Reader B;Reader C");
            // With only empty readers, Main reports EXCEPTION rather than READERNOTPRESENT.
            Assert.Equal((int)ExitStatus.EXCEPTION, Program.Main());
        }

        [Fact]
        public void CardSessionReportsStatusReconnectsAndDisconnects()
        {
            SCardManager manager = Manager("Reader B;Reader A=" + Atr);
            // The list comes back in name order, not in the order given in the variable.
            Assert.Equal(new[] { "Reader A", "Reader B" }, manager.ListReaders());
            SCardConnection connection = manager.CreateConnection("Reader A");
            connection.Connect(SHARE.Shared, PROTOCOL.T0orT1);

            string[] names;
            STATE state;
            PROTOCOL protocol;
            byte[] atr = connection.GetStatus(out names, out state, out protocol);
            Assert.Equal(new[] { "Reader A" }, names);
            Assert.Equal(20, atr.Length);
            // Connecting with T0orT1 settles on T1 here; the Reconnect below, which asks for T0
            // alone, switches the connection to T0.
            Assert.Equal(PROTOCOL.T1, protocol);

            connection.Reconnect(SHARE.Shared, PROTOCOL.T0, DISCONNECT.Reset);
            connection.GetStatus(out names, out state, out protocol);
            Assert.Equal(PROTOCOL.T0, protocol);

            connection.Disconnect(DISCONNECT.Unpower);
            Assert.False(connection.Connected);
            // After Disconnect the handle is gone, so further calls throw SCARD_E_INVALID_HANDLE.
            SCardException ex = Assert.Throws<SCardException>(() => connection.GetStatus(out names, out state, out protocol));
            Assert.Equal(SCardException.SCARD_E_INVALID_HANDLE, ex.ErrCode);
            manager.ReleaseContext();
        }

        [Fact]
        public void TransmitReturnsTheCardsAnswer()
        {
            SCardConnection connection = Connected("Reader A=" + Atr);
            byte[] apdu = { 0x00, 0xA4, 0x04, 0x00, 0x03, 0x01, 0x02, 0x03 };

            // The 8-byte APDU ends with the three data bytes 01 02 03, and the answer returns them
            // followed by 90 00; sending only the first 2 bytes gives 67 00 instead.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x90, 0x00 }, connection.Transmit(apdu, (uint)apdu.Length));
            Assert.Equal(new byte[] { 0x67, 0x00 }, connection.Transmit(apdu, 2));
            // The third argument limits the receive buffer to 3 bytes, too small for the 5-byte
            // answer, so the call throws instead of truncating.
            SCardException ex = Assert.Throws<SCardException>(() => connection.TransmitEx(apdu, (uint)apdu.Length, 3));
            Assert.Equal(SCardException.SCARD_E_INSUFFICIENT_BUFFER, ex.ErrCode);
        }

        [Fact]
        public void ControlEchoesAndGivesNullForNoBytes()
        {
            SCardConnection connection = Connected("Reader A=" + Atr);

            Assert.Equal(new byte[] { 1, 2, 3 }, connection.Control(0x42000C00, new byte[] { 1, 2, 3 }, 3, 16));
            // With no input bytes, Control returns null rather than an empty array.
            Assert.Null(connection.Control(0x42000C00, null, 0, 0));
        }

        [Fact]
        public void EndTransactionNeedsBeginTransaction()
        {
            SCardConnection connection = Connected("Reader A=" + Atr);

            SCardException ex = Assert.Throws<SCardException>(() => connection.EndTransaction(DISCONNECT.Leave));
            Assert.Equal(SCardException.SCARD_E_NOT_TRANSACTED, ex.ErrCode);
            connection.BeginTransaction();
            connection.EndTransaction(DISCONNECT.Leave);
        }

        [Fact]
        public async Task GetStatusChangeReportsACardTimesOutAndIsCancelled()
        {
            SCardManager manager = Manager("Reader A=" + Atr);

            SCARD_READERSTATE[] states = { State("Reader A", SCARD_STATE.SCARD_STATE_UNAWARE) };
            // Starting from UNAWARE, the call returns 0 at once, marks the reader PRESENT and
            // CHANGED, and copies its 20-byte ATR into rgbAtr.
            Assert.Equal(0, manager.GetStatusChange(1000, states));
            Assert.Equal((uint)(SCARD_STATE.SCARD_STATE_PRESENT | SCARD_STATE.SCARD_STATE_CHANGED), states[0].dwEventState);
            Assert.Equal(20u, states[0].cbAtr);
            Assert.Equal(0x6A, states[0].rgbAtr[19]);

            states = new[] { State("Reader A", SCARD_STATE.SCARD_STATE_PRESENT) };
            // When the current state is already PRESENT nothing changes, so after 50 ms the code
            // 0x8010000A comes back as a return value, not as an exception.
            Assert.Equal(unchecked((int)0x8010000A), manager.GetStatusChange(50, states));

            // Unlike the timeout, a cancelled wait throws. Cancel is repeated every 50 ms until
            // the task finishes, since the test cannot tell when the background call has begun
            // waiting.
            Task<SCardException> waiting = Task.Run(() => Assert.Throws<SCardException>(() => manager.GetStatusChange(10000, states)));
            while (await Task.WhenAny(waiting, Task.Delay(50)) != waiting)
            {
                manager.Cancel();
            }
            Assert.Equal(SCardException.SCARD_E_CANCELLED, (await waiting).ErrCode);
        }

        [Fact]
        public void ConnectToAnUnknownReaderThrowsWithItsMessage()
        {
            SCardConnection connection = Manager("Reader A=" + Atr).CreateConnection("Reader Z");

            SCardException ex = Assert.Throws<SCardException>(() => connection.Connect(SHARE.Shared, PROTOCOL.T0orT1));
            Assert.Equal(SCardException.SCARD_E_UNKNOWN_READER, ex.ErrCode);
            // The exception carries the description of the code as its message.
            Assert.Equal("The specified reader name is not recognized.", ex.Message);
        }

        [Fact]
        public void MessageAddsTheCodesLineOnlyInsideTheRange()
        {
            // For 0x8010000A the caller's text gets CRLF and that code's description appended; for
            // code 5 the text is left unchanged.
            Assert.Equal("SCardCancel error\r\nThe user-specified timeout value has expired.",
                new SCardException("SCardCancel error", unchecked((int)0x8010000A)).Message);
            Assert.Equal("SCardCancel error", new SCardException("SCardCancel error", 5).Message);
        }
    }
}
