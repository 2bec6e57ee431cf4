/*
 * Checks the subscription logic against a local listener that answers every request with 401.
 * xUnit builds a new instance for each test, so each test gets its own listener and disposes of it
 * afterwards.
 */
using System;
using APIAccess;
using BackupUtilities;
using Stubs;
using Xunit;

namespace Tests.APIAccessTests
{
    public class CheckSubscriptionTests : IDisposable
    {
        private readonly LicenseServerStandIn mServer = new LicenseServerStandIn();
        private readonly CheckSubscription mCheck;

        public CheckSubscriptionTests()
        {
            // Both endpoints sit on the same listener, and every path is refused alike.
            mCheck = new CheckSubscription { EndPointWc = mServer.Url + "orders/", EndPointLmwc = mServer.Url + "licenses/" };
        }

        public void Dispose()
        {
            mServer.Dispose();
        }

        [Fact]
        public void RefusedKeyIsAnError()
        {
            Assert.Equal(InstallStatus.Error, mCheck.IsValidSubscription("AAAA-BBBB-CCCC-DDDD-STL"));
        }

        // No answer for an order: pending for ten days after the last good check, then cancelled.
        // No order number is cancelled; "0000" (the order of -STL/-PRL keys) is always completed.
        [Theory]
        [InlineData("1234", 3, InstallStatus.Pending)]
        [InlineData("1234", 11, InstallStatus.Cancelled)]
        [InlineData("1234", -1, InstallStatus.Cancelled)]
        [InlineData("", 3, InstallStatus.Cancelled)]
        [InlineData("0000", 30, InstallStatus.Installed)]
        public void OrderRules(string orderNumber, int daysSinceUpdate, InstallStatus expected)
        {
            BackupConfig.Instance.OrderNumber = orderNumber;
            // A negative day count leaves the date empty, meaning no good check is recorded. For
            // example, 3 gives today minus three days, formatted yyyy-MM-dd.
            BackupConfig.Instance.LastOrderUpdate = daysSinceUpdate < 0 ? "" : DateTime.Now.AddDays(-daysSinceUpdate).ToString("yyyy-MM-dd");
            Assert.Equal(expected, mCheck.IsValidSubscription());
        }
    }
}
