using System;
using ClientRuntime;
using ClientRuntime.TelnevanRequest;

namespace ClientRuntimeExample
{
    /// <summary>
    /// Given address, port and a text: sends a TelnevanEcho of the text over TCP and prints the
    /// result, then sends a TelnevanPrint of it and prints its result.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            TelnevanEcho echo = new TelnevanEcho();
            echo.method = "echo";
            echo.id = "1";
            echo.parameters = new TelnevanParamsEcho();
            echo.parameters.data = args[2];
            Console.WriteLine(TelnevanClientProcessor.Send(args[0], args[1], TelnevanCommunicationPocessType.TCP, echo));

            TelnevanPrint print = new TelnevanPrint();
            print.method = "print";
            print.id = "2";
            print.parameters = new TelnevanParamsPrint();
            print.parameters.data = args[2];
            Console.WriteLine(TelnevanClientProcessor.Send(args[0], args[1], TelnevanCommunicationPocessType.TCP, print));
        }
    }
}
