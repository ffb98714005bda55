namespace ObdeNix.CrossSync.ExcelLibrary
{
    /// <summary>
    /// A spreadsheet column a cell belongs to; Index is its 0-based position.
    /// </summary>
    public class Column
    {
        public int Index { get; set; }
    }
}
