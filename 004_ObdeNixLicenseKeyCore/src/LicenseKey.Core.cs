/*
 * Stores and reads per-application license data in the HKEY_LOCAL_MACHINE registry, and converts
 * it between objects and comma-separated strings. ConvertLicenseKeyInfoToRegeditLicenseKeyInfo
 * turns a plain seven-field license string into a registry record that carries a version code and
 * an expiry date. ConvertRegeditLicenseInfoToStringFormat serialises that record, and
 * WriteDataToRegedit saves it, usually encrypted. GetLicenseKeyInfo later reads and decrypts the
 * record, parses it, and accepts it only for the matching application type. The encryption key
 * joins a default secret with the machine UUID, which is queried once through WMI and cached in
 * WinUUID.
 */
using Microsoft.Win32;
using ObdeNix.Common.Base;
using ObdeNix.Common.Helpers;
using ObdeNixLicenseKeyCpp;
using System;
using System.IO;
using System.Management;

namespace ObdeNix.LicenseKey.Core
{
	public class LicenseKeyCore
	{
		private const string activationAppMName = "ObdeNix LicenseKey Activation.exe";
		private const string rootPath = "Software\\Wow6432Node";
		private const string rootAppName = "ObdeNix";
		/// <summary>
		/// Registry value names: the encrypted license record is stored under "key" and the
		/// activation key under "info".
		/// </summary>
		public const string licenseKeyName = "key";
		public const string activeKeyName = "info";
		/// <summary>
		/// Plain license layout of seven comma-separated integer fields; for example EXPERIMENT, 30
		/// days, ALPR, VIETNAMESE, 4 cameras, features 6 and backup 0 give "1,30,1,1,4,6,0".
		/// </summary>
		private const string licenseKeyValueFormat = "{licenseUsedTime},{numOfExperimentDate},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}";
		/// <summary>
		/// Registry layout of eight fields: a version code is added in front, and the day count is
		/// replaced by an expiry date string in ddMMyyyy form.
		/// </summary>
		private const string regeditLicenseKeyValueFormat = "{versionCode},{licenseUsedTime},{experimentDateExpires},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}";
		private const int versionCode = 0;

		/// <summary>
		/// Machine UUID cached by GetWindowUUID; it stays null until the first WMI query that
		/// returns a row.
		/// </summary>
		public string WinUUID
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the stored record for appType, or null when the registry subkey or its "key"
		/// value is missing or the decoded record names another application type. Decryption and
		/// parse errors are thrown rather than mapped to null.
		/// </summary>
		public RegeditLicenseKeyInfo GetLicenseKeyInfo(APP_TYPE_ENUM appType)
		{
			// Fills the cache first, so building the decryption key below reuses this UUID without
			// a second WMI query.
			this.WinUUID = this.GetWindowUUID();
			string text = this.GetLicenseKeyInfoInRegedit(appType, out string activeKey);
			if (text == null)
			{
				return null;
			}

			RegeditLicenseKeyInfo regeditLicenseKeyInfo = this.ConvertStringToRegeditLicenseKeyInfo(text);
			if (this.ValidLicenseKey(regeditLicenseKeyInfo, appType))
			{
				// ActiveKey and WinUUID are not part of the encrypted string, so they are attached
				// only after parsing succeeds.
				regeditLicenseKeyInfo.ActiveKey = activeKey;
				regeditLicenseKeyInfo.WinUUID = this.WinUUID;
				return regeditLicenseKeyInfo;
			}

			return null;
		}

		private bool ValidLicenseKey(RegeditLicenseKeyInfo licenseKeyInfo, APP_TYPE_ENUM appType)
		{
			if (licenseKeyInfo == null)
			{
				return false;
			}

			if (licenseKeyInfo.LicenseKeyInfo.AppType != appType)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads the subkey named after appType's enum name (for example "ALPR") under rootPath and
		/// rootAppName. activeKey stays empty when "info" is absent, and null is returned when the
		/// subkey or "key" is absent.
		/// </summary>
		private string GetLicenseKeyInfoInRegedit(APP_TYPE_ENUM appType, out string activeKey)
		{
			activeKey = string.Empty;
			try
			{
				string name = string.Format("{0}\\{1}\\{2}", rootPath, rootAppName, appType.ToString());
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(name))
				{
					if (registryKey != null)
					{
						object value = registryKey.GetValue(activeKeyName);
						if (value != null)
						{
							activeKey = value.ToString();
						}

						object value2 = registryKey.GetValue(licenseKeyName);
						if (value2 != null)
						{
							// The key must be built exactly as in WriteDataToRegedit; because it
							// includes the machine UUID, a record written on another machine is
							// decrypted with a different key.
							string secretKey = new Const().GetDefaultLicenseSecretKey() + this.GetWindowUUID();
							string value3 = value2.ToString();
							return Crypt.Decrypt(value3, secretKey);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			return null;
		}

		/// <summary>
		/// Writes value under keyName and activeKey under "info" in rootPath\rootAppName\appName,
		/// creating missing subkeys, so it needs write access to HKEY_LOCAL_MACHINE. For
		/// GetLicenseKeyInfo to find the record, appName must be the APP_TYPE_ENUM name, keyName
		/// must be "key" and isEncode must be true.
		/// </summary>
		public void WriteDataToRegedit(string activeKey, string appName, string keyName, string value, bool isEncode)
		{
			if (isEncode)
			{
				string secretKey = new Const().GetDefaultLicenseSecretKey() + this.GetWindowUUID();
				value = Crypt.Encrypt(value, secretKey);
			}

			using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(rootPath, true))
			{
				RegistryKey registryKey2 = registryKey.OpenSubKey(rootAppName, true);
				if (registryKey2 == null)
				{
					// CreateSubKey is followed by a writable OpenSubKey so that both branches end
					// with a writable handle.
					registryKey.CreateSubKey(rootAppName);
					registryKey2 = registryKey.OpenSubKey(rootAppName, true);
				}

				RegistryKey registryKey3 = registryKey2.OpenSubKey(appName, true);
				if (registryKey3 == null)
				{
					registryKey2.CreateSubKey(appName);
					registryKey3 = registryKey2.OpenSubKey(appName, true);
				}

				registryKey3.SetValue(keyName, value);
				registryKey3.SetValue(activeKeyName, activeKey);
				registryKey3.Close();
				registryKey2.Close();
			}
		}

		/// <summary>
		/// Returns the cached UUID, or takes the UUID of the first Win32_ComputerSystemProduct
		/// instance in the local WMI namespace. When the query yields nothing it returns null and
		/// caches nothing, so the next call queries again.
		/// </summary>
		private string GetWindowUUID()
		{
			if (this.WinUUID != null)
			{
				return this.WinUUID;
			}

			string name = "localhost";
			ManagementScope managementScope = new ManagementScope(string.Format("\\\\{0}\\root\\CIMV2", name), null);
			managementScope.Connect();
			ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
			ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(managementScope, query);
			foreach (ManagementObject managementObject in managementObjectSearcher.Get())
			{
				this.WinUUID = managementObject["UUID"].ToString();
				return this.WinUUID;
			}

			return null;
		}

		/// <summary>
		/// Starts the activation executable from the application base directory and returns true;
		/// it throws when the executable is missing. appType and language are passed as integers
		/// and the app and current process names in quotes, so ALPR becomes --app-type 1.
		/// </summary>
		public bool OpenLicenseKeyActivationApp(APP_TYPE_ENUM appType, string appName, LANGUAGE_ENUM language)
		{
			string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
			if (!File.Exists(Path.Combine(baseDirectory, "ObdeNix LicenseKey Activation.exe")))
			{
				throw new Exception("ObdeNix LicenseKey Activation.exe file not found!");
			}

			string currentProcessName = ProcessHelper.GetCurrentProcessName();
			string arguments = string.Format("--app-type {0} --app-name \"{1}\" -lang {2} --process-name \"{3}\"", new object[]
			{
				(int)appType,
				appName,
				(int)language,
				currentProcessName
			});
			ProcessHelper.StartProcess("ObdeNix LicenseKey Activation.exe", baseDirectory, arguments, false, false, true);
			return true;
		}

		/// <summary>
		/// Builds the seven-field string by replacing each placeholder. Enums are written as their
		/// integer values so that ConvertStringToLicenseKeyInfo can parse them back.
		/// </summary>
		public string ConvertLicenseInfoToStringFormat(LicenseKeyInfo licenseInfo)
		{
			return "{licenseUsedTime},{numOfExperimentDate},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}".Replace("{licenseUsedTime}", ((int)licenseInfo.LicenseUsedTime).ToString()).Replace("{numOfExperimentDate}", licenseInfo.NumOfExperimentDate.ToString()).Replace("{appType}", ((int)licenseInfo.AppType).ToString()).Replace("{alprCountryCode}", ((int)licenseInfo.ALPRCountryCode).ToString()).Replace("{numOfCameraSupport}", licenseInfo.NumOfCameraSupport.ToString()).Replace("{featureSupport}", licenseInfo.FeaturesSupport.ToString()).Replace("{backupParam}", licenseInfo.BackupParam.ToString());
		}

		/// <summary>
		/// Always writes version 0 and inserts ExperimentDateExpires as stored; a null or empty
		/// expiry leaves that field empty between its commas.
		/// </summary>
		public string ConvertRegeditLicenseInfoToStringFormat(RegeditLicenseKeyInfo licenseInfo)
		{
			return "{versionCode},{licenseUsedTime},{experimentDateExpires},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}".Replace("{versionCode}", 0.ToString()).Replace("{licenseUsedTime}", ((int)licenseInfo.LicenseKeyInfo.LicenseUsedTime).ToString()).Replace("{experimentDateExpires}", licenseInfo.ExperimentDateExpires).Replace("{appType}", ((int)licenseInfo.LicenseKeyInfo.AppType).ToString()).Replace("{alprCountryCode}", ((int)licenseInfo.LicenseKeyInfo.ALPRCountryCode).ToString()).Replace("{numOfCameraSupport}", licenseInfo.LicenseKeyInfo.NumOfCameraSupport.ToString()).Replace("{featureSupport}", licenseInfo.LicenseKeyInfo.FeaturesSupport.ToString()).Replace("{backupParam}", licenseInfo.LicenseKeyInfo.BackupParam.ToString());
		}

		/// <summary>
		/// Parses a seven-field license string and fixes the expiry relative to the current local
		/// time. An EXPERIMENT license with 30 days gets today plus 30 days in ddMMyyyy form, while
		/// FOREVER gets an empty expiry and ignores the day count.
		/// </summary>
		public RegeditLicenseKeyInfo ConvertLicenseKeyInfoToRegeditLicenseKeyInfo(string value)
		{
			LicenseKeyInfo licenseKeyInfo = this.ConvertStringToLicenseKeyInfo(value);
			RegeditLicenseKeyInfo result = new RegeditLicenseKeyInfo();
			result.LicenseKeyInfo = licenseKeyInfo;
			result.VersionCode = 0;
			if (licenseKeyInfo.LicenseUsedTime != LICENSE_USED_TIME_ENUM.FOREVER)
			{
				DateTime now = DateTime.Now;
				now = now.AddDays((double)licenseKeyInfo.NumOfExperimentDate);
				result.ExperimentDateExpires = now.ToString("ddMMyyyy");
			}
			else
			{
				result.ExperimentDateExpires = string.Empty;
			}

			return result;
		}

		/// <summary>
		/// Splits value on commas and assigns field i to the placeholder at position i of the
		/// template, so the field order must match the template. Fewer fields than placeholders
		/// throws IndexOutOfRangeException, extra fields are ignored, and a non-integer field makes
		/// int.Parse throw FormatException.
		/// </summary>
		private LicenseKeyInfo ConvertStringToLicenseKeyInfo(string value)
		{
			LicenseKeyInfo licenseKeyInfo = new LicenseKeyInfo();
			char[] separator = new char[]
			{
				','
			};
			string[] array = value.Split(separator);
			separator = new char[]
			{
				','
			};
			string[] array2 = "{licenseUsedTime},{numOfExperimentDate},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}".Split(separator);
			for (int i = 0; i < array2.Length; i++)
			{
				if (array2[i] == "{licenseUsedTime}")
				{
					licenseKeyInfo.LicenseUsedTime = (LICENSE_USED_TIME_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{numOfExperimentDate}")
				{
					licenseKeyInfo.NumOfExperimentDate = int.Parse(array[i]);
				}
				else if (array2[i] == "{appType}")
				{
					licenseKeyInfo.AppType = (APP_TYPE_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{alprCountryCode}")
				{
					licenseKeyInfo.ALPRCountryCode = (ALPR_COUNTRY_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{numOfCameraSupport}")
				{
					licenseKeyInfo.NumOfCameraSupport = int.Parse(array[i]);
				}
				else if (array2[i] == "{backupParam}")
				{
					licenseKeyInfo.BackupParam = int.Parse(array[i]);
				}
				else if (array2[i] == "{featureSupport}")
				{
					licenseKeyInfo.FeaturesSupport = int.Parse(array[i]);
				}
			}

			return licenseKeyInfo;
		}

		/// <summary>
		/// Uses the same positional parsing over the eight-field registry layout; the expiry is
		/// kept as trimmed text and every other field must be an integer.
		/// </summary>
		private RegeditLicenseKeyInfo ConvertStringToRegeditLicenseKeyInfo(string value)
		{
			RegeditLicenseKeyInfo regeditLicenseKeyInfo = new RegeditLicenseKeyInfo();
			regeditLicenseKeyInfo.LicenseKeyInfo = new LicenseKeyInfo();
			char[] separator = new char[]
			{
				','
			};
			string[] array = value.Split(separator);
			separator = new char[]
			{
				','
			};
			string[] array2 = "{versionCode},{licenseUsedTime},{experimentDateExpires},{appType},{alprCountryCode},{numOfCameraSupport},{featureSupport},{backupParam}".Split(separator);
			for (int i = 0; i < array2.Length; i++)
			{
				if (array2[i] == "{licenseUsedTime}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.LicenseUsedTime = (LICENSE_USED_TIME_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{experimentDateExpires}")
				{
					regeditLicenseKeyInfo.ExperimentDateExpires = array[i].Trim();
				}
				else if (array2[i] == "{appType}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.AppType = (APP_TYPE_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{alprCountryCode}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.ALPRCountryCode = (ALPR_COUNTRY_ENUM)int.Parse(array[i]);
				}
				else if (array2[i] == "{numOfCameraSupport}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.NumOfCameraSupport = int.Parse(array[i]);
				}
				else if (array2[i] == "{backupParam}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.BackupParam = int.Parse(array[i]);
				}
				else if (array2[i] == "{versionCode}")
				{
					regeditLicenseKeyInfo.VersionCode = int.Parse(array[i]);
				}
				else if (array2[i] == "{featureSupport}")
				{
					regeditLicenseKeyInfo.LicenseKeyInfo.FeaturesSupport = int.Parse(array[i]);
				}
			}

			return regeditLicenseKeyInfo;
		}
	}
}
