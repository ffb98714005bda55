namespace ObdeNix.CrossSync.ExcelLibrary
{
    /// <summary>
    /// A spreadsheet row a cell belongs to.
    /// </summary>
    public class Row
    {
    }
}
