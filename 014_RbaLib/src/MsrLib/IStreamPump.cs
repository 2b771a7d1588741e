/*
 * Contract for feeding stream data into a processor delegate, logging through LogShim.
 */
namespace MsrLib {
    internal interface IStreamPump
    {
        void Pump(LogShim logger, StreamDataProcessor processor);
    }

}
