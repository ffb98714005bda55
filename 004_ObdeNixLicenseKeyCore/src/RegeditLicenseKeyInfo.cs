/*
 * Holds a license as stored in the registry, with the ddMMyyyy expiry text plus the machine UUID
 * and activation key attached after reading, and offers the expiry in dd/MM/yyyy form for display.
 */
using ObdeNix.Common.Helpers;
using System;

namespace ObdeNix.LicenseKey.Core
{
	public class RegeditLicenseKeyInfo
	{
		private string _experimentDateExpiresFormat;

		public LicenseKeyInfo LicenseKeyInfo
		{
			get;
			set;
		}
		public int VersionCode
		{
			get;
			set;
		}
		public string ExperimentDateExpires
		{
			get;
			set;
		}
		public string WinUUID
		{
			get;
			set;
		}
		public string ActiveKey
		{
			get;
			set;
		}
		/// <summary>
		/// Computed on first read and then cached, so ExperimentDateExpires must be set before that
		/// read; empty or unparseable text gives an empty string.
		/// </summary>
		public string ExperimentDateExpiresFormat
		{
			get
			{
				if (this._experimentDateExpiresFormat == null)
				{
					if (string.IsNullOrEmpty(this.ExperimentDateExpires))
					{
						this._experimentDateExpiresFormat = "";
					}
					else
					{
						if (Utils.ConvertStringToDateTime(this.ExperimentDateExpires, "ddMMyyyy", out DateTime dateTime))
						{
							this._experimentDateExpiresFormat = dateTime.ToString("dd/MM/yyyy");
						}
						else
						{
							this._experimentDateExpiresFormat = "";
						}
					}
				}

				return this._experimentDateExpiresFormat;
			}
		}
	}
}
