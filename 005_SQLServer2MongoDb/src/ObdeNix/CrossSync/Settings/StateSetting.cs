/*
 * Remembers the selected query tab index and the group panel width as the text "index,width" in
 * state.release.conf under %appdata%\SQL2Mongo. Both load in the constructor and default to -1
 * when missing or unreadable. Updates change memory at once but reach the disk at most once every
 * 30 seconds, so Close forces the final write; file errors are swallowed.
 */
using System;
using System.IO;

namespace ObdeNix.CrossSync.Settings
{
    public class StateSetting
    {
        private string _appDataPath;
        private static StateSetting _instance;

        public int SelectedQueryTabIndex { get; set; } = -1;
        public int GroupTabWidth { get; set; } = -1;

        private object _lockCS = new object();

        //Timestamp of the last save operation 
        private DateTime _lastUpdateTime = DateTime.Now;

        public StateSetting()
        {
            _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");

            _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
            if (!Directory.Exists(_appDataPath))
                Directory.CreateDirectory(_appDataPath);

            _appDataPath = Path.Combine(_appDataPath, "state.release.conf");

            LoadSetting();
        }

        private void LoadSetting()
        {
            try
            {
                // Check if state settings file exists 
                if (!File.Exists(_appDataPath))
                {
                    return;
                }

                // Load save state
                string settingString = File.ReadAllText(_appDataPath);

                if (string.IsNullOrEmpty(settingString))
                {
                    return;
                }

                // Content as 1,900
                string[] parts = settingString.Split(',');
                // "1,900" gives index 1 and width 900; "3" sets only the index and leaves the
                // width at -1; "x,900" gives -1 and 900.
                if (parts.Length >= 1)
                {
                    SelectedQueryTabIndex = ParseInt(parts[0], -1);
                }
                // Get width groups in left
                if (parts.Length >= 2)
                {
                    GroupTabWidth = ParseInt(parts[1], -1);
                }
            }
            catch
            {
            }
        }

        // Handler figures from file
        private int ParseInt(string str, int defaultValue)
        {
            // An empty part returns the default; other text is trimmed first, so " 900" parses as
            // 900.
            if (str.Length == 0)
            {
                return defaultValue;
            }
            if (int.TryParse(str.Trim(), out int v))
            {
                return v;
            }
            return defaultValue;
        }

        /// <summary>
        /// Without force, a write within 30 seconds of the last one is skipped: if the last write
        /// was 10 seconds ago, the new value stays only in memory until a later save.
        /// </summary>
        private void Save(bool isForceSave = false)
        {
            try
            {
                if(!isForceSave)
                {
                    if ((DateTime.Now - _lastUpdateTime).TotalSeconds < 30)
                    {
                        return;
                    }
                }
                // The timestamp moves before writing, so a write that then fails still starts a
                // new 30-second window.
                _lastUpdateTime = DateTime.Now;

                // Stored as index,width
                string settingString = $"{SelectedQueryTabIndex},{GroupTabWidth}";

                using (FileStream fs = new FileStream(_appDataPath, FileMode.Create))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(settingString);
                }
            }
            catch
            {
            }
        }

        //A safer save function, only backing up when the parameter changes
        public void UpdateSelectedQueryTabIndex(int val)
        {
            lock (_lockCS)
            {
                // An unchanged value returns early, so the save timer is left as is.
                if (SelectedQueryTabIndex == val) return;

                SelectedQueryTabIndex = val;
                Save();
            }
        }

        public void UpdateGroupTabWidth(int val)
        {
            // Negative widths are rejected, so this method can never set the -1 unknown value.
            if (val < 0) return; // Width invalid

            lock (_lockCS)
            {
                if (GroupTabWidth == val) return;

                GroupTabWidth = val;
                Save();
            }
        }
        /// <summary>
        /// Bypasses the 30-second throttle so the latest in-memory values reach the file.
        /// </summary>
        public void Close()
        {
            lock (_lockCS)
                Save(true);
        }
        /// <summary>
        /// Created on first access; constructing it reads the state file.
        /// </summary>
        public static StateSetting Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new StateSetting();
                return _instance;
            }
        }
    }
}
