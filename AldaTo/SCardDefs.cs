using System;
using System.Runtime.InteropServices;


namespace AldaTo
{
	/// <summary>
	/// Secify what should happen to the card when SCardConnect disconnects.
	/// </summary>
	public enum
	DISCONNECT
		// DISCONNECT is a pure .NET SmartCard concept. There is no equivalent in SCard
		// API. SCARD_LEAVE_CARD, SCARD_RESET_CARD, SCARD_UNPOWER_CARD or SCARD_EJECT_CARD
		// are passed into disposition parameter. We have to map DISCONNECT to these.
	{
		Leave = 0,	// Don’t do anything special on close
		Reset,		// Reset the card on close
		Unpower,	// Power down the card on close
		Eject		// Eject the card on close
	};

	public enum
	PROTOCOL
	{
		Undefined						= 0x00000000,
		T0								= 0x00000001,
		T1								= 0x00000002,
		Raw 							= 0x00010000,
		/// <summary>
		/// Written unchecked because 0x80000000 does not fit in a signed int enum.
		/// </summary>
		Default						= unchecked((int)0x80000000),
		T0orT1							= T0 | T1
	};

	public enum
	SHARE
	{
		Exclusive						= 0x00000001,
		Shared							= 0x00000002,
		Direct							= 0x00000003
	};

	public enum
	STATE
	{
		SCARD_UNKNOWN = 0x0000,
		SCARD_ABSENT = 0x0001,
		SCARD_PRESENT = 0x0002,
		/// <summary>
		/// These are ordered levels from 0 to 6, not bit flags, unlike SCARD_STATE.
		/// </summary>
		SCARD_SWALLOWED = 0x0003,
		SCARD_POWERED = 0x0004,
		SCARD_NEGOTIABLE = 0x0005,
		SCARD_SPECIFIC = 0x0006
	};

	[StructLayout(LayoutKind.Sequential)]
	public struct
	SCard_IO_Request
	{
		public uint m_dwProtocol;    // Protocol identifier
		public uint m_cbPciLength;   // Protocol Control Inf Length
	};

	public struct
	APDU
	{
		public byte bCla;
		public byte bIns;
		public byte bP1;
		public byte bP2;
		public byte bP3;
	};

	/// <summary>
	/// The layout must match the native reader-state structure. Auto charset picks the wide API on
	/// Windows NT-based systems, which also sets how szReader is marshalled.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)] 
	public struct 
	SCARD_READERSTATE
	{
		[MarshalAs(UnmanagedType.LPTStr)]
		public string szReader;

		public IntPtr
			pvUserData;

		public UInt32
			dwCurrentState;

		public UInt32
			dwEventState;

		public UInt32
			cbAtr;

		/// <summary>
		/// The ATR buffer is fixed at 36 bytes inline; cbAtr tells how many of them are valid.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public byte[] rgbAtr;
	}
}
