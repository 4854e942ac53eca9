/*
 * Declares the platform-invoke bindings to the Windows smart card API that SCardConnection calls,
 * plus an exception type that carries a numeric error code. Each WinSCard import returns the
 * native status as an int, which SCardConnection compares with zero and turns into an exception on
 * any other value. When the type is initialized, it loads WINSCARD.DLL and looks up the library's
 * three exported protocol control blocks. Transmit and TransmitEx pick one of these blocks from
 * the protocol negotiated at connect time. Kernel32's LoadLibrary and GetProcAddress are exposed
 * publicly for that lookup.
 */
using System;
using System.Runtime.InteropServices;

namespace AldaTo
{
    // WinSCard.h
    public class WinSCardNative
    {
        #region C function calls

        // LoadLibrary
        [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Auto)]
        public static extern IntPtr _LoadLibrary(
            string lpLibFileName);

        // GetProcAddress
        [DllImport("Kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Auto)]
        public static extern IntPtr _GetProcAddress(
            IntPtr hModule,
            string lpProcName);

        /// <summary>
        /// Static field initializers run in textual order, so this handle is set before the three
        /// lookups below read it; declaring it after them would hand GetProcAddress a zero module
        /// handle. The DllImport declarations reach the library by name on their own, so this
        /// handle serves only the symbol lookups.
        /// </summary>
        private static IntPtr WinSCardDLLHandle =
            _LoadLibrary("WINSCARD.DLL");

        /// <summary>
        /// g_rgSCardT0Pci is an exported data symbol rather than a function, so the address
        /// GetProcAddress returns is the protocol control block itself, which is the pointer
        /// SCardTransmit takes as pioSendPci.
        /// </summary>
        public static IntPtr SCARD_PCI_T0 =
            _GetProcAddress(WinSCardDLLHandle, "g_rgSCardT0Pci");
        /// <summary>
        /// Resolved the same way for T1; SCardConnection selects it when the active protocol equals
        /// PROTOCOL.T1.
        /// </summary>
        public static IntPtr SCARD_PCI_T1 =
            _GetProcAddress(WinSCardDLLHandle, "g_rgSCardT1Pci");
        /// <summary>
        /// Raw control block, the fallback for any active protocol that is neither T0 nor T1.
        /// </summary>
        public static IntPtr SCARD_PCI_RAW =
            _GetProcAddress(WinSCardDLLHandle, "g_rgSCardRawPci");

        //constants
        internal const uint SCARD_AUTOALLOCATE = unchecked(0xffffffff);

        #endregion

        #region SCardListReaders

        // SCardListReaders: WinSCard.h - 727
        [DllImport("WinScard.dll", EntryPoint = "SCardListReaders")]
        internal static extern int _SCardListReaders(
            IntPtr     hContext,
            IntPtr     nNotUsed1,
            IntPtr     mszReaders,
            ref uint   pcchReaders);

        #endregion

        #region SCardEstablishContext

        // SCardEstablishContext: WinSCard.h - 997
        [DllImport("WinScard.dll", EntryPoint = "SCardEstablishContext")]
        internal static extern int _SCardEstablishContext(
            uint       dwScope, 
            IntPtr     nNotUsed1, 
            IntPtr     nNotUsed2,
            IntPtr     phContext);

        #endregion

        #region SCardReleaseContext

        // SCardReleaseContext: WinSCard.h - 1016
        [DllImport("WinScard.dll", EntryPoint = "SCardReleaseContext")]
        internal static extern int _SCardReleaseContext(
            IntPtr hContext);
        #endregion

        #region SCardCancel

        // SCardCancel: WinSCard.h - 1496
        [DllImport("WinScard.dll", EntryPoint = "SCardCancel")]
        internal static extern int _SCardCancel(
            IntPtr hContext);

        #endregion

        #region SCardFreeMemory
        // WinSCard.h - 1033
        [DllImport("WinScard.dll", EntryPoint = "SCardFreeMemory")]
        internal static extern int _SCardFreeMemory(
            IntPtr      hContext,
            IntPtr    pvMem
            );
        #endregion

        #region SCardConnect

        // SCardConnect: WinSCard.h - 1211
        [DllImport("WinScard.dll", EntryPoint = "SCardConnect", CharSet = CharSet.Auto)]
        internal static extern int _SCardConnect(
            IntPtr        hContext, 
            string        szReader, 
            uint          dwShareMode, 
            uint          dwPreferredProtocols,
            IntPtr        phCard,
            IntPtr        pdwActiveProtocol);

        #endregion

        #region SCardDisconnect

        // SCardDisconnect: WinSCard.h - 1256
        [DllImport("WinScard.dll", EntryPoint = "SCardDisconnect")]
        internal static extern int _SCardDisconnect(
            IntPtr      hCard, 
            uint        dwDisposition);

        #endregion

        #region SCardReconnect

        // SCardReconnect: WinSCard.h - 1349
        [DllImport("WinScard.dll", EntryPoint = "SCardReconnect")]
        internal static extern int _SCardReconnect(
            IntPtr      hCard, 
            uint        dwShareMode, 
            uint        dwPreferredProtocols, 
            uint        dwInitialization,
            IntPtr        pdwActiveProtocol);

        #endregion

        #region SCardStatus

        // SCardStatus: WinSCard.h - 1621
        // CharSet.Auto takes SCardStatusW on Windows, whose UTF-16 names GetStatus reads.
        [DllImport("WinScard.dll", EntryPoint = "SCardStatus", CharSet = CharSet.Auto)]
        internal static extern int _SCardStatus(
            IntPtr      hCard, 
            out IntPtr   mszReaders, 
            ref uint    pcchReaderLen,
            out uint    pdwState, 
            out uint    pdwProtocol, 
            Byte[]      pbAtr,
            out uint         pbcAtrLen);

        #endregion

        #region SCardTransmit

        // SCardTransmit: WinSCard.h - 1497
        [DllImport("WinScard.dll", EntryPoint = "SCardTransmit")]
        internal static extern int _SCardTransmit(
            IntPtr      hCard, 
            IntPtr      pioSendPci, 
            byte[]        pbSendBuffer, 
            uint   cbSendLength, 
            IntPtr      pioRecvPci, 
            byte[]     pbRecvBuffer, 
            ref uint    pcbRecvLength);

        #endregion

        #region SCardBeginTransaction

        // SCardBeginTransaction: WinSCard.h - 1539
        [DllImport("WinScard.dll", EntryPoint = "SCardBeginTransaction")]
        internal static extern int _SCardBeginTransaction(
            IntPtr      hCard);

        #endregion

        #region SCardEndTransaction

        // SCardEndTransaction: WinSCard.h - 1540
        [DllImport("WinScard.dll", EntryPoint = "SCardEndTransaction")]
        internal static extern int _SCardEndTransaction(
            IntPtr      hCard,
            uint        dwDisposition);

        #endregion

        #region SCardControl

        // SCardControl: WinSCard.h - 1568
        [DllImport("WinScard.dll", EntryPoint = "SCardControl")]
        internal static extern int _SCardControl(
            IntPtr      hCard,
            uint        dwControlCode,
            byte[]        lpInBuffer, 
            uint        nInBufferSize,
            IntPtr   lpOutBuffer, 
            uint        nOutBufferSize,
            out uint  lpBytesReturned);

        #endregion

        #region SCardGetStatusChange

        // SCardGetStatusChange: WinSCard.h - 1434
        [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChange", CharSet = CharSet.Auto)]
        internal static extern int _SCardGetStatusChange(
              IntPtr hContext,
              uint dwTimeout,
              IntPtr rgReaderState,
              uint cReaders);
        #endregion
    }

    #region exception
    /// <summary>
    /// Exception carrying a numeric reader error code alongside the usual message; the code can be
    /// set only through the constructors and is read back through ErrCode.
    /// </summary>
    public class CyviraRDRException : Exception
    {
        /// <summary>
        /// Held as long, so any int status returned by the imports above widens into it without
        /// loss.
        /// </summary>
        private long m_errCode;
        public long ErrCode
        {
            get { return m_errCode; }
        }

        /// <summary>
        /// With no message given, Exception supplies its default text, so only the code identifies
        /// the failure.
        /// </summary>
        public CyviraRDRException(long errorCode)
            : base()
        {
            m_errCode = errorCode;
        }
        /// <summary>
        /// The message goes to the base Exception and appears in Message, while the code stays
        /// separate in ErrCode.
        /// </summary>
        public CyviraRDRException(string msg, long errorCode)
            : base(msg)
        {
            m_errCode = errorCode;
        }
    }
    #endregion
}
