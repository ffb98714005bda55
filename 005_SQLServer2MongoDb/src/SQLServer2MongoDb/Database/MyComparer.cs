/*
 * Compares two strings one position at a time. When both strings have a digit at the current
 * positions, the whole digit runs are compared as numbers; other characters are compared after
 * upper-casing them.
 */
using System;
using System.Collections.Generic;

namespace SQLServer2MongoDb.Database
{
    /// <summary>
    /// Orders file names as people read them: runs of digits compare by value, so file2.csv comes
    /// before file10.csv; the rest compares without case.
    /// </summary>
    public class MyComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null || y == null) return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are dropped so that only significant digits count. "007"
                    // becomes "7" and then loses to "10" on length (1 against 2). An all-zero run
                    // becomes empty and ties with any other all-zero run.
                    string a = x.Substring(si, i - si).TrimStart('0'), b = y.Substring(sj, j - sj).TrimStart('0');
                    int c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // Every compared part was equal, so the string with less left over sorts first.
            // Strings whose only difference is zero padding, such as "a07" and "a7", return 0.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
