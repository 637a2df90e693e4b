/*
 * Checks that once a key has been rejected, the licensing service reports no licence of any kind.
 * Each test gets its instance from one helper that first has a key refused. The test then reads
 * flags, subscription values, expiry and edition from that refused state.
 */
using System;
using Xunit;

namespace ZalriNia.Utilities.Tests
{
    // The key decoder refuses every key: whatever key is given, the product reads as unlicensed.
    public class LicensingServiceTests
    {
        /// <summary>
        /// Returns a service whose only Execute call threw, so callers test the state a rejected
        /// key leaves behind. Asserting the throw here makes every test fail early if the key were
        /// accepted.
        /// </summary>
        private static LicensingService Refused()
        {
            var licensing = new LicensingService();
            Assert.Throws<InvalidLicenseKeyException>(() => licensing.Execute(1, "A1B2C-3D4E5-F6G7H-8I9J0"));
            return licensing;
        }

        [Fact]
        public void Execute_RefusesEveryKey()
        {
            // Null and empty keys fail argument checks before any decoding. Assert.Throws matches
            // the exact exception type, so the two lines pin ArgumentNullException for null and
            // plain ArgumentException for empty.
            Assert.Throws<ArgumentNullException>(() => new LicensingService().Execute(1, null));
            Assert.Throws<ArgumentException>(() => new LicensingService().Execute(1, ""));

            LicensingService licensing = Refused();
            Assert.True(licensing.IsProductUnlicensed);
        }

        [Fact]
        public void RefusedKey_LicensesNoModuleAndNoEngine()
        {
            LicensingService licensing = Refused();

            Assert.True(licensing.IsEvaluationExpired);
            Assert.True(licensing.IsAntiMalwareUnlicensed);
            Assert.True(licensing.IsAntiSpamUnlicensed);
            Assert.False(licensing.CheckIfAVEngineLicensed(LicenseKeyFlags.AviraAv));
            Assert.False(licensing.IsExtendedEvaluation);
            Assert.False(licensing.IsNFR);
        }

        [Fact]
        public void RefusedKey_HasNoSubscriptionAndNoEdition()
        {
            LicensingService licensing = Refused();

            Assert.False(licensing.IsSubscribed);
            Assert.False(licensing.IsSubscriptionPardoned);
            Assert.Equal(0, licensing.SubscriptionPardonDaysLeft);
            // With no key accepted, expiry reads as DateTime.MaxValue rather than a past date, and
            // the edition getter throws instead of returning a default.
            Assert.Equal(DateTime.MaxValue, licensing.ExpiryDate);
            Assert.Throws<LicenseKeyServiceException>(() => licensing.ProductEdition);
        }
    }
}
