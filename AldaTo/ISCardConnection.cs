/*
 * Contract for a connection to one smart card reader: connecting, reconnecting and disconnecting,
 * reading status, exchanging data, and bracketing work in transactions.
 */
namespace AldaTo 
{
	public interface ISCardConnection
	{
		void Connect(SHARE ShareMode, PROTOCOL PreferredProtocols);
		void Disconnect(DISCONNECT Disposition);
		void Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, DISCONNECT Initialization);
		
		bool Connected	
		{	
			get; 
		}
		
		byte[] GetStatus(out string[] szReaderName, out STATE State, out PROTOCOL Protocol);

		byte[] Transmit(byte[] abSendBuffer, uint cbSendLength);
		/// <summary>
		/// TransmitEx takes pcbRecvLength as a receive-length argument in addition to the arguments
		/// of Transmit.
		/// </summary>
		byte[] TransmitEx(byte[] abSendBuffer, uint cbSendLength, uint pcbRecvLength);
		byte[] Control(uint dwControlCode, byte[] lpInBuffer, uint nInBufferSize, uint nOutBufferSize);

		void BeginTransaction();
		void EndTransaction(DISCONNECT Disposition);
	};
}
