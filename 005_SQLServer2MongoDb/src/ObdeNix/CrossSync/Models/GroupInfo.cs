/*
 * Plain data for one saved group: its ordering index, identifier, display name, and whether it
 * shows expanded (true by default).
 */
using System;

namespace ObdeNix.CrossSync.Models
{
    public class GroupInfo
    {
        public int Index { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsExpaned { get; set; } = true;
    }
}
