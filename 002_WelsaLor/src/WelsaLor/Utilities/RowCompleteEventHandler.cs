namespace WelsaLor.Utilities
{
    /// <summary>
    /// Raised by CsvReaderSM with the fields of each finished row.
    /// </summary>
    public delegate void RowCompleteEventHandler(string[] columns);
}
