using System;
using System.Runtime.InteropServices;

namespace AldaTo
{
    // Managed smart card connection class. Implements the ISCardConnection
    // Interface
    public class SCardConnection : ISCardConnection
    {
        /// <summary>
        /// Context and card handles are pointer-sized, like the native SCARDCONTEXT and
        /// SCARDHANDLE.
        /// </summary>
        private IntPtr          m_hContext;
        private IntPtr          m_hCard;
        /// <summary>
        /// Holds the last native return code; every wrapper overwrites it before throwing or
        /// returning.
        /// </summary>
        private int             m_nLastError;
        private bool            m_connected;     
        private string          m_reader = "";
        /// <summary>
        /// T0 is assumed until Connect or Reconnect reads the protocol the card actually
        /// negotiated; Transmit picks its protocol control block from this value.
        /// </summary>
        private uint            m_nProtocol = (uint)PROTOCOL.T0;    // Default to protocol T0.

        // class constructor, creates new ISCardConnection based on the context,
        // and reader name
        public SCardConnection(IntPtr hContext, string reader)
        {
            // Save the context for use when doing api calls
            m_hContext  = hContext;

            // Save the reader name
            m_reader = reader;

            // Only Connect and a successful Reconnect set this to true.
            m_connected = false;
        }

        // Connect to a specific smart card reader
        public void Connect(SHARE ShareMode, PROTOCOL PreferredProtocols)
        {
            // Allocate memory for the API call:
            // This is the callers responsibility to allocate
            // any memory it passes into the API so the context
            // memory is allocated for long enough to be called
            // with the correct parameters and not freed until
            // after the calling DLL copies data from/to it.
            IntPtr phCard           = IntPtr.Zero;
            // Starts as IntPtr.Zero so the finally block can free it even if the first allocation
            // throws.
            IntPtr pdwActiveProtocol = IntPtr.Zero; 

            // Both native out-parameters get unmanaged buffers sized from the fields they are read
            // back into: a pointer-sized handle and a four-byte protocol.
            try 
            {
                // Attempt to allocate memory for the API.
                // This is ok to do here because we cleanup in the main finally 
                phCard = Marshal.AllocHGlobal(Marshal.SizeOf(m_hCard));
                pdwActiveProtocol = Marshal.AllocHGlobal(Marshal.SizeOf(m_nProtocol));

                // Try connecting to the reader
                m_nLastError =  WinSCardNative._SCardConnect(
                                                            m_hContext, 
                                                            m_reader,
                                                            (uint)ShareMode, 
                                                            (uint)PreferredProtocols, 
                                                            phCard, 
                                                            pdwActiveProtocol);


                // Check for error
                if(m_nLastError != 0) 
                {
                    throw new SCardException(m_nLastError);
                }

                // No error, so pick up the card and protocol handles
                // and store them for use later on
                m_hCard        = Marshal.ReadIntPtr(phCard);
                // The handle is stored before the connected flag, so a failed call leaves the
                // previous handle and state untouched.
                m_nProtocol  =  (uint)Marshal.ReadInt32(pdwActiveProtocol);
                m_connected = true;
            }
            catch 
            {
                // Rethrows unchanged; it only exists so the finally block frees the buffers on
                // every path.
                throw;
            }
            finally
            {
                // Cleanup allocated memory for API call 
                // either success or fail
                Marshal.FreeHGlobal(phCard);
                Marshal.FreeHGlobal(pdwActiveProtocol);
            }
        }

        // Disconnect from the specified smart card
        public void Disconnect(DISCONNECT Disposition)
        {
            // Ok to try to disconnect if we are connected.
            if(m_hCard != IntPtr.Zero)
            {
                // Internal disconnect from card
                m_nLastError = WinSCardNative._SCardDisconnect(m_hCard, (uint)Disposition);

                // Check for error
                if(m_nLastError != 0) 
                {
                    // A failed disconnect keeps m_hCard, so the caller may retry with the same
                    // handle.
                    throw new SCardException(m_nLastError);
                }
                else
                {
                    // Update disconnect status
                    m_connected = false;
                    // Zeroing the handle makes a second Disconnect a no-op and makes Reconnect
                    // skip its native call.
                    m_hCard = IntPtr.Zero;
                }
            }
        }

        // Reconnect to a connected smart card
        public void Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, 
                                                DISCONNECT Initialization)
        {
            // Allocate memory for the API call:
            // This is the callers responsibility to allocate
            // any memory it passes into the API so the context
            // memory is allocated for long enough to be called
            // with the correct parameters and not freed until
            // after the calling DLL copies data from/to it.
            IntPtr pdwActiveProtocol = IntPtr.Zero; 

            // With no card handle this method does nothing and raises no error, leaving Connected
            // as it was.
            try 
            {
                // Zero is the sentinel this class uses for "no card handle".
                if(m_hCard != IntPtr.Zero)
                {
                    // Attempt to allocate memory for the API.
                    // This is ok to do here because we cleanup in the main finally 
                    pdwActiveProtocol = Marshal.AllocHGlobal(Marshal.SizeOf(m_nProtocol));

                    // Reconnect to the card
                    m_nLastError = WinSCardNative._SCardReconnect(m_hCard, 
                                                                (uint)ShareMode, 
                                                                (uint)PreferredProtocols, 
                                                                (uint)Initialization, 
                                                                pdwActiveProtocol);

                    // Check for error
                    if(m_nLastError != 0) 
                    {
                        throw new SCardException(m_nLastError);
                    }

                    // No error, so pick up the protocol handle
                    // and store it for use later on
                    m_nProtocol = (uint)Marshal.ReadInt32(pdwActiveProtocol);
                    m_connected = true;
                }
            }
            catch 
            {
                throw;
            }
            finally
            {
                // Cleanup allocated memory for API call,
                // either success or fail
                Marshal.FreeHGlobal(pdwActiveProtocol);
            }
        }

        // Connection status property
        public bool Connected 
        {
            // Reflects only this wrapper's own calls; a card removed since then still reads as
            // connected.
            get { return m_connected; }	
        }

        // Get the status of the smart card connection
        public byte[] GetStatus(out string[] sListReaders, out STATE State, 
                                                         out PROTOCOL Protocol)
        {
            // SCARD_AUTOALLOCATE asks the service to allocate the reader name buffer itself; it
            // has to be released with SCardFreeMemory on the same context.
            uint pcchReaderLen = WinSCardNative.SCARD_AUTOALLOCATE;
            IntPtr pmszReaders;
            string smszReaderName;

            // Max ATR length
            Byte[] Atr = new Byte[33];
            // 33 bytes is the largest ATR length under ISO/IEC 7816-3; the call replaces this with
            // the real length.
            uint pbcAtrLen = 33;

            // Internal status call
            uint pdwState, pdwProtocol;
            // On return pcchReaderLen holds the character count of the multi-string, including its
            // terminating nulls.
            m_nLastError = WinSCardNative._SCardStatus(m_hCard, out pmszReaders, ref pcchReaderLen, 
                                                           out pdwState, out pdwProtocol, 
                                                           Atr, out pbcAtrLen);

            // Check for error
            if(m_nLastError == 0) 
            {
                // The state and protocol are cast straight to the enums, so bits the enums do not
                // name pass through as raw values.
                State = (STATE)pdwState ;
                Protocol = (PROTOCOL)pdwProtocol;

                // Bug Fix for PtrToStringUni() in Net Framwork2.0
                smszReaderName = Marshal.PtrToStringUni(pmszReaders, (int) pcchReaderLen - 2);

                // Freed only after the names have been copied into a managed string; pmszReaders
                // must not be read past this point.
                WinSCardNative._SCardFreeMemory(m_hContext, pmszReaders);

                // The list is split on the null separators between names, so each reader name
                // becomes its own element.
                sListReaders = smszReaderName.Split(Convert.ToChar(0));
                // Sorting makes the order independent of how the service lists the names.
                Array.Sort(sListReaders);

                // The ATR is trimmed to the length the card reported, e.g. a 19-byte ATR yields a
                // 19-element array rather than 33.
                byte[] tAtr = new byte[pbcAtrLen];
                Array.Copy(Atr, tAtr, (int)pbcAtrLen);
                return (tAtr);
            }
            else 
            {
                throw new SCardException(m_nLastError);
            }
        }

        /// <summary>
        /// The receive buffer is fixed at 258 bytes, room for 256 data bytes plus the two status
        /// bytes SW1 SW2.
        /// </summary>
        public byte[] Transmit(Byte[] baSendBuffer, 
                               uint cbSendLength)
        {
            // Buffer for receive data
            Byte[] baRecvBuffer = new Byte[258];
            // Passes the buffer capacity in; on return it holds the count the card actually sent.
            uint cbRcvLength = (uint)baRecvBuffer.Length;

            // IO parameters
            IntPtr pioSendPci;

            // Populate request data
            if(m_nProtocol == (uint)PROTOCOL.T0)
            {
                // Any negotiated protocol other than T0 and T1 falls back to the raw control
                // block.
                pioSendPci = WinSCardNative.SCARD_PCI_T0;
            }
            else if(m_nProtocol == (uint)PROTOCOL.T1)
            {
                pioSendPci = WinSCardNative.SCARD_PCI_T1;
            }
            else
            {
                pioSendPci = WinSCardNative.SCARD_PCI_RAW;
            }

            // Call internal transmit
            m_nLastError = WinSCardNative._SCardTransmit(m_hCard, pioSendPci, 
                baSendBuffer, cbSendLength, IntPtr.Zero, baRecvBuffer, 
                ref cbRcvLength);

            // Check for error
            if(m_nLastError != 0) 
            {
                throw new SCardException(m_nLastError);
            }

            // Only the bytes received are returned, so the result length equals cbRcvLength.
            byte[] tRecvBuf = new byte[cbRcvLength];
            Array.Copy(baRecvBuffer, tRecvBuf, (int)cbRcvLength);
            return (tRecvBuf);
        }

        /// <summary>
        /// Like Transmit, but the caller picks the receive buffer size, for responses longer than
        /// 258 bytes.
        /// </summary>
        public byte[] TransmitEx(byte[] baSendBuffer, 
                               uint cbSendLength,
                               uint pcbRecvLength)
        {
            // Buffer for receive data
            Byte[] baRecvBuffer = new Byte[pcbRecvLength];

            // IO parameters
            IntPtr pioSendPci;

            // Populate request data
            if(m_nProtocol == (uint)PROTOCOL.T0)
            {
                pioSendPci = WinSCardNative.SCARD_PCI_T0;
            }
            else if(m_nProtocol == (uint)PROTOCOL.T1)
            {
                pioSendPci = WinSCardNative.SCARD_PCI_T1;
            }
            else
            {
                pioSendPci = WinSCardNative.SCARD_PCI_RAW;
            }

            // Call internal transmit
            m_nLastError = WinSCardNative._SCardTransmit(m_hCard, pioSendPci, 
                baSendBuffer, cbSendLength, IntPtr.Zero, baRecvBuffer, 
                ref pcbRecvLength);

            // Check for error
            if(m_nLastError != 0) 
            {
                throw new SCardException(m_nLastError);
            }

            // pcbRecvLength now holds the received count, not the size that was requested.
            byte[] tRecvBuf = new byte[pcbRecvLength];
            Array.Copy(baRecvBuffer, tRecvBuf, (int)pcbRecvLength);
            return (tRecvBuf);
        }

        /// <summary>
        /// Output goes through unmanaged memory sized nOutBufferSize; when that is zero no buffer
        /// is allocated and IntPtr.Zero is passed.
        /// </summary>
        public byte[] Control(uint dwControlCode,
                              byte[]    lpInBuffer,
                              uint      nInBufferSize,
                              uint      nOutBufferSize)
        {
            // Stays null when the driver returns no bytes, so callers must check for null rather
            // than for an empty array.
            byte[] lpOutBuffer = null;
            IntPtr pOutBuffer = IntPtr.Zero;
            uint nBytesReturned;

            try
            {
                if(nOutBufferSize > 0)
                {
                    pOutBuffer = Marshal.AllocHGlobal((int)nOutBufferSize);
                }

                // Internal call
                m_nLastError = WinSCardNative._SCardControl(m_hCard,
                                                          dwControlCode,
                                                          lpInBuffer,
                                                          nInBufferSize,
                                                          pOutBuffer,
                                                          nOutBufferSize,
                                                          out nBytesReturned);

                // Check for error
                if(m_nLastError != 0) 
                {
                    throw new SCardException(m_nLastError);
                }

                // Only return a buffer if any data returned...
                if(nBytesReturned > 0)
                {
                    // Copy data from internal API buffer to return buffer 
                    lpOutBuffer = new byte[nBytesReturned]; 
                    // Copies only the bytes the driver reports, never the full nOutBufferSize.
                    Marshal.Copy(pOutBuffer, lpOutBuffer, 0, (int)nBytesReturned);
                } 
            }
            catch
            {
                throw;
            }
            finally
            {
                // Cleanup allocated memory for API call,
                // either success or fail
                Marshal.FreeHGlobal(pOutBuffer);
            }

            return (lpOutBuffer);
        }

        // Begin a SCard transaction
        public void BeginTransaction()
        {
            // Internal call
            m_nLastError = WinSCardNative._SCardBeginTransaction(m_hCard);

            // Check for error
            if(m_nLastError != 0) 
            {
                // Every transaction begun here must be closed by EndTransaction on the same
                // handle, otherwise other connections to the card stay blocked.
                throw new SCardException(m_nLastError);
            }
        }

        // End a SCard transaction
        public void EndTransaction(DISCONNECT Disposition)
        {
            // Internal call
            m_nLastError = WinSCardNative._SCardEndTransaction(m_hCard, (uint)Disposition);

            // Check for error
            if(m_nLastError != 0) 
            {
                throw new SCardException(m_nLastError);
            }
        }
    } 
}
