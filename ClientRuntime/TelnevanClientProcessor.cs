using System;
using System.IO;
using System.Text;
using ClientRuntime.TelnevanRequest;
using System.Net.Sockets;
using System.IO.Pipes;

namespace ClientRuntime
{
    /// <summary>
    /// Provides the client that communicates with the device application
    /// </summary>
    public static class TelnevanClientProcessor
    {
        /// <summary>
        ///  The last request sent.
        /// </summary>
        public static string LastRequest = "";
        /// <summary>
        /// The last answer received.
        /// </summary>
        public static string LastAnswer = "";

        /// <summary>
        /// Sends the specified message to the provided ip/port using the specified interface method (TCP/Pipe)
        /// </summary>
        public static string Send(
            String ip,
            String port,
            TelnevanCommunicationPocessType ctype,
            object obj)
        {
            // Sérialization de la requête
            try
            {
                // The object is serialized with its runtime type, so subclass fields such as
                // "parameters" are written even though obj is typed as object.
                LastRequest = SerializationTools.jsonSerialize(obj, obj.GetType());
                // JSON-RPC expects "params", but the member is called "parameters"; only the key is
                // renamed, so data values that hold the word are sent as they are.
                LastRequest = LastRequest.Replace("\"parameters\":", "\"params\":");
            }
            catch (Exception ex)
            {
                // The method is named only when obj is a TelnevanRequest, so a null or other object
                // still reports the original serialization error.
                throw new Exception(
                    "Serialisation Error(Server Side) : "
                    + ex.Message
                    + "\r\n obj:>" + (obj as TelnevanRequest.TelnevanRequest)?.method);
            }
            // Envoi et réception de la requête
            LastAnswer = SendRequest(
                ctype,
                ip,
                port,
                LastRequest);
            // Désérialization de la réponse
            TelnevanResponse message = new TelnevanResponse();
            // An empty answer, which the transports return after any failure, fails to deserialize
            // and is reported here, along with the raw answer text.
            try
            {
                message = (TelnevanResponse)SerializationTools.jsonDeserialize(LastAnswer, typeof(TelnevanResponse));
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Serialisation Error : "
                    + ex.Message
                    + "\r\n answer:>" + LastAnswer + "<\r\n");
            }

            // retourne le résultat ou le message d'erreur
            if ( message.result == null )
                return message.error?.message;
            else
                return message.result;
        }

        /// <summary>
        /// Seeding from the clock's ticks means two calls in the same tick would yield the same
        /// sequence; this single shared instance avoids that within the process.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);
        /// <summary>
        /// Returns size printable ASCII characters; zero or negative size gives an empty string.
        /// </summary>
        public static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();
            char ch;
            for (int i = 0; i < size; i++)
            {
                // NextDouble is in [0,1), so 94*x+32 floors to 32..125; for example 0.5 gives 79
                // ('O'). Code 126 ('~') is never produced.
                ch = Convert.ToChar(Convert.ToInt32(Math.Floor(94 * random.NextDouble() + 32)));
                builder.Append(ch);
            }         
            return builder.ToString();
        }

        #region Communication

        /// <summary>
        /// Sends a message and provide an answer
        /// </summary>
        /// <param name="ctype">TCP/Pipe</param>
        /// <param name="ip">Ip Adress of the application</param>
        /// <param name="port">Port/Pipe Name of the application</param>
        /// <param name="request">Message. Must be Json Formated.</param>
        public static string SendRequest(TelnevanCommunicationPocessType ctype, string ip, string port, string request)
        {
            // Also applied here so that raw JSON passed straight to SendRequest gets the same
            // renaming of the key as Send.
            request = request.Replace("\"parameters\":", "\"params\":");
            switch (ctype)
            {
                case TelnevanCommunicationPocessType.TCP:
                    return SendRequestTcp(ip, port, request);
                case TelnevanCommunicationPocessType.PIPE:
                    return SendRequestPipe(ip, port, request);
                default:
                    // UNKNOWN and any other value end up here.
                    throw new Exception("Unknown Serialization Process");
            }
        }

        /// <summary>
        /// Sends the specified message to the provided ip/port using TCP.
        /// </summary>
        public static string SendRequestTcp( String ip, String port, String request)
        {
            // Connection errors are thrown from here, outside the try, so they reach the caller
            // instead of being swallowed.
            TcpClient tcp = new TcpClient(ip, int.Parse(port));
            string answer = string.Empty;
            try
            {
                NetworkStream s = tcp.GetStream();

                //send command
                byte[] sendBytes = Encoding.UTF8.GetBytes(request);
                s.Write(sendBytes, 0, sendBytes.Length);
                s.Flush();

                // receive answer
                Byte[] buf = new Byte[1024];
                int readBytes = 0;
                bool wasRead = false;
                // The bytes are gathered and decoded once, so a multi-byte UTF-8 character split
                // across two reads stays whole.
                MemoryStream received = new MemoryStream();
                // The first Read always runs and blocks until data arrives. Reading goes on, however
                // slowly the parts come, until the server closes the connection or the bytes
                // received hold a whole JSON object.
                while (!wasRead || (readBytes > 0 && !IsWholeJson(received.ToArray())))
                {
                    readBytes = s.Read(buf, 0, buf.Length);
                    received.Write(buf, 0, readBytes);
                    wasRead = true;
                }
                answer = Encoding.UTF8.GetString(received.ToArray());
                s.Close();
            }
            catch (Exception)
            {

            }
            finally
            {
                // Any exception during the exchange is swallowed, and the answer is returned
                // empty.
                tcp.Close();
            }
            return answer;
        }

        /// <summary>
        /// Tells whether the bytes hold a whole JSON object or array: each bracket opened outside a
        /// string is closed.
        /// </summary>
        private static bool IsWholeJson(byte[] bytes)
        {
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < bytes.Length; i++)
            {
                char c = (char)bytes[i];
                if (inString)
                {
                    if (c == '\\') i++;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '{' || c == '[') depth++;
                else if ((c == '}' || c == ']') && --depth == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the specified message to the provided ip/port using Pipes.
        /// </summary>
        public static string SendRequestPipe( String ip, String port, String request)
        {
            String answer = String.Empty;
            // ip is the server name and port is the pipe name.
            NamedPipeClientStream pipeStream = new NamedPipeClientStream(ip, port, System.IO.Pipes.PipeDirection.InOut);

            try
            {
                // Throws TimeoutException after 1000 ms; the catch below turns that into an empty
                // answer.
                pipeStream.Connect(1000);
                // Message mode is required for IsMessageComplete to mark the end of one reply.
                pipeStream.ReadMode = PipeTransmissionMode.Message;
                if (pipeStream.IsConnected)
                {
                    byte[] Datas = System.Text.Encoding.UTF8.GetBytes(request);
                    pipeStream.Write(Datas, 0, Datas.Length);

                    int readBytes = 0;
                    byte[] bufString = new byte[1024];
                    MemoryStream received = new MemoryStream();
                    // Reads until the server's whole message has been received, in 1024-byte
                    // chunks, and decodes it once so that no character is split.
                    do
                    {
                        readBytes = pipeStream.Read(bufString, 0, bufString.Length);
                        received.Write(bufString, 0, readBytes);
                    } while (pipeStream.IsMessageComplete == false);
                    answer = System.Text.Encoding.UTF8.GetString(received.ToArray());
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                pipeStream.Close();
                pipeStream.Dispose();
            }

            return answer;
        }
        #endregion
    }
}
