using System;
using System.Runtime.InteropServices;

namespace AldaTo
{
    /// <summary>
    /// SCard status.
    /// </summary>
    public enum SCARD_STATE
    {
        SCARD_STATE_UNAWARE = 0x0000, // The application is unaware of the current state, and would like to know. 
        SCARD_STATE_IGNORE = 0x0001, // The application requested that this reader be ignored. No other bits will be set.
        SCARD_STATE_CHANGED = 0x0002, // There is a difference between the state believed by the application, and the state known by the Service Manager.
        SCARD_STATE_UNKNOWN = 0x0004, // The given reader name is not recognized by the Service Manager.
        SCARD_STATE_UNAVAILABLE = 0x0008, // The actual state of this reader is not available.
        SCARD_STATE_EMPTY = 0x0010, // There is no card in the reader.
        SCARD_STATE_PRESENT = 0x0020, // There is a card in the reader. 
        SCARD_STATE_ATRMATCH = 0x0040, // There is a card in the reader with an ATR matching one of the target cards. 
        SCARD_STATE_EXCLUSIVE = 0x0080, // The reader is in use by another application and is denying access to other applications.
        SCARD_STATE_INUSE = 0x0100, // The reader is in use by another application but is allows sharing.
        SCARD_STATE_MUTE = 0x0200, // There is an unresponsive card in the reader. 
        SCARD_STATE_UNPOWERED = 0x0400, // The reader is not powered.
    };

    /// <summary>
    /// Establish Context Scope.
    /// </summary>
    public enum SCOPE
    {
        User = 0,
        Terminal = 1,
        System = 2,
    };

	public interface ISCardManager
	{
		void EstablishContext(SCOPE Scope);
		void ReleaseContext();
		string[] ListReaders();

		SCardConnection CreateConnection(string reader);

		void Cancel();
		long GetStatusChange(int dwTimeout, SCARD_READERSTATE[] rgReaderStates);
	};


    /// <summary>
    /// Wraps the support of establishing system, terminal, or user wide context for use with smart cards.
    /// </summary>
	public class SCardManager : ISCardManager
	{
		/// <summary>
		/// Context handle, pointer-sized like the native SCARDCONTEXT; zero means no context is established.
		/// </summary>
		IntPtr m_hContext = IntPtr.Zero;
		int m_nLastError = 0;


		public SCardManager()
		{
		}

        /// <summary>
        /// Initialize resource manager context.
        /// </summary>
        /// <param name="dwScope">scope of the context.</param>
		public void EstablishContext(SCOPE dwScope)
		{
			IntPtr pnContext = IntPtr.Zero;
			try
			{
				// Native out-parameter buffer sized to the handle; it is freed in finally
				// whether or not the call succeeds.
				pnContext = Marshal.AllocHGlobal(Marshal.SizeOf(m_hContext));

				m_nLastError = WinSCardNative._SCardEstablishContext((uint)dwScope, IntPtr.Zero, IntPtr.Zero, pnContext);
				if (m_nLastError != 0)
				{
					string message = "SCardEstablishContext error: " + m_nLastError;
					throw new SCardException(message, m_nLastError);
				}

				m_hContext = Marshal.ReadIntPtr(pnContext);
			}
			catch
			{
				throw;
			}
			finally
			{
				Marshal.FreeHGlobal(pnContext);
			}
		}

        /// <summary>
        /// Release a context that was established by EstablishContext.
        /// </summary>
		public void ReleaseContext()
		{
			// Calling this without a context, or calling it twice, does nothing. If the native
			// release fails, the handle is kept.
			if (m_hContext != IntPtr.Zero)
			{
				m_nLastError = WinSCardNative._SCardReleaseContext(m_hContext);
				if (m_nLastError != 0)
				{
					string message = "SCardReleaseContext error: " + m_nLastError;
					throw new SCardException(message, m_nLastError);
				}

				m_hContext = IntPtr.Zero;
			}
		}

        /// <summary>
        /// Get the list of smart card readers in the system.
        /// </summary>
        /// <returns>list of readers.</returns>
		public string[] ListReaders()
		{
			string[] readers = null;
			string mszReaders;
			UInt32 pcchReaders = 0;
			IntPtr pmszReaders = IntPtr.Zero;

			// First call with a null buffer only asks for the required length in characters,
			// written to pcchReaders.
			m_nLastError = WinSCardNative._SCardListReaders(m_hContext, IntPtr.Zero, pmszReaders, ref pcchReaders);
			if (m_nLastError != 0)
			{
				string message = "SCardListReaders error: " + m_nLastError;
				throw new SCardException(message, m_nLastError);
			}

			try
			{
				// Room for two bytes per character, while the string is read back as ANSI, so the
				// buffer is larger than needed.
				pmszReaders = Marshal.AllocHGlobal((int)pcchReaders * 2);

				m_nLastError = WinSCardNative._SCardListReaders(m_hContext, IntPtr.Zero, pmszReaders, ref pcchReaders);
				// If this second call fails, no exception is thrown and the method returns null.
				if (m_nLastError == 0)
				{
					// The list is a multi-string: names separated by NUL and ended by a double
					// NUL. Dropping the last 2 characters removes the trailing terminators before
					// the split. For example, "A\0B\0\0" (5 characters) becomes "A\0B", which
					// splits into A and B.
					mszReaders = Marshal.PtrToStringAnsi(pmszReaders, (int)pcchReaders - 2);
					readers = mszReaders.Split(Convert.ToChar(0));

					// Sort the reader names.
					System.Array.Sort<string>(readers);
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				Marshal.FreeHGlobal(pmszReaders);
			}

			return readers;
		}

        /// <summary>
        /// Create connection to a smartcard reader.
        /// </summary>
        /// <param name="reader">reader to get the connection from.</param>
        /// <returns>
        /// corresponding connection to the reader name. If the reader name 
        /// is an empty string, the function returns SCARD_E_UNKNOWN_READER.
        /// </returns>
		public SCardConnection CreateConnection(string reader)
		{
			// The connection shares this manager's context handle, so it must not be used after
			// ReleaseContext.
			return new SCardConnection(m_hContext, reader);
		}


		/// <summary>
		/// Cancel any pending smart card action.
		/// </summary>
		public void Cancel()
		{
			m_nLastError = WinSCardNative._SCardCancel(m_hContext);
			if (m_nLastError != 0)
			{
				string message = "SCardCancel error: " + m_nLastError;
				throw new SCardException(message, m_nLastError);
			}
		}

		/// <summary>
		/// Block until any reader in the system has changed state from current state, 
		/// or the provided time elapses.
		/// </summary>
		/// <param name="dwTimeout">Timeout in ms. INFINITE can be used to block indefinitely.</param>
		/// <param name="readersState">In: Current state. Out: Reader states in the reader list, 
		/// in the same order as the caller-supplied list. </param>
		/// <returns>
		/// If time-out is zero, the function returns immediately with the status. 
		/// If the time has reached, the function returns with 
		/// the SCARD_E_TIMEOUT or SCARD_E_CANCELLED error SCODE. 
		/// If no readers are available, the function waits until a reader becomes available or the time-out is reached.
		/// Note: If you call SCardCancel in another thread, this function returns SCARD_E_CANCELLED
		/// </returns>
		public long GetStatusChange(int dwTimeout, SCARD_READERSTATE[] readersState)
		{
			IntPtr pReaderStates = IntPtr.Zero;
			try
			{
				UInt32 nReaders = (UInt32)readersState.Length;
				// An empty array throws IndexOutOfRangeException here, so at least one reader
				// state is required.
				Int32 nReaderStateSize = Marshal.SizeOf(readersState[0]);
				pReaderStates = Marshal.AllocHGlobal(readersState.Length * nReaderStateSize);
				// Pointer arithmetic goes through long so the whole address is kept on 64-bit too.
				long pTemp = (long)pReaderStates;

				for (UInt32 i = 0; i < nReaders; ++i)
				{
					Marshal.StructureToPtr(readersState[i], (IntPtr)pTemp, false);
					pTemp += nReaderStateSize;
				}

				m_nLastError = WinSCardNative._SCardGetStatusChange(m_hContext, (uint)dwTimeout, pReaderStates, nReaders);

				// SCARD_E_TIMEOUT is returned to the caller rather than thrown; in that case
				// the reader states are not copied back.
				if (m_nLastError == unchecked((int)SCardException.SCARD_E_TIMEOUT))
				{
					return m_nLastError;
				}

				// SCARD_E_NO_READERS_AVAILABLE is not thrown, and the states are still copied back;
				// every other nonzero code throws.
				if (m_nLastError != 0 && m_nLastError != unchecked((int)SCardException.SCARD_E_NO_READERS_AVAILABLE))
				{
					string message = "SCardGetStatusChange error: " + m_nLastError;
					throw new SCardException(message, m_nLastError);
				}

				pTemp = (long)pReaderStates;
				for (UInt32 i = 0; i < nReaders; ++i)
				{
					readersState[i] = (SCARD_READERSTATE)Marshal.PtrToStructure((IntPtr)pTemp, typeof(SCARD_READERSTATE));
					pTemp += nReaderStateSize;
				}
			}
			catch 
			{ 
				throw;
			}
			finally
			{
				Marshal.FreeHGlobal(pReaderStates);
			}

			return 0;
		}
	}
}
