/*
 * Static P/Invoke wrapper over the native CyviraRdrControl.dll reader library, with an internal
 * extern import paired with a public method for each native function. Most wrappers allocate any
 * fixed-size buffers, call the import and turn a nonzero status into a CyviraRDRException. The
 * class keeps no state of its own. A session is opened with either RDR_OpenComm overload and
 * closed with RDR_CloseComm. The overload taking a serial accepts a 32-character string such as an
 * entry returned by RDR_ListReaders. Returned arrays are new managed arrays, sized from the length
 * the native side reports or fixed at 32 or 128 bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace AldaTo {
    /// <summary>
    /// Class wrapper for CyviraRdrControl.dll
    /// </summary>
    public class CyviraRDRControl {
        /// <summary>
        /// Capacity of the reply buffer RDR_SendCommand hands to the native call; the same value is
        /// passed in as the starting size.
        /// </summary>
        internal const int MAX_CCID_DATA_SIZE = 254;


        /// <summary>
        /// Every import here returns an int status where zero means success; the public wrappers
        /// turn any other value into an CyviraRDRException.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_OpenComm")]
        internal static extern int _RDR_OpenComm();

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_CloseComm")]
        internal static extern int _RDR_CloseComm();

        /// <summary>
        /// The wrapper passes lpBytesReturned in as the capacity of lpOutputBuffer and reads it
        /// back as the reply length.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SendCommand")]
        internal static extern int _RDR_SendCommand(
            byte byMessageType,
            byte bySlot,
            byte[] lpInputBuffer,
            uint nInBufferSize,
            byte[] lpOutputBuffer,
            ref uint lpBytesReturned);

        /// <summary>
        /// The version comes back only through the two ref bytes.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetFirmwareVersion")]
        internal static extern int _RDR_GetFirmwareVersion(
            ref byte byMajor,
            ref byte byMinor);

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetSerialNumber")]
        internal static extern int _RDR_GetSerialNumber(
            byte[] lpSerialNumber);

        /// <summary>
        /// UnmanagedType.Bool marshals the flag as a 4-byte Win32 BOOL rather than a single byte.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetRF")]
        internal static extern int _RDR_SetRF(
            [MarshalAs(UnmanagedType.Bool)]bool bActive);


        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_StopPolling")]
        internal static extern int _RDR_StopPolling();

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_StartPolling")]
        internal static extern int _RDR_StartPolling();

        /// <summary>
        /// For both RF parameter getters, the wrapper passes the buffer length in dwRFParamsSize
        /// and accepts only 128 back.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetStaticRFParams")]
        internal static extern int _RDR_GetStaticRFParams(
            byte[] lpRFParams,
            ref uint dwRFParamsSize);

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetStaticRFParams")]
        internal static extern int _RDR_SetStaticRFParams(
            byte[] lpNewRFParams,
            uint dwNewRFParamsSize);

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_GetDynamicRFParams")]
        internal static extern int _RDR_GetDynamicRFParams(
            byte[] lpRFParams,
            ref uint dwRFParamsSize);

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetDynamicRFParams")]
        internal static extern int _RDR_SetDynamicRFParams(
            byte[] lpNewRFParams,
            uint dwNewRFParamsSize);


        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_ReadCTLRegister")]
        internal static extern int _RDR_ReadCTLRegister(
            byte byAddress,
            ref byte pbyValue);

        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_WriteCTLRegister")]
        internal static extern int _RDR_WriteCTLRegister(
            byte byAddress,
            byte byValue);

        /// <summary>
        /// SizeConst 160 matches the five 32-byte entries allocated by RDR_ListReaders.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_ListReaders")]
        internal static extern int _RDR_ListReaders(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 160)]
                byte[] lpSNList,
            ref uint lpSNListSize);

        /// <summary>
        /// The serial passed here is exactly 32 bytes, the length RDR_OpenComm(string) checks
        /// before calling.
        /// </summary>
        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_OpenCommEx")]
        internal static extern int _RDR_OpenCommEx(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 32)]
                byte[] lpSN);


        [DllImport("CyviraRdrControl.dll", EntryPoint = "RDR_SetContactNegotiationSpeed")]
        internal static extern int _RDR_SetContactNegotiationSpeed(
            byte byFD);

        // -----------------------------------------------

        public static void RDR_OpenComm() {
            int nErrorCode = _RDR_OpenComm();
            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static void RDR_CloseComm() {
            _RDR_CloseComm();
        }

        /// <summary>
        /// Returns the reply cut to the byte count the native call reports in nOutBufferSize. A null
        /// input buffer throws NullReferenceException before the native call.
        /// </summary>
        public static byte[] RDR_SendCommand(
            byte byMessageType,
            byte bySlot,
            byte[] lpInputBuffer) {

            // The buffer starts at full capacity; nOutBufferSize tells the native call how much
            // room there is and is read back as the reply length.
            byte[] lpOutputBuffer = new byte[MAX_CCID_DATA_SIZE];
            uint nOutBufferSize = MAX_CCID_DATA_SIZE;

            int nErrorCode = _RDR_SendCommand(
                byMessageType,
                bySlot,
                lpInputBuffer,
                (uint)lpInputBuffer.Length,
                lpOutputBuffer,
                ref nOutBufferSize);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }

            // Array.Resize copies the first nOutBufferSize bytes into a new array. For a 9-byte
            // reply the caller gets 9 bytes, and a reported size of 0 gives an empty array.
            Array.Resize(ref lpOutputBuffer, (int)nOutBufferSize);
            return lpOutputBuffer;
        }

        public static void RDR_GetFirmwareVersion(
            ref byte byMajor,
            ref byte byMinor) {

            int nErrorCode =_RDR_GetFirmwareVersion(
                    ref byMajor,
                    ref byMinor);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static string RDR_GetSerialNumber() {
            byte[] serialNumber = new byte[32];
            int nErrorCode = _RDR_GetSerialNumber(serialNumber);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }

            // All 32 bytes are decoded, so the string always has 32 characters. Any padding bytes
            // stay in it as characters, because nothing is trimmed.
            return System.Text.Encoding.ASCII.GetString(serialNumber, 0, 32);
        }

        public static void RDR_SetRF(bool bActive) {
            int nErrorCode = _RDR_SetRF(bActive);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static void RDR_StopPolling() {
            int nErrorCode = _RDR_StopPolling();

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static void RDR_StartPolling() {
            int nErrorCode = _RDR_StartPolling();

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static byte[] RDR_GetStaticRFParams() {
            // 128 is both the capacity offered and the only size accepted back from the native
            // call.
            byte[] lpRFParams = new byte[128];
            uint dwRFParamsSize = (uint)lpRFParams.Length;

            int nErrorCode = _RDR_GetStaticRFParams(
                lpRFParams,
                ref dwRFParamsSize);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
            else if (dwRFParamsSize != 128) {
                // A successful native call that reports any size other than 128 still fails here,
                // with SCardException's SCARD_F_UNKNOWN_ERROR as the code.
                throw new CyviraRDRException("Unexpected byte array size!",
                    unchecked((int)SCardException.SCARD_F_UNKNOWN_ERROR));
            }

            return lpRFParams;
        }

        /// <summary>
        /// The whole array is sent, with its length as the size. A null array throws
        /// NullReferenceException before the native call, and no length check is made here.
        /// </summary>
        public static void RDR_SetStaticRFParams(byte[] RFParams) {
            int nErrorCode = _RDR_SetStaticRFParams(
                RFParams,
                (uint)RFParams.Length);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static byte[] RDR_GetDynamicRFParams() {
            // Same pattern as RDR_GetStaticRFParams: a fixed 128-byte buffer and an exact-size
            // check on return.
            byte[] lpRFParams = new byte[128];
            uint dwRFParamsSize = (uint)lpRFParams.Length;

            int nErrorCode = _RDR_GetDynamicRFParams(
                lpRFParams,
                ref dwRFParamsSize);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
            else if (dwRFParamsSize != 128) {
                throw new CyviraRDRException("Unexpected byte array size!",
                    unchecked((int)SCardException.SCARD_F_UNKNOWN_ERROR));
            }

            return lpRFParams;
        }

        public static void RDR_SetDynamicRFParams(byte[] RFParams) {
            int nErrorCode = _RDR_SetDynamicRFParams(
                RFParams,
                (uint)RFParams.Length);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static string[] RDR_ListReaders() {
            uint dwReaders = 5; // Max. 5 readers, 32 bytes each
            byte[] readersList = new byte[32 * dwReaders];

            // dwReaders goes in as 5, the capacity in entries, and is read back as the number of
            // 32-byte serials filled.
            int nErrorCode = _RDR_ListReaders(readersList, ref dwReaders);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }

            string[] retList = new string[dwReaders];
            for (int i = 0; i < dwReaders; ++i) {
                // Each entry is decoded from its own 32-byte slice; with dwReaders = 2, the
                // strings come from offsets 0 and 32. A returned count above 5 would reach past
                // the 160-byte buffer and make GetString throw ArgumentOutOfRangeException.
                retList[i] = System.Text.Encoding.ASCII.GetString(
                    readersList, i * 32, 32);
            }

            return retList;
        }

        public static void RDR_OpenComm(string strSN) {
            // The length is counted after ASCII encoding, which turns each character into one
            // byte, so strSN must be exactly 32 characters, like an entry from RDR_ListReaders or
            // RDR_GetSerialNumber. A null strSN makes GetBytes throw ArgumentNullException.
            byte[] SN = System.Text.Encoding.ASCII.GetBytes(strSN);
            if (SN == null || SN.Length != 32) {
                throw new FormatException("The format of the serial number is incorrect.");
            }

            int nErrorCode = _RDR_OpenCommEx(SN);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }

        public static void RDR_SetContactNegotiationSpeed(byte byFD) {
            // byFD is forwarded unchanged as one byte, with no range check on the managed side.
            int nErrorCode = _RDR_SetContactNegotiationSpeed(byFD);

            if (nErrorCode != 0) {
                throw new CyviraRDRException(nErrorCode);
            }
        }
    }
}
