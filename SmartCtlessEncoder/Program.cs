/*
 * Checks whether any attached reader holds a card that answers. It establishes a system-scope
 * context and lists the readers, then, for each reader, connects exclusively with T0 or T1, reads
 * the card status, and unpowers and disconnects. The first reader where all of this succeeds ends
 * the program with SUCCESS. A reader that throws is skipped, and if none succeed the result is
 * EXCEPTION.
 */
using System;
using System.Runtime.Remoting.Messaging;
using AldaTo;

namespace SmartCtlessEncoder
{
    public class Program
    {
        public static int Main()
        {
            string[] smartCardReaders = null;
            STATE state;
            PROTOCOL protocol;
            string[] sListReader;
            ISCardManager smartCardMgr = null;

            smartCardMgr = new AldaTo.SCardManager();

            smartCardMgr.EstablishContext(SCOPE.System);

            smartCardReaders = smartCardMgr.ListReaders();

            if (smartCardReaders == null)
            {
                return (int)(ExitStatus.READERNOTPRESENT);
            }

            foreach (string readerName in smartCardReaders)
            {
                // Reset for each reader so the catch block only disconnects a connection made for
                // this reader.
                ISCardConnection smartCardConnection = null;

                try
                {
                    smartCardConnection = smartCardMgr.CreateConnection(readerName);

                    smartCardConnection.Connect(
                                    SHARE.Exclusive,
                                    PROTOCOL.T0orT1);

                    smartCardConnection.GetStatus(
                                        out sListReader,
                                        out state,
                                        out protocol            // Returned protocol mask
                                        );

                    smartCardConnection.Disconnect(DISCONNECT.Unpower);
                    return (int)(ExitStatus.SUCCESS);
                }
                catch (Exception)
                {
                    CallContext.SetData("ERROR", "exception");
                    // A card connected before the failure is released so that it is not held
                    // exclusively; with no card handle Disconnect does nothing.
                    if (smartCardConnection != null)
                    {
                        smartCardConnection.Disconnect(DISCONNECT.Unpower);
                    }
                    continue;
                }
            }

            // Reached when every reader threw, and also when ListReaders returns an empty non-null
            // array, which skips the loop entirely and so yields EXCEPTION rather than
            // READERNOTPRESENT.
            return (int)(ExitStatus.EXCEPTION);
        }
    };
}
