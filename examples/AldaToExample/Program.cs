using System;
using AldaTo;

namespace AldaToExample
{
    /// <summary>
    /// Given a reader name and an APDU in hex: connects to that reader, transmits the APDU,
    /// prints the answer in hex and disconnects.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string hex = args[1].Replace(" ", "");
            byte[] apdu = new byte[hex.Length / 2];
            for (int i = 0; i < apdu.Length; i++)
            {
                apdu[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            }

            SCardManager manager = new SCardManager();
            manager.EstablishContext(SCOPE.System);
            SCardConnection connection = manager.CreateConnection(args[0]);
            connection.Connect(SHARE.Shared, PROTOCOL.T0orT1);
            byte[] answer = connection.Transmit(apdu, (uint)apdu.Length);
            Console.WriteLine(BitConverter.ToString(answer).Replace("-", " "));
            connection.Disconnect(DISCONNECT.Leave);
            manager.ReleaseContext();
        }
    }
}
