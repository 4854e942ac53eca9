using System;
using AldaTo;

namespace AldaToExample
{
    /// <summary>
    /// Given a reader name and an APDU in hex: connects to that reader, transmits the APDU,
    /// prints the answer in hex and disconnects. Given nothing: lists the Cyvira readers, opens the
    /// first by its slot, prints its serial number and firmware version, and closes it.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Cyvira();
                return;
            }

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

        static void Cyvira()
        {
            string[] readers = CyviraRDRControl.RDR_ListReaders();
            Console.WriteLine("Cyvira readers: " + readers.Length);
            if (readers.Length == 0)
            {
                return;
            }

            CyviraRDRControl.RDR_OpenComm(readers[0]);
            byte major = 0, minor = 0;
            CyviraRDRControl.RDR_GetFirmwareVersion(ref major, ref minor);
            Console.WriteLine("Serial number: " + CyviraRDRControl.RDR_GetSerialNumber().TrimEnd('\0'));
            Console.WriteLine("Firmware version: " + major + "." + minor);
            CyviraRDRControl.RDR_CloseComm();
        }
    }
}
