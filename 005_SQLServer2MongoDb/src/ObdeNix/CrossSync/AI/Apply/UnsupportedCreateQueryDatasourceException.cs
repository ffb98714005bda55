/*
 * Exception carrying a fixed message that Create Query Apply accepts only Excel, CSV and JSON
 * file-to-file Queries.
 */
using System;

namespace ObdeNix.CrossSync.AI.Apply
{
    public sealed class UnsupportedCreateQueryDatasourceException : NotSupportedException
    {
        public UnsupportedCreateQueryDatasourceException() : base("Create Query Apply currently supports Excel, CSV and JSON file-to-file Queries only.")
        {
        }
    }
}
