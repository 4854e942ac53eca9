/*
 * Drives CyviraRDRControl against a reader library under stubs/ that takes its reader serials from
 * CYVIRA_READERS. xUnit builds a new CyviraTests for each test, so the constructor resets the
 * variable and closes any open reader before every test. The tests cover listing readers and
 * opening one by serial, RF parameter round trips, command answers, and the errors raised when
 * nothing is open.
 */
using System;
using System.Linq;
using AldaTo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs CyviraRDRControl on the reader stand-in of stubs/, whose readers come from CYVIRA_READERS.
    /// </summary>
    public class CyviraTests
    {
        public CyviraTests()
        {
            Environment.SetEnvironmentVariable("CYVIRA_READERS", "SN-0001;SN-0002");
            // Closing first means each test starts with no reader open, which the no-reader test
            // relies on.
            CyviraRDRControl.RDR_CloseComm();
        }

        [Fact]
        public void OpensAListedReaderBySlotAndReadsItsSerialNumber()
        {
            string[] readers = CyviraRDRControl.RDR_ListReaders();
            Assert.Equal(2, readers.Length);
            // List entries may carry trailing NUL characters; they are trimmed only for this
            // comparison.
            Assert.Equal("SN-0002", readers[1].TrimEnd('\0'));

            CyviraRDRControl.RDR_OpenComm(readers[1]);
            // The untrimmed list entry is both what OpenComm accepts and what GetSerialNumber
            // returns; the trimmed form throws FormatException, as the last test shows.
            Assert.Equal(readers[1], CyviraRDRControl.RDR_GetSerialNumber());
            CyviraRDRControl.RDR_CloseComm();
        }

        [Fact]
        public void RFParamsAreReadBackAsSet()
        {
            byte[] staticParams = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            // Static runs 0..127 and dynamic runs 255..128, so reading one set back as the other
            // would fail.
            byte[] dynamicParams = Enumerable.Range(0, 128).Select(i => (byte)(255 - i)).ToArray();
            CyviraRDRControl.RDR_OpenComm();

            CyviraRDRControl.RDR_SetStaticRFParams(staticParams);
            CyviraRDRControl.RDR_SetDynamicRFParams(dynamicParams);
            Assert.Equal(staticParams, CyviraRDRControl.RDR_GetStaticRFParams());
            Assert.Equal(dynamicParams, CyviraRDRControl.RDR_GetDynamicRFParams());
        }

        [Fact]
        public void SendCommandReturnsTheReadersAnswer()
        {
            CyviraRDRControl.RDR_OpenComm();

            byte[] answer = CyviraRDRControl.RDR_SendCommand(0x6F, 0, new byte[] { 0x00, 0xB0, 0x00 });
            Assert.Equal(new byte[] { 0x00, 0xB0, 0x00 }, answer);
        }

        [Fact]
        public void CallsWithNoReaderOpenThrowTheNativeCode()
        {
            CyviraRDRException ex = Assert.Throws<CyviraRDRException>(() => CyviraRDRControl.RDR_StartPolling());
            Assert.NotEqual(0, ex.ErrCode);
        }

        [Fact]
        public void OpenCommWithATrimmedSerialThrowsFormatException()
        {
            Assert.Throws<FormatException>(() => CyviraRDRControl.RDR_OpenComm("SN-0001"));
        }
    }
}
