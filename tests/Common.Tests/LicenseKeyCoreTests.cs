/*
 * Checks how LicenseKeyCore converts the comma-separated licence string to and from its registry
 * form, how feature bits are tested, and that reading the licence on a machine without WMI gives
 * no licence info.
 */
using ObdeNix.LicenseKey.Core;
using System;
using Xunit;

namespace Common.Tests
{
    public class LicenseKeyCoreTests
    {
        [Fact]
        public void LicenceStringConvertsBothWays()
        {
            LicenseKeyCore core = new LicenseKeyCore();
            // From "1,30,2,2,4,6,0" the test expects EXPERIMENT, the CROSS_SYNC app type, the
            // Japanese ALPR country and an expiry 30 days from today.
            RegeditLicenseKeyInfo info = core.ConvertLicenseKeyInfoToRegeditLicenseKeyInfo("1,30,2,2,4,6,0");

            Assert.Equal(LICENSE_USED_TIME_ENUM.EXPERIMENT, info.LicenseKeyInfo.LicenseUsedTime);
            Assert.Equal(APP_TYPE_ENUM.OBDENIX_CROSS_SYNC, info.LicenseKeyInfo.AppType);
            Assert.Equal(ALPR_COUNTRY_ENUM.JAPANESE, info.LicenseKeyInfo.ALPRCountryCode);
            Assert.Equal(DateTime.Now.AddDays(30).ToString("ddMMyyyy"), info.ExperimentDateExpires);
            Assert.Equal(DateTime.Now.AddDays(30).ToString("dd/MM/yyyy"), info.ExperimentDateExpiresFormat);
            Assert.Equal("1,30,2,2,4,6,0", core.ConvertLicenseInfoToStringFormat(info.LicenseKeyInfo));
            // In the registry form the leading "1,30" becomes "0,1," plus the expiry date as
            // ddMMyyyy, and the last five fields are unchanged.
            Assert.Equal("0,1," + info.ExperimentDateExpires + ",2,2,4,6,0", core.ConvertRegeditLicenseInfoToStringFormat(info));

            RegeditLicenseKeyInfo forever = core.ConvertLicenseKeyInfoToRegeditLicenseKeyInfo("0,30,1,1,1,0,0");
            // This string also has 30 in its second field, yet it is expected to give no expiry
            // date.
            Assert.Equal(string.Empty, forever.ExperimentDateExpires);
        }

        [Fact]
        public void FeatureFlagsNeedEveryBit()
        {
            // 2 | 4 sets FeaturesSupport to 6.
            LicenseKeyInfo info = new LicenseKeyInfo { FeaturesSupport = 2 | 4 };
            Assert.True(info.HasALPRFeatureSupport(ALPR_FEATURE_SUPPORT_ENUM.ALPR_SEND_API));
            // With value 6, asking for NONE succeeds and asking for ALPR_MOTION_RECORD fails, so a
            // flag passes only when all of its bits are set.
            Assert.True(info.HasALPRFeatureSupport(ALPR_FEATURE_SUPPORT_ENUM.NONE));
            Assert.False(info.HasALPRFeatureSupport(ALPR_FEATURE_SUPPORT_ENUM.ALPR_MOTION_RECORD));
        }

        [Fact]
        public void LicenceCheckFailsClosed()
        {
            RegeditLicenseKeyInfo info = null;
            try
            {
                info = new LicenseKeyCore().GetLicenseKeyInfo(APP_TYPE_ENUM.OBDENIX_CROSS_SYNC);
            }
            catch (Exception)
            {
                // No WMI here: the check throws, which callers treat as no licence.
            }
            // info stays null whether GetLicenseKeyInfo throws or returns null.
            Assert.Null(info);
        }
    }
}
