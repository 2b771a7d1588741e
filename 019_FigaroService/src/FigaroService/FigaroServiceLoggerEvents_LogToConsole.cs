/*
 * Implements ILoggerEventListener by printing one console line for each logging stage, with the
 * elapsed time of the Stopwatch it is given. It holds no state.
 */
using System;
using System.Diagnostics;
using WelsaLor.Utilities;


namespace FigaroService
{
  class FigaroServiceLoggerEvents_LogToConsole : ILoggerEventListener
  {
    #region ILoggerEventListener Members

    public void EventProcessingComplete( Stopwatch chrono )
    {
      Console.WriteLine( "All event processing complete in {0}", chrono.Elapsed );
    }

    public void EventWrittenToDatabase( Stopwatch chrono )
    {
      Console.WriteLine( "Database write complete in {0}", chrono.Elapsed );
    }

    public void EventWrittenToFile( Stopwatch chrono )
    {
      Console.WriteLine( "Log file write complete in {0}", chrono.Elapsed );
    }

    public void EventWrittenToWebService( Stopwatch chrono )
    {
      Console.WriteLine( "Web service call complete in {0}", chrono.Elapsed );
    }

    public void ExceptionDuringLogging( string context, Exception ex )
    {
      // The exception is formatted with its ToString, so the message and stack trace follow the
      // context label.
      Console.WriteLine( "Exception occurred during logging ({0}): {1}", context, ex );
    }

    public void LogEventDequeued( Stopwatch chrono )
    {
      Console.WriteLine( "Logging event dequeued in {0}", chrono.Elapsed );
    }

    public void LogEventFinished( Stopwatch chrono )
    {
      Console.WriteLine( "Logging event complete processing time: {0}", chrono.Elapsed );
    }

    public void LogEventQueued()
    {
      // No Stopwatch is supplied at queueing time, so only the event itself is reported.
      Console.WriteLine( "Logging event queued" );
    }

    #endregion

  }
}
