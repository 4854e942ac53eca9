/*
 * Define the JSON-RPC 2.0 messages that Send serializes and reads back with
 * DataContractJsonSerializer. Each request subclass adds a parameters object, and Send renames
 * that key to params before sending. TelnevanResponse receives the reply. The public field names
 * are the JSON keys, so renaming a field changes what goes on the wire.
 */
namespace ClientRuntime.TelnevanRequest
{
    public class TelnevanRequest
    {
        public string jsonrpc;
        public string method;
        /// <summary>
        /// No constructor here sets it, so unless the caller fills it the request carries a null
        /// id.
        /// </summary>
        public string id;

        public TelnevanRequest()
        {
            // Every request subclass gets "2.0" through this base constructor.
            jsonrpc = "2.0";
        }
    }

    public class TelnevanPrint : TelnevanRequest
    {
        /// <summary>
        /// The key written for this field reaches the server as params.
        /// </summary>
        public TelnevanParamsPrint parameters;
        public TelnevanPrint()
            : base()
        {
        }
    }

    public class TelnevanParamsPrint
    {
        public string session;
        public string face;
        public string panel;
        public string data;
        public string device;
        public TelnevanParamsPrint()
            : base()
        {
        }
    }

    public class TelnevanError
    {
        public int code;
        public string message;
        public TelnevanError()
            : base()
        {
        }
    }

    public class TelnevanResponse
    {
        public string jsonrpc;
        /// <summary>
        /// Send returns this whenever it is not null and ignores error.
        /// </summary>
        public string result;
        /// <summary>
        /// Send reads error.message when result is null; a reply with neither field gives null.
        /// </summary>
        public TelnevanError error;
        public string id;

        /// <summary>
        /// The serializer does not run this constructor when it builds a response from JSON, so
        /// jsonrpc then holds whatever the reply sent.
        /// </summary>
        public TelnevanResponse()
        {
            jsonrpc = "2.0";
        }
    }

    public class TelnevanSetting : TelnevanRequest
    {
        public TelnevanParamsSetting parameters;
        public TelnevanSetting()
            : base()
        {
        }
    }

    public class TelnevanParamsSetting
    {
        public string session;
        public string format;
        public string data;
        public string device;
        public TelnevanParamsSetting()
            : base()
        {
        }
    }

    public class TelnevanSupervision : TelnevanRequest
    {
        public TelnevanParamsSupervision parameters;
        public TelnevanSupervision()
            : base()
        {
        }
    }

    public class TelnevanParamsSupervision
    {
        public string level;
        public string action;
        public string device;
        public TelnevanParamsSupervision()
            : base()
        {
        }
    }

    public class TelnevanCmd : TelnevanRequest
    {
        public TelnevanParamsCmd parameters;
        public TelnevanCmd()
            : base()
        {
        }
    }

    public class TelnevanParamsCmd
    {
        public string command;
        /// <summary>
        /// Sent as a JSON string, not a number.
        /// </summary>
        public string timeout;
        public string device;
        public TelnevanParamsCmd()
            : base()
        {
        }
    }

    public class TelnevanEcho : TelnevanRequest
    {
        public TelnevanParamsEcho parameters;
        public TelnevanEcho()
            : base()
        {
        }
    }

    public class TelnevanParamsEcho
    {
        public string data;
        public TelnevanParamsEcho()
            : base()
        {
        }
    }
}
