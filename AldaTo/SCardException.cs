/*
 * Turns WinSCard return codes into exceptions with readable text. The constants hold each known
 * code as a positive long, and getSCardMessageException masks any input to its low 32 bits before
 * switching on it, so a native negative int and its unsigned form give the same text. The
 * one-argument constructor uses that text as the whole message. The two-argument constructor keeps
 * the caller's text and stores the lookup result separately, and the Message override appends it
 * as a second line. Both constructors mask the code the same way before storing it, so ErrCode can
 * be compared directly with the constants.
 */
using System;

namespace AldaTo
{
    /// <summary>
    /// Converts WinSCard return codes into exceptions that carry the code and a readable message.
    /// </summary>
    public class SCardException : Exception
    {
        #region ERROR STATUS CODE
        /// <summary>
        /// The codes are held as long after an unchecked cast, so all are positive and stay in
        /// numeric order, which the range check in the two-argument constructor relies on.
        /// </summary>
        public const long SCARD_F_INTERNAL_ERROR = unchecked((long)0x80100001);
        /// <summary>
        /// SCARD_F_INTERNAL_ERROR just above is the lower bound of the range test in the
        /// two-argument constructor. The codes rise by one from there, so each gets its own case
        /// label; a duplicate value among them would stop the switch from compiling.
        /// </summary>
        public const long SCARD_E_CANCELLED = unchecked((long)0x80100002);
        public const long SCARD_E_INVALID_HANDLE = unchecked((long)0x80100003);
        public const long SCARD_E_INVALID_PARAMETER = unchecked((long)0x80100004);
        public const long SCARD_E_INVALID_TARGET = unchecked((long)0x80100005);
        public const long SCARD_E_NO_MEMORY = unchecked((long)0x80100006);
        public const long SCARD_F_WAITED_TOO_LONG = unchecked((long)0x80100007);
        public const long SCARD_E_INSUFFICIENT_BUFFER = unchecked((long)0x80100008);
        public const long SCARD_E_UNKNOWN_READER = unchecked((long)0x80100009);
        public const long SCARD_E_TIMEOUT = unchecked((long)0x8010000A);
        public const long SCARD_E_SHARING_VIOLATION = unchecked((long)0x8010000B);
        public const long SCARD_E_NO_SMARTCARD = unchecked((long)0x8010000C);
        public const long SCARD_E_UNKNOWN_CARD = unchecked((long)0x8010000D);
        public const long SCARD_E_CANT_DISPOSE = unchecked((long)0x8010000E);
        public const long SCARD_E_PROTO_MISMATCH = unchecked((long)0x8010000F);
        public const long SCARD_E_NOT_READY = unchecked((long)0x80100010);
        public const long SCARD_E_INVALID_VALUE = unchecked((long)0x80100011);
        public const long SCARD_E_SYSTEM_CANCELLED = unchecked((long)0x80100012);
        public const long SCARD_F_COMM_ERROR = unchecked((long)0x80100013);
        public const long SCARD_F_UNKNOWN_ERROR = unchecked((long)0x80100014);
        public const long SCARD_E_INVALID_ATR = unchecked((long)0x80100015);
        public const long SCARD_E_NOT_TRANSACTED = unchecked((long)0x80100016);
        public const long SCARD_E_READER_UNAVAILABLE = unchecked((long)0x80100017);
        public const long SCARD_P_SHUTDOWN = unchecked((long)0x80100018);
        public const long SCARD_E_PCI_TOO_SMALL = unchecked((long)0x80100019);
        public const long SCARD_E_READER_UNSUPPORTED = unchecked((long)0x8010001A);
        public const long SCARD_E_DUPLICATE_READER = unchecked((long)0x8010001B);
        public const long SCARD_E_CARD_UNSUPPORTED = unchecked((long)0x8010001C);
        public const long SCARD_E_NO_SERVICE = unchecked((long)0x8010001D);
        public const long SCARD_E_SERVICE_STOPPED = unchecked((long)0x8010001E);
        public const long SCARD_E_UNEXPECTED = unchecked((long)0x8010001F);
        public const long SCARD_E_ICC_INSTALLATION = unchecked((long)0x80100020);
        public const long SCARD_E_ICC_CREATEORDER = unchecked((long)0x80100021);
        public const long SCARD_E_UNSUPPORTED_FEATURE = unchecked((long)0x80100022);
        public const long SCARD_E_DIR_NOT_FOUND = unchecked((long)0x80100023);
        public const long SCARD_E_FILE_NOT_FOUND = unchecked((long)0x80100024);
        public const long SCARD_E_NO_DIR = unchecked((long)0x80100025);
        public const long SCARD_E_NO_FILE = unchecked((long)0x80100026);
        public const long SCARD_E_NO_ACCESS = unchecked((long)0x80100027);
        public const long SCARD_E_WRITE_TOO_MANY = unchecked((long)0x80100028);
        public const long SCARD_E_BAD_SEEK = unchecked((long)0x80100029);
        public const long SCARD_E_INVALID_CHV = unchecked((long)0x8010002A);
        public const long SCARD_E_UNKNOWN_RES_MNG = unchecked((long)0x8010002B);
        public const long SCARD_E_NO_SUCH_CERTIFICATE = unchecked((long)0x8010002C);
        public const long SCARD_E_CERTIFICATE_UNAVAILABLE = unchecked((long)0x8010002D);
        public const long SCARD_E_NO_READERS_AVAILABLE = unchecked((long)0x8010002E);
        public const long SCARD_E_COMM_DATA_LOST = unchecked((long)0x8010002F);
        public const long SCARD_E_NO_KEY_CONTAINER = unchecked((long)0x80100030);
        /// <summary>
        /// SCARD_E_SERVER_TOO_BUSY ends the contiguous error block. Any code added after it is
        /// still inside the constructor's range, so it gets detail text only once it also has a
        /// case in the switch.
        /// </summary>
        public const long SCARD_E_SERVER_TOO_BUSY = unchecked((long)0x80100031);
        /// <summary>
        /// The warning codes start at 0x80100065, which leaves a gap after 0x80100031; codes in
        /// that gap pass the range check and get the default text.
        /// </summary>
        public const long SCARD_W_UNSUPPORTED_CARD = unchecked((long)0x80100065);
        public const long SCARD_W_UNRESPONSIVE_CARD = unchecked((long)0x80100066);
        public const long SCARD_W_UNPOWERED_CARD = unchecked((long)0x80100067);
        public const long SCARD_W_RESET_CARD = unchecked((long)0x80100068);
        public const long SCARD_W_REMOVED_CARD = unchecked((long)0x80100069);
        public const long SCARD_W_SECURITY_VIOLATION = unchecked((long)0x8010006A);
        public const long SCARD_W_WRONG_CHV = unchecked((long)0x8010006B);
        public const long SCARD_W_CHV_BLOCKED = unchecked((long)0x8010006C);
        public const long SCARD_W_EOF = unchecked((long)0x8010006D);
        public const long SCARD_W_CANCELLED_BY_USER = unchecked((long)0x8010006E);
        /// <summary>
        /// SCARD_W_CARD_NOT_AUTHENTICATED is the upper bound of the two-argument constructor's
        /// range test. A constant added above it needs that bound moved, or its message is never
        /// appended.
        /// </summary>
        public const long SCARD_W_CARD_NOT_AUTHENTICATED = unchecked((long)0x8010006F);
        #endregion

        /// <summary>
        /// Holds the code masked to 32 bits, so it lies between 0 and 4294967295 whatever sign the
        /// caller passed. For example, the native int -2146435071 is stored as 2148532225, which
        /// equals SCARD_F_INTERNAL_ERROR.
        /// </summary>
        private long m_errCode;
        /// <summary>
        /// Because the stored value is masked, ErrCode matches the constants directly. Comparing
        /// the raw negative native int against them would never succeed.
        /// </summary>
        public long ErrCode
        {
            get { return m_errCode; }
        }
        
        /// <summary>
        /// Codes with no named constant fall through to "Error code: " followed by the decimal
        /// value, e.g. 0x80100032 gives "Error code: 2148532274".
        /// </summary>
        static public string getSCardMessageException(long errorCode)
        {
            // Every case and the default assign it before break, so the method always returns a
            // non-null string.
            string msg;

            // The wrappers pass the native LONG, negative for these codes; the mask gives the
            // unsigned value that the constants hold.
            switch (errorCode & 0xFFFFFFFF)
            {
                // Trace: SCardConnection passes its int result, e.g. -2146435071. Widening to long
                // keeps the sign, the mask turns it into 2148532225, and the switch lands on this
                // case.
                case SCARD_F_INTERNAL_ERROR:
                    msg = "An internal consistency check failed.";
                    break;
                case SCARD_E_CANCELLED:
                    msg = "The action was cancelled by an SCardCancel request.";
                    break;
                case SCARD_E_INVALID_HANDLE:
                    msg = "The supplied handle was invalid.";
                    break;
                case SCARD_E_INVALID_PARAMETER:
                    msg = "One or more of the supplied parameters could not be properly interpreted.";
                    break;
                case SCARD_E_INVALID_TARGET:
                    msg = "Registry startup information is missing or invalid.";
                    break;
                case SCARD_E_NO_MEMORY:
                    msg = "Not enough memory available to complete this command.";
                    break;
                case SCARD_F_WAITED_TOO_LONG:
                    msg = "An internal consistency timer has expired.";
                    break;
                case SCARD_E_INSUFFICIENT_BUFFER:
                    msg = "The data buffer to receive returned data is too small for the returned data.";
                    break;
                case SCARD_E_UNKNOWN_READER:
                    msg = "The specified reader name is not recognized.";
                    break;
                case SCARD_E_TIMEOUT:
                    msg = "The user-specified timeout value has expired.";
                    break;
                case SCARD_E_SHARING_VIOLATION:
                    msg = "The smart card cannot be accessed because of other connections outstanding.";
                    break;
                case SCARD_E_NO_SMARTCARD:
                    msg = "The operation requires a Smart Card, but no Smart Card is currently in the device.";
                    break;
                case SCARD_E_UNKNOWN_CARD:
                    msg = "The specified smart card name is not recognized.";
                    break;
                case SCARD_E_CANT_DISPOSE:
                    msg = "The system could not dispose of the media in the requested manner.";
                    break;
                case SCARD_E_PROTO_MISMATCH:
                    msg = "The requested protocols are incompatible with the protocol currently in use with the smart card.";
                    break;
                case SCARD_E_NOT_READY:
                    msg = "The reader or smart card is not ready to accept commands.";
                    break;
                case SCARD_E_INVALID_VALUE:
                    msg = "One or more of the supplied parameters values could not be properly interpreted.";
                    break;
                case SCARD_E_SYSTEM_CANCELLED:
                    msg = "The action was cancelled by the system, presumably to log off or shut down.";
                    break;
                case SCARD_F_COMM_ERROR:
                    msg = "An internal communications error has been detected.";
                    break;
                case SCARD_F_UNKNOWN_ERROR:
                    msg = "An internal error has been detected, but the source is unknown.";
                    break;
                case SCARD_E_INVALID_ATR:
                    msg = "An ATR obtained from the registry is not a valid ATR string.";
                    break;
                case SCARD_E_NOT_TRANSACTED:
                    msg = "An attempt was made to end a non-existent transaction.";
                    break;
                case SCARD_E_READER_UNAVAILABLE:
                    msg = "The specified reader is not currently available for use.";
                    break;
                case SCARD_P_SHUTDOWN:
                    msg = "The operation has been aborted to allow the server application to exit.";
                    break;
                case SCARD_E_PCI_TOO_SMALL:
                    msg = "The PCI Receive buffer was too small.";
                    break;
                case SCARD_E_READER_UNSUPPORTED:
                    msg = "The reader driver does not meet minimal requirements for support.";
                    break;
                case SCARD_E_DUPLICATE_READER:
                    msg = "The reader driver did not produce a unique reader name.";
                    break;
                case SCARD_E_CARD_UNSUPPORTED:
                    msg = "The smart card does not meet minimal requirements for support.";
                    break;
                case SCARD_E_NO_SERVICE:
                    msg = "The Smart card resource manager is not running.";
                    break;
                case SCARD_E_SERVICE_STOPPED:
                    msg = "The Smart card resource manager has shut down.";
                    break;
                case SCARD_E_UNEXPECTED:
                    msg = "An unexpected card error has occurred.";
                    break;
                case SCARD_E_ICC_INSTALLATION:
                    msg = "No Primary Provider can be found for the smart card.";
                    break;
                case SCARD_E_ICC_CREATEORDER:
                    msg = "The requested order of object creation is not supported.";
                    break;
                case SCARD_E_UNSUPPORTED_FEATURE:
                    msg = "This smart card does not support the requested feature.";
                    break;
                case SCARD_E_DIR_NOT_FOUND:
                    msg = "The identified directory does not exist in the smart card.";
                    break;
                case SCARD_E_FILE_NOT_FOUND:
                    msg = "The identified file does not exist in the smart card.";
                    break;
                case SCARD_E_NO_DIR:
                    msg = "The supplied path does not represent a smart card directory.";
                    break;
                case SCARD_E_NO_FILE:
                    msg = "The supplied path does not represent a smart card file.";
                    break;
                case SCARD_E_NO_ACCESS:
                    msg = "Access is denied to this file.";
                    break;
                case SCARD_E_WRITE_TOO_MANY:
                    msg = "The smartcard does not have enough memory to store the information.";
                    break;
                case SCARD_E_BAD_SEEK:
                    msg = "There was an error trying to set the smart card file object pointer.";
                    break;
                case SCARD_E_INVALID_CHV:
                    msg = "The supplied PIN is incorrect.";
                    break;
                case SCARD_E_UNKNOWN_RES_MNG:
                    msg = "An unrecognized error code was returned from a layered component.";
                    break;
                case SCARD_E_NO_SUCH_CERTIFICATE:
                    msg = "The requested certificate does not exist.";
                    break;
                case SCARD_E_CERTIFICATE_UNAVAILABLE:
                    msg = "The requested certificate could not be obtained.";
                    break;
                case SCARD_E_NO_READERS_AVAILABLE:
                    msg = "Cannot find a smart card reader.";
                    break;
                case SCARD_E_COMM_DATA_LOST:
                    msg = "A communications error with the smart card has been detected.  Retry the operation.";
                    break;
                case SCARD_E_NO_KEY_CONTAINER:
                    msg = "The requested key container does not exist on the smart card.";
                    break;
                case SCARD_E_SERVER_TOO_BUSY:
                    msg = "The Smart card resource manager is too busy to complete this operation.";
                    break;
                // The warning codes are looked up exactly like the error codes above; nothing here
                // treats them as less severe or skips the exception.
                case SCARD_W_UNSUPPORTED_CARD:
                    msg = "The reader cannot communicate with the smart card, due to ATR configuration conflicts.";
                    break;
                case SCARD_W_UNRESPONSIVE_CARD:
                    msg = "The smart card is not responding to a reset.";
                    break;
                case SCARD_W_UNPOWERED_CARD:
                    msg = "Power has been removed from the smart card, so that further communication is not possible.";
                    break;
                case SCARD_W_RESET_CARD:
                    msg = "The smart card has been reset, so any shared state information is invalid.";
                    break;
                case SCARD_W_REMOVED_CARD:
                    msg = "The smart card has been removed, so that further communication is not possible.";
                    break;
                case SCARD_W_SECURITY_VIOLATION:
                    msg = "Access was denied because of a security violation.";
                    break;
                case SCARD_W_WRONG_CHV:
                    msg = "The card cannot be accessed because the wrong PIN was presented.";
                    break;
                case SCARD_W_CHV_BLOCKED:
                    msg = "The card cannot be accessed because the maximum number of PIN entry attempts has been reached.";
                    break;
                case SCARD_W_EOF:
                    msg = "The end of the smart card file has been reached.";
                    break;
                case SCARD_W_CANCELLED_BY_USER:
                    msg = "The action was cancelled by the user.";
                    break;
                case SCARD_W_CARD_NOT_AUTHENTICATED:
                    msg = "No PIN was presented to the smart card.";
                    break;
                // Reached by any masked value without a case, including zero and every code in the
                // gap between 0x80100031 and 0x80100065.
                default:
                    // Prints the argument as passed, not the masked value. A code that arrives as
                    // the native negative int therefore shows as negative, e.g. -2146435022 for
                    // 0x80100032.
                    msg = "Error code: " + errorCode;
                    break;
            }

            return msg;
        }
        
        /// <summary>
        /// Used by SCardConnection; the message comes entirely from the code lookup.
        /// </summary>
        public SCardException(long errorCode)
            : base(getSCardMessageException(errorCode))
        {
            // Uses the same mask as the switch, so ErrCode and the message describe the same code.
            // The message was already built from the unmasked argument, because the base
            // constructor call runs before this body.
            m_errCode = errorCode & 0xFFFFFFFF;
        }

        /// <summary>
        /// Empty means "no extra text"; Message only appends a second line when this is set.
        /// </summary>
        private string m_errMsg = ""; 
        /// <summary>
        /// The caller's msg becomes the base Message. The code only adds text through m_errMsg. For
        /// example, ("Read failed", -2146435060) masks to 0x8010000C, and Message reads "Read
        /// failed", CRLF, then the no-smart-card sentence.
        /// </summary>
        public SCardException(string msg, long errorCode)
            : base(msg)
        {
            // The range test below works on this masked value, so a code passed as a negative int
            // is still recognised as inside the range.
            m_errCode = errorCode & 0xFFFFFFFF;
            // The detail line is added only for codes between the first and last named constant; a
            // code outside that range leaves the caller's message alone.
            if ((m_errCode >= SCARD_F_INTERNAL_ERROR) && (m_errCode <= SCARD_W_CARD_NOT_AUTHENTICATED))
                m_errMsg = getSCardMessageException(errorCode);
        }

        /// <summary>
        /// For the two-argument constructor this gives the caller's text, then CRLF, then the code
        /// description.
        /// </summary>
        public override string Message
        {
            // Built on every read rather than stored, so base.Message and the detail line are
            // joined only when Message is requested.
            get {
                // m_errMsg is set only by the two-argument constructor, and only for an in-range
                // code. The one-argument constructor already put the lookup text into
                // base.Message, so appending it there would repeat it.
                if (m_errMsg != "")
                    return base.Message + "\r\n" + m_errMsg;
                // Taken for the one-argument constructor and for two-argument codes outside the
                // range, such as 0. The caller's text or the looked-up text is returned unchanged.
                return base.Message;
            }
        }
    }
}
