/*
 * Describes a downloadable model file by its download address; the address-taking constructor sets
 * Name to the text after the last slash.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObdeNix.Japan.ImageProcessing.UserControls.Setting;
using System;

namespace ObdeNix.Japan.ImageProcessing.UserControls.Base
{
    public class AIModelInfo
    {
        public string Name { get; private set; }
        public string DownloadUrl { get; set; }
        private void ParseName()
        {
            var parts = DownloadUrl.Split('/');
            // For an address ending in "models/net.bin", Split gives ["models", "net.bin"] and
            // Name becomes "net.bin".
            Name = parts[parts.Length - 1];
        }

        public AIModelInfo()
        {

        }

        public AIModelInfo(string downloadUrl)
        {
            DownloadUrl = downloadUrl;
            ParseName();
        }
    }
}
