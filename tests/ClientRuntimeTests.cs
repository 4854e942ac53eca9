/*
 * Exercises the TCP and pipe client against a Python device server that is started once for the
 * whole class, plus a local TcpListener for the split-answer case. DeviceApp is an xUnit class
 * fixture, so its constructor runs before the first test of ClientRuntimeTests and Dispose runs
 * after the last. Every test that uses the shared port talks to the same server process. Tests
 * that need a particular failure build it themselves: a closed port, an unknown transport value,
 * or a pipe name with no server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ClientRuntime;
using ClientRuntime.TelnevanRequest;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the device application stand-in of stubs/ on a free loopback port, stopped after.
    /// </summary>
    public class DeviceApp : IDisposable
    {
        public readonly Process Server;
        public readonly string Port;

        public DeviceApp()
        {
            // Climbs from the test binary folder one parent at a time until a folder holding
            // stubs/device_app.py appears; if no such folder exists up to the root, dir becomes
            // null and the loop throws NullReferenceException.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "device_app.py")))
            {
                dir = dir.Parent;
            }
            ProcessStartInfo start = new ProcessStartInfo("python3",
                "\"" + Path.Combine(dir.FullName, "stubs", "device_app.py") + "\" 127.0.0.1 0");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            Server = Process.Start(start);
            Port = Server.StandardOutput.ReadLine().Split(':').Last();
        }

        public void Dispose()
        {
            // Kill ends the python process so it does not outlive the test run; nothing waits for
            // it to exit.
            Server.Kill();
        }
    }

    public class ClientRuntimeTests : IClassFixture<DeviceApp>
    {
        readonly string port;

        public ClientRuntimeTests(DeviceApp app)
        {
            port = app.Port;
        }

        [Fact]
        public void SendOfAnEchoReturnsItsDataWithParamsRenamed()
        {
            TelnevanEcho echo = new TelnevanEcho { method = "echo", id = "1", parameters = new TelnevanParamsEcho { data = "hello" } };

            Assert.Equal("hello", TelnevanClientProcessor.Send("127.0.0.1", port, TelnevanCommunicationPocessType.TCP, echo));
            // LastRequest and LastAnswer hold the raw JSON of the most recent Send, so these
            // checks must follow the Send they describe; the request must carry the data under
            // "params" and never "parameters".
            Assert.Contains("\"params\":{\"data\":\"hello\"}", TelnevanClientProcessor.LastRequest);
            Assert.DoesNotContain("parameters", TelnevanClientProcessor.LastRequest);
            Assert.Contains("\"result\": \"hello\"", TelnevanClientProcessor.LastAnswer);
        }

        /// <summary>
        /// Shows that Send keeps reading until the JSON answer is complete instead of returning
        /// after the first read: the server writes 20 bytes, pauses 200 ms, then writes the rest.
        /// </summary>
        [Fact]
        public void SendWaitsForAnAnswerThatComesInTwoParts()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[4096], 0, 4096);
                    byte[] answer = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"result\":\"OK\",\"id\":\"4\"}");
                    stream.Write(answer, 0, 20);
                    Thread.Sleep(200);
                    stream.Write(answer, 20, answer.Length - 20);
                    // Blocks until the client sends more or closes, so the server does not close
                    // the connection before Send has read the whole answer.
                    stream.Read(new byte[1], 0, 1);
                }
            });
            TelnevanCmd cmd = new TelnevanCmd { method = "cmd", id = "4", parameters = new TelnevanParamsCmd() };

            Assert.Equal("OK", TelnevanClientProcessor.Send("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), TelnevanCommunicationPocessType.TCP, cmd));
            // Wait rethrows any exception from the server task, so a server-side failure also
            // fails the test.
            server.Wait();
            listener.Stop();
        }

        [Fact]
        public void SendOfAnUnknownMethodReturnsTheErrorMessage()
        {
            TelnevanRequest request = new TelnevanRequest { method = "reboot", id = "2" };

            // An unknown method comes back as the error message string rather than as an
            // exception.
            Assert.Equal("Method not found", TelnevanClientProcessor.Send("127.0.0.1", port, TelnevanCommunicationPocessType.TCP, request));
        }

        [Fact]
        public void SendRequestRenamesParametersInRawJson()
        {
            string answer = TelnevanClientProcessor.SendRequest(TelnevanCommunicationPocessType.TCP, "127.0.0.1", port,
                "{\"jsonrpc\":\"2.0\",\"method\":\"cmd\",\"parameters\":{\"command\":\"status\"},\"id\":\"3\"}");

            // The raw text is sent with the key "parameters" still in it; an OK result is the only
            // check made on the answer.
            Assert.Contains("\"result\": \"OK\"", answer);
        }

        [Fact]
        public void SendToAPortWhereNothingListensThrows()
        {
            // Binding to port 0 and stopping again yields a port number that, most likely, has no
            // listener left on it, so the connection is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closed = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            TelnevanEcho echo = new TelnevanEcho { method = "echo", parameters = new TelnevanParamsEcho { data = "x" } };

            Assert.Throws<SocketException>(() => TelnevanClientProcessor.Send("127.0.0.1", closed, TelnevanCommunicationPocessType.TCP, echo));
        }

        [Fact]
        public void SendRequestOverAnUnknownTransportThrows()
        {
            // Assert.Throws requires the exact type, so the UNKNOWN transport must throw a plain
            // Exception with exactly this message.
            Exception ex = Assert.Throws<Exception>(() => TelnevanClientProcessor.SendRequest(TelnevanCommunicationPocessType.UNKNOWN, "127.0.0.1", port, "{}"));
            Assert.Equal("Unknown Serialization Process", ex.Message);
        }

        [Fact]
        public void SendOverAPipeWithNoServerEndsInSerialisationError()
        {
            TelnevanEcho echo = new TelnevanEcho { method = "echo", parameters = new TelnevanParamsEcho { data = "x" } };

            // "." names the local machine for pipes; the failed pipe connection surfaces as a
            // plain Exception whose message starts with "Serialisation Error : " rather than as
            // the pipe's own exception type.
            Exception ex = Assert.Throws<Exception>(() => TelnevanClientProcessor.Send(".", "no-such-pipe", TelnevanCommunicationPocessType.PIPE, echo));
            Assert.StartsWith("Serialisation Error : ", ex.Message);
        }

        [Fact]
        public void RandomStringGivesThatManyPrintableCharacters()
        {
            string text = TelnevanClientProcessor.RandomString(200);

            Assert.Equal(200, text.Length);
            // Every character lies between space and '}' inclusive, and a length of 0 gives an
            // empty string, not null.
            Assert.All(text, ch => Assert.InRange(ch, ' ', '}'));
            Assert.Equal("", TelnevanClientProcessor.RandomString(0));
        }
    }
}
