using System;

namespace melmelor
{
    /* Identifies if the command got processed successfully or not. For Airplane mode through Internet communication the reader driver
     *          can treat the response given by Internet gateway if the data is in the required format and the connection has not timed out */

    public enum ResponseCode
    {
        /*
         *  Success = 0,           // The Acceptor (Device) system would generally only respond with this code if it has been able to read the
      *    DataMessage properly without any error in the message content (such as field errors) and if any action indicated
      *    in that message has also been processed successfully.
      */
        Success,
        /*
         *  Suspended = 1,         // Every Message Transaction from an Initiator consists of a pair of an input/request message and a
      *    response message. The Initiator system will have a timeout associated with the response message. The Acceptor system can respond
      *    with a Suspended Message if it cannot complete the processing within the timeout period indicated by the Initiator.
      */
        Suspended,
        /*
         *  Error = 2,
      *    The Acceptor system would generally use this response if the DataMessage could not be completely processed as a result of e.g.
      *    one or more syntax errors or a transaction status that would prevent the successful processing of a particular Message Type.
      */
        Error,
        // Names the LorroTra driver uses for members this library holds under another name.
        FAIL = Error,
        Failed = Error
    }
}
