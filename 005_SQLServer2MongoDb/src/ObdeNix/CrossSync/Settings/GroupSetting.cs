/*
 * Keeps the user's groups, plus a vertical-tab flag, as JSON in group.release.conf under
 * %appdata%\SQL2Mongo, read once when the process-wide instance is first built. Methods that
 * change groups edit the in-memory list under a lock and rewrite the whole file. AddGroup and
 * UpdateGroup then raise SettingChanged after leaving the lock; DeleteGroup and SaveExpaned do
 * not, so callers can raise it through OnSettingChanged. Load and save errors are swallowed,
 * leaving the default or current data in place.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObdeNix.CrossSync.Settings
{
    public class GroupSetting
    {
        private string _appDataPath;
        public GroupSettingData Setting { get; set; }

        public event EventHandler SettingChanged;
        private static GroupSetting _instance;
        private object _lockCS = new object();
        public class GroupSettingData
        {
            public List<Models.GroupInfo> Groups { get; set; } = new List<Models.GroupInfo>();
            public bool IsVerticalTabItem { get; set; } = true;
        }
        /// <summary>
        /// Any failure while building the path or reading the file leaves Setting as a fresh empty
        /// object; the finally block also covers deserialization returning null, such as for a file
        /// holding "null".
        /// </summary>
        public GroupSetting()
        {
            try
            {
                Setting = new GroupSettingData();
                _appDataPath = Environment.ExpandEnvironmentVariables("%appdata%");

                _appDataPath = Path.Combine(_appDataPath, "SQL2Mongo");
                if (!Directory.Exists(_appDataPath))
                    Directory.CreateDirectory(_appDataPath);

                // From here _appDataPath holds the full file path, not the folder, and LoadSetting
                // and Save both rely on that.
                _appDataPath = Path.Combine(_appDataPath, "group.release.conf");

                var json = LoadSetting();
                if (!string.IsNullOrEmpty(json))
                    Setting = JsonConvert.DeserializeObject<GroupSettingData>(json);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (Setting == null)
                    Setting = new GroupSettingData();
            }
        }
        private string LoadSetting()
        {
            //Kiểm tra đến file application setting lưu trong local machine 
            if (!File.Exists(_appDataPath))
            {
                return null;
            }
            else
            {
                return File.ReadAllText(_appDataPath);
            }
        }
        /// <summary>
        /// Rewrites the whole file from Setting, truncating the old contents. It takes no lock
        /// itself, so callers in this class call it while already holding _lockCS. If the file
        /// cannot be created it returns without writing, and write errors are ignored.
        /// </summary>
        public void Save()
        {
            //Kiểm tra đến file application setting lưu trong local machine 
            if (!File.Exists(_appDataPath))
            {
                //Tao file moi
                try
                {
                    File.Create(_appDataPath).Close();
                }
                catch (Exception) { return; }
            }
            try
            {
                //Save Settings
                var val = JsonConvert.SerializeObject(Setting);
                if (val == null) return;
                using (FileStream fs = new FileStream(_appDataPath, FileMode.Create))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(val);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// No check for an existing Id is made; with duplicates, the Find-based methods act only on
        /// the first match.
        /// </summary>
        public void AddGroup(Models.GroupInfo group)
        {
            lock (_lockCS)
            {
                Setting.Groups.Add(group);
                Save();
            }
            // The event fires after the lock is released, so handlers run without _lockCS held.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Copies only Name and Index onto the stored group and keeps its expanded state; an
        /// unknown Id returns early without saving or raising the event.
        /// </summary>
        public void UpdateGroup(Models.GroupInfo group)
        {

            lock (_lockCS)
            {
                var savedGroup = Setting.Groups.Find(x => x.Id == group.Id);
                if (savedGroup == null) return;
                savedGroup.Name = group.Name;
                savedGroup.Index = group.Index;
                Save();
            }
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
        public bool DeleteGroup(string id)
        {
            lock (_lockCS)
            {
                // Returns false when the Id is not found; on success the file is saved but no
                // change event is raised.
                var savedGroup = Setting.Groups.Find(x => x.Id == id);
                if (savedGroup == null) return false;
                Setting.Groups.Remove(savedGroup);
                Save();
            }
            return true;
        }
        public Models.GroupInfo FindGroupById(string id)
        {
            lock (_lockCS)
            {
                return Setting.Groups.Find(x => x.Id == id);
            }
        }
        public Models.GroupInfo FindGroupByName(string name)
        {
            lock (_lockCS)
            {
                // Matching ignores case and surrounding spaces, so " Sales " finds a group named
                // "sales"; a stored group with a null Name makes this throw.
                return Setting.Groups.Find(x => x.Name.ToLower().Trim() == name.ToLower().Trim());
            }
        }
        public string FindGroupNameById(string id)
        {
            // A blank id or the empty-Guid string means no group, so it returns null without
            // searching.
            if (string.IsNullOrWhiteSpace(id) || id == Guid.Empty.ToString()) return null;
            lock (_lockCS)
            {
                var grp = Setting.Groups.Find(x => x.Id == id);
                if (grp == null) return null;
                return grp.Name;
            }
        }
        /// <summary>
        /// Persists the expanded state without raising SettingChanged; an unknown Id changes
        /// nothing.
        /// </summary>
        public void SaveExpaned(string id, bool isExpaned)
        {
            lock (_lockCS)
            {
                var savedGroup = Setting.Groups.Find(x => x.Id == id);
                if (savedGroup == null) return;
                savedGroup.IsExpaned = isExpaned;
                Save();
            }
        }

        public void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Created on first access; constructing it reads the settings file.
        /// </summary>
        public static GroupSetting Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new GroupSetting();
                return _instance;
            }
        }
    }
}
