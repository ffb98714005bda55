/*
 * Defines the license fields and the codes stored for them. Enum members are written as integers
 * in license strings, so their numeric values must not change.
 */
namespace ObdeNix.LicenseKey.Core
{
	public enum LICENSE_USED_TIME_ENUM
	{
		FOREVER,
		EXPERIMENT
	}
	/// <summary>
	/// Bit flags combined into FeaturesSupport; for example 6 is ALPR_SEND_API together with
	/// ALPR_SAVE_HISTORY.
	/// </summary>
	public enum ALPR_FEATURE_SUPPORT_ENUM
	{
		NONE = 0,
		ALPR_SEND_API = 2,
		ALPR_SAVE_HISTORY = 4,
		ALPR_MOTION_RECORD = 8,
		ALPR_SEND_VIDEO_RECORD_TO_API = 16,
		ALPR_GET_VISIT_HISTORY_FROM_WEB_SERVER = 32,
		ALPR_VIEW_VIDEO_RECORD_FROM_WEB_SERVER = 64,
		ALPR_NOT_SUPPORT_RECORD_PLAYBACK = 128,
		ALPR_NOT_SUPPORT_MOTION_DIRECTION = 256,
		ALPR_NOT_SUPPORT_CAM_PTZ = 512,
		IS_VMS = 1024
	}
	public enum ALPR_COUNTRY_ENUM
	{
		NONE,
		VIETNAMESE,
		JAPANESE,
		PHILIPIN
	}
	/// <summary>
	/// Member names also serve as registry subkey names when licenses are read, so renaming a
	/// member changes where its license is looked up.
	/// </summary>
	public enum APP_TYPE_ENUM
	{
		NONE,
		ALPR = 1,
		OBDENIX_CROSS_SYNC
	}
	public class LicenseKeyInfo
	{
		public LICENSE_USED_TIME_ENUM LicenseUsedTime
		{
			get;
			set;
		}
		public int NumOfExperimentDate
		{
			get;
			set;
		}
		public APP_TYPE_ENUM AppType
		{
			get;
			set;
		}
		public ALPR_COUNTRY_ENUM ALPRCountryCode
		{
			get;
			set;
		}
		public int NumOfCameraSupport
		{
			get;
			set;
		}
		public int FeaturesSupport
		{
			get;
			set;
		}
		public int BackupParam
		{
			get;
			set;
		}
		/// <summary>
		/// True only when every bit of feature is set. With FeaturesSupport 6, ALPR_SEND_API gives
		/// 6 &amp; 2 = 2, which is true, and ALPR_MOTION_RECORD gives 0, which is false; NONE is
		/// always true.
		/// </summary>
		public bool HasALPRFeatureSupport(ALPR_FEATURE_SUPPORT_ENUM feature)
		{
			int num = (int)feature;
			return (this.FeaturesSupport & num) == num;
		}
	}
}
