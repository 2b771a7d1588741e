/*
 * Declares the event delegates and the IPINPad and IReader contracts used across the namespace.
 * IPINPad inherits IDisposable, while IReader declares its own Dispose and adds log and trace
 * events plus open, initialize, tap and cancel members. UpdatedTagsEventHandler is the only public
 * declaration.
 */
using System;

namespace ZalroNo
{
    internal delegate void EventLogHandler(object sender, EventLogArgs e);

    internal interface IPINPad : IDisposable
    {
        void Cancel();
        bool IsOpen { get; }
        bool IsCardInserted { get; }
        void RemoveEmvCard(string wtf);
    }

    internal interface IReader
    {
        event EventLogHandler ReaderEventLog;
        event TraceEventHandler ReaderTraceEvent;

        void Open();
        bool IsOpen { get; }
        void Close();
        string GetSerialNumber();
        bool Initialize();
        bool GetTap();
        bool Cancel();
        void Dispose();
    }

    internal delegate void PrinterEventHandler(object sender, PrinterEventArgs e);
    internal delegate void TraceEventHandler(object sender, TraceEventArgs e);

    public delegate void UpdatedTagsEventHandler(object sender, UpdatedTagsEventArgs e);
}
