namespace ObdeNix.CrossSync.ExcelLibrary
{
    /// <summary>
    /// The number format of a cell, as its format string.
    /// </summary>
    public class NumberFormat
    {
    }
}
