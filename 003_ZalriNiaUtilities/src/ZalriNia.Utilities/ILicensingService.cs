/*
 * Read-only view of a product's licence state, covering edition, user counts, evaluation,
 * subscription and pardon periods, plus a per-engine check and an Execute call taking a product id
 * and key. The service is IDisposable, so whoever holds it must dispose it.
 */
namespace ZalriNia.Utilities
{
    using System;

    public interface ILicensingService : IDisposable
    {
        int ProductId { get; }
        string ProductKey { get; }
        ProductEdition ProductEdition { get; }
        int LicensedUsers { get; }
        int CurrentUsers { get; }
        bool IsAboveUserLimit { get; }
        bool IsGracePeriodExpired { get; }
        DateTime GracePeriodExpiryDate { get; }
        int LastCountedTime { get; }
        int EvaluationDaysLeft { get; }
        bool IsEvaluation { get; }
        bool IsEvaluationExpired { get; }
        DateTime ExpiryDate { get; }
        int EvaluationPeriod { get; }
        bool IsAboutToExpire { get; }
        bool IsPartialEvaluation { get; }
        bool IsPartialEvaluationExpired { get; }
        int PartialEvaluationDaysLeft { get; }
        bool IsExtendedEvaluation { get; }
        bool IsProductUnlicensed { get; }
        bool IsAntiMalwareUnlicensed { get; }
        bool IsAntiSpamUnlicensed { get; }
        bool IsSubscribed { get; }
        DateTime SubscriptionExpiry { get; }
        int SubscriptionDaysLeft { get; }
        bool IsSubscriptionPardoned { get; }
        int SubscriptionPardonPeriod { get; }
        DateTime SubscriptionPardonExpiry { get; }
        int SubscriptionPardonDaysLeft { get; }
        DateTime InstallDateTime { get; }
        DateTime PurchasedDate { get; }

        /// <summary>
        /// Takes LicenseKeyFlags, so a caller may pass one engine bit or several combined.
        /// </summary>
        bool CheckIfAVEngineLicensed(LicenseKeyFlags engine);
        bool IsNFR { get; }
        void Execute(int productId, string productKey);
    }

    /// <summary>
    /// This is a plain enum, not a flags enum, even though Combined (3) equals AntispamOnly (1)
    /// plus AntivirusOnly (2) numerically.
    /// </summary>
    public enum ProductEdition
    {
        Unknown = 0,
        AntispamOnly = 1,
        AntivirusOnly = 2,
        Combined = 3
    }

    /// <summary>
    /// These bits can be combined: Evaluation (1) together with the engine at 8 gives 9, and
    /// HasFlag tests each bit separately.
    /// </summary>
    [Flags]
    public enum LicenseKeyFlags
    {
        Evaluation = 1,
        PartialEvaluation = 2,
        Nfr = 4,
        AviraAv = 8,
        BitDefenderAv = 16,
        SophosAv = 128
    }
}
