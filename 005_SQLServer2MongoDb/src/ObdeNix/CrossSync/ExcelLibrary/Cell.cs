/*
 * Holds one cell's two string values and its number format, with links to the row and column that
 * contain it. The constructor sets only the two values; Row, Column and Format stay null until
 * assigned through their setters.
 */
namespace ObdeNix.CrossSync.ExcelLibrary
{
    public class Cell
    {
        private Row row;
        private Column column;
        private string value;
        private string value2;
        private NumberFormat format;

        public Cell(string value, string value2)
        {
            this.value = value;
            this.value2 = value2;
        }

        public Row Row
        {
            get { return row; }
            set { row = value; }
        }

        public Column Column
        {
            get { return column; }
            set { column = value; }
        }

        public NumberFormat Format
        {
            get { return format; }
            set { format = value; }
        }

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        public string Value2
        {
            get { return value2; }
            set { value2 = value; }
        }
    }
}
