/*
 * Stores the proxy address and credentials in proxy.conf in the Configurations folder beside the
 * executable. The password is encrypted with StringCipher before writing and decrypted after
 * reading. Save builds a ProxySettingModel and calls Encode; Load reads the file back and calls
 * Decode; CreateProxy calls Load and turns the result into a WebProxy.
 */
using Newtonsoft.Json;
using ObdeNix.Japan.ImageProcessing.UserControls.Base;
using System;
using System.IO;
using System.Net;

namespace ObdeNix.Japan.ImageProcessing.UserControls.Setting
{
    public class ProxySettingModel
    {
        /// <summary>
        /// Passphrase handed to StringCipher by both Encode and Decode; text encrypted with one
        /// value only decrypts with the same value.
        /// </summary>
        private const string Key = "PROXY_PASSWORD_KEY_PLACEHOLDER";

        public string Address { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Replaces Password in place with its decrypted text; a blank password is left as is.
        /// </summary>
        public void Decode()
        {
            if (string.IsNullOrWhiteSpace(Password))
            {
                return;
            }
            var strCipher = new StringCipher();
            Password = strCipher.Decrypt(Password, Key);
        }

        /// <summary>
        /// Replaces Password in place with its encrypted Base64 text, which is what Save
        /// serializes.
        /// </summary>
        public void Encode()
        {
            if (string.IsNullOrWhiteSpace(Password))
            {
                return;
            }
            var strCipher = new StringCipher();
            Password = strCipher.Encrypt(Password, Key);
        }
    }

    public class ProxySetting
    {
        private const string _fileName = "proxy.conf";

        private static ProxySetting _instance = null;

        public static ProxySetting Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ProxySetting();
                }
                return _instance;
            }
        }

        public void Save(string address, string username, string password)
        {
            try
            {
                /// Save to file
                var folderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                var filePath = Path.Combine(folderPath, _fileName);
                var settingModel = new ProxySettingModel
                {
                    Address = address,
                    Username = username,
                    Password = password
                };
                // Encoding happens before serialization, so a non-blank password reaches the file
                // only in encrypted form.
                settingModel.Encode();
                File.WriteAllText(filePath, JsonConvert.SerializeObject(settingModel));

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public ProxySettingModel Load()
        {
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurations", _fileName);
            // A missing file and any read, parse or decryption failure all give null, so callers
            // cannot tell them apart.
            if (!File.Exists(filePath))
            {
                return null;
            }
            try
            {
                var res = JsonConvert.DeserializeObject<ProxySettingModel>(File.ReadAllText(filePath));
                if(res != null)
                {
                    res.Decode();
                }
                return res;
            }
            catch
            {
                return null;
            }
        }

        public WebProxy CreateProxy()
        {
            var res = Load();
            if(res == null)
            {
                return null;
            }
            // A file with a blank address also means no proxy.
            if(string.IsNullOrWhiteSpace(res.Address))
            {
                return null;
            }
            WebProxy webProxy = new WebProxy();
            // A malformed address makes the Uri constructor throw, and nothing here catches it.
            webProxy.Address = new Uri(res.Address.Trim());
            // If either credential part is blank, the proxy uses the process's default credentials
            // rather than a partial login.
            if (string.IsNullOrWhiteSpace(res.Username) || string.IsNullOrWhiteSpace(res.Password))
            {
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                webProxy.UseDefaultCredentials = false;
                webProxy.Credentials = new NetworkCredential(res.Username.Trim(), res.Password.Trim());

            }
            return webProxy;
        }
    }
}
