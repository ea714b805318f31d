/*
 * The licence backend (job 27) against the licence stand-in, which always refuses.
 */
using Dalnedex.Runtime.Backend;
using Xunit;

namespace Dalnedex.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void BackendReportsNoLicence()
        {
            Assert.False(LicenseManager.CheckInteractLicense(out string l_reason));
            Assert.Contains("refuse", l_reason);
            Assert.Equal(LicenseManager.XrSuiteLicenseStatus.NOT_ACTIVATED, LicenseManager.IsInteractLicenseInstalled());
            Assert.Equal("No active license", LicenseManager.GetInteractLicenseValidityText());
            Assert.False(LicenseManager.ContainsToken("XRPointcloud"));
        }
    }
}
