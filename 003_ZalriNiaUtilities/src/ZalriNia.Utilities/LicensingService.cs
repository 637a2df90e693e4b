/*
 * Answers licensing questions about one product key. Execute stores the product id and key and has
 * the decoder validate them. After that, each public property works out its answer on first read
 * and caches it in a matching nullable field for the life of the instance. Its sources are the
 * decoder, a short-lived CheckLicense or UserCount object, the 32-bit HKLM registry view, or an
 * OLE DB user database. Properties build on each other: IsProductUnlicensed, the per-module flags
 * and CheckIfAVEngineLicensed combine evaluation, user-limit grace and subscription state. Execute
 * must run before any decoder-backed property, and calling it again does not clear values already
 * cached.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ZalriNia.Utilities.Collections;
using ZalriNia.Utilities.WCF;
using ZalriNia.Utilities.NativeWrappers;
using System.Data.Common;
using System.Data;
using ZalriNia.Logger;

namespace ZalriNia.Utilities
{
    public class LicensingService : ILicensingService, IDisposable
    {
        static readonly ILoggerEx Log = LogManager.GetLogger("Licensing");

        #region Fields

        /// <summary>
        /// Internal and writable, so code in the same assembly can swap in another
        /// IRegistryServices before the first registry-backed property is read.
        /// </summary>
        internal IRegistryServices Registry = new RegistryServices();

        /// <summary>
        /// Category passed to Trace.WriteLine when CheckIfAVEngineLicensed swallows an exception.
        /// </summary>
        private string logCategory = "LicenseModule";

        /// <summary>
        /// Lazily filled caches: each stays null until its property is first read and is never
        /// reset afterwards, so answers reflect the moment of that first read.
        /// </summary>
        private int? productEdition;
        private int? licensedUsers;
        private int? currentUsers;
        private bool? isAboveUserLimit;
        private bool? isGracePeriodExpired;
        private DateTime? gracePeriodExpiryDate;
        private int? lastCountedTime;

        private int? evaluationDaysLeft;
        private bool? isEvaluation;
        private bool? isEvaluationExpired;
        private DateTime? expiryDate;
        private int? evaluationPeriod;

        private bool? isAboutToExpire;

        private bool? isPartialEvaluation;
        private bool? isPartialEvaluationExpired;
        private int? partialEvaluationDaysLeft;

        private bool? isExtendedEvaluation;

        private bool? isProductUnlicensed;
        private bool? isAntiMalwareUnlicensed;
        private bool? isAntiSpamUnlicensed;

        private bool? isSubscribed;
        private DateTime? subscriptionExpiry;
        private int? subscriptionDaysLeft;


        private bool? isSubscriptionPardoned;
        private int? subscriptionPardonPeriod;
        private DateTime? subscriptionPardonExpiry;
        private int? subscriptionPardonDaysLeft;

        private bool? isNFR;

        private DateTime? installDateTime;
        private DateTime? purchasedDate;

        /// <summary>
        /// Created by Execute; every property that calls the decoder throws a
        /// NullReferenceException if read before Execute.
        /// </summary>
        private GFD.Decoder decoder;

        /// <summary>
        /// Cached registry and ini lookups; an empty string counts as unset, so an empty lookup
        /// result is fetched again on the next access.
        /// </summary>
        private string emailSecurityPath;
        private string emailSecurityKey;
        private string rootFolderKey;
        private string rootPath;

        #endregion

        #region Properties
        public int ProductId { get; private set; }
        public string ProductKey { get; private set; }

        public ProductEdition ProductEdition
        {
            get
            {
                if (!productEdition.HasValue)
                {
                    // The decoded number is matched against every defined ProductEdition value; an
                    // undefined number, or one equal to Unknown, leaves Unknown and causes the
                    // throw below.
                    int edition = decoder.GetNum((int)GfdConsts.PRODUCT_EDITION);
                    productEdition = (int)ProductEdition.Unknown;

                    Enum.GetValues(typeof(ProductEdition)).Cast<ProductEdition>().ForEach(proded =>
                    {
                        if (edition == (int)proded)
                            productEdition = (int)proded;
                    });

                    if (productEdition == (int)ProductEdition.Unknown)
                    {
                        throw new LicenseKeyServiceException("Invalid Product Edition obtained");
                    }
                }

                return (ProductEdition)productEdition.Value;
            }
        }

        public int LicensedUsers
        {
            get
            {
                if (!licensedUsers.HasValue)
                    licensedUsers = decoder.GetNum((int)GfdConsts.TOTAL_SEAT);

                return licensedUsers.Value;
            }
        }

        public int CurrentUsers
        {
            get
            {
                if (!currentUsers.HasValue)
                {
                    // The usermode value under the EmailSecurityKey Config subkey decides where
                    // users are counted: "ADO" means rows in a local database, anything else means
                    // the native UserCount figure.
                    string userAuthenticationMode = Registry.GetValueFromHklm32<string>(
                        EmailSecurityKey + @"\Config", "usermode");

                    if (userAuthenticationMode == "ADO")
                    {
                        OleDbConnectionStringBuilder sb = new OleDbConnectionStringBuilder();

                        // The Jet 4.0 OLE DB provider exists only for 32-bit processes, so a
                        // 64-bit process has to use the ACE provider to open the same .mdb file.
                        if (System.Environment.Is64BitProcess)
                        {
                            sb.Provider = "Microsoft.ACE.OLEDB.12.0";
                        }
                        else
                        {
                            sb.Provider = "microsoft.jet.oledb.4.0";
                        }

                        // The database sits under RootPath, which is resolved through the suitekey
                        // entry of the ini file and not through EmailSecurityPath.
                        sb.DataSource = Path.Combine(RootPath, @"EmailSecurity\Data\userlist.mdb");

                        using (OleDbConnection conn = new OleDbConnection(sb.ToString()))
                        {
                            conn.Open();
                            using (OleDbCommand cmd = conn.CreateCommand())
                            {
                                // COUNT(mail) counts only rows whose mail column is non-null.
                                cmd.CommandText = "SELECT Count(mail) FROM usertable";
                                // ExecuteScalar returns the count boxed as an object;
                                // Convert.ToInt32 unboxes whatever integer type the provider gives
                                // back.
                                currentUsers = Convert.ToInt32(cmd.ExecuteScalar());
                            }
                        }
                    }
                    else
                    {
                        // Non-ADO modes use the native user count stored for this product id under
                        // the email security install path.
                        using (UserCount userCount = new UserCount((uint)ProductId, EmailSecurityPath))
                        {
                            currentUsers = userCount.LastCountedUsers;
                        }
                    }
                }

                return currentUsers.Value;
            }
        }

        public bool IsAboveUserLimit
        {
            get
            {
                if (!isAboveUserLimit.HasValue)
                {
                    // Each property opens its own CheckLicense and disposes it at once, so no
                    // native handle outlives a single property read.
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        isAboveUserLimit = cm.IsAboveUserLimit;
                    }
                }

                return isAboveUserLimit.Value;
            }
        }

        public bool IsGracePeriodExpired
        {
            get
            {
                // The grace period only matters above the user limit; this early false is not
                // cached, so the check runs again on each read.
                if (!IsAboveUserLimit)
                {
                    return false;
                }

                if (!isGracePeriodExpired.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        isGracePeriodExpired = cm.IsGracePeriodExpired;
                    }
                }

                return isGracePeriodExpired.Value;
            }
        }

        public DateTime GracePeriodExpiryDate
        {
            get
            {
                if (!gracePeriodExpiryDate.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        int daysLeft = -1;
                        // daysLeft is the number of grace days remaining as reported by the native
                        // check; 0 means no grace period is running.
                        cm.AboveUserLimitGPNotification(out daysLeft);

                        if (daysLeft == 0)
                        {
                            // MinValue marks "no grace period"; returning from inside the using
                            // block still disposes the native object.
                            gracePeriodExpiryDate = DateTime.MinValue;
                            return gracePeriodExpiryDate.Value;
                        }

                        DateTime now = DateTime.Now;
                        // The expiry keeps the install time of day so that days roll over at the
                        // install moment. For example, with 3 days left and an install time of
                        // 14:00, a call at 16:00 gives the date three days ahead at 14:00.
                        gracePeriodExpiryDate = new DateTime(now.Year, now.Month, now.Day, InstallDateTime.Hour,
                            InstallDateTime.Minute, InstallDateTime.Second, InstallDateTime.Millisecond)
                            .AddDays(daysLeft);

                        // Before the install time of day, the current grace day began yesterday,
                        // so one day is taken off. A call at 10:00 in the example above gives two
                        // days ahead at 14:00.
                        if (now.TimeOfDay < InstallDateTime.TimeOfDay)
                        {
                            gracePeriodExpiryDate = gracePeriodExpiryDate.Value.AddDays(-1);
                        }
                    }
                }

                return gracePeriodExpiryDate.Value;
            }
        }

        public int LastCountedTime
        {
            get
            {
                if (!lastCountedTime.HasValue)
                {
                    // Read from the same native user count store as CurrentUsers;
                    // IsExtendedEvaluation compares it against 30.
                    using (UserCount userCount = new UserCount((uint)ProductId, EmailSecurityPath))
                    {
                        lastCountedTime = userCount.LastCountedTime;
                    }
                }

                return lastCountedTime.Value;
            }
        }

        public int EvaluationDaysLeft
        {
            get
            {
                if (!evaluationDaysLeft.HasValue)
                {
                    // Non-evaluation keys report 0 without touching the native check.
                    if (this.IsEvaluation)
                    {
                        int daysLeft = -1;

                        using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                        {
                            // The native call reports expiry and fills daysLeft. Expired maps to
                            // -1, a positive count loses two days (10 becomes 8), a negative count
                            // becomes 0, and 0 stays 0.
                            if (cm.IsExtendedEvalExpired(out daysLeft))
                                daysLeft = -1;
                            else if (daysLeft > 0)
                                daysLeft -= 2;
                            else if (daysLeft < 0)
                                daysLeft = 0;
                        }

                        evaluationDaysLeft = daysLeft;
                    }
                    else
                    {
                        evaluationDaysLeft = 0;
                    }
                }

                return evaluationDaysLeft.Value;
            }
        }

        public bool IsEvaluation
        {
            get
            {
                if (!isEvaluation.HasValue)
                {
                    // Taken from the decoded key, not from the install state.
                    isEvaluation = decoder.GetEvaluation();
                }

                return isEvaluation.Value;
            }
        }

        public bool IsEvaluationExpired
        {
            get
            {
                if (!isEvaluationExpired.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        // The native evaluation expiry flag is cached first and then overridden
                        // below.
                        isEvaluationExpired = cm.IsEvalExpired;
                    }

                    // An exceeded user limit whose grace period has run out counts as expiry too,
                    // even for a key that is not an evaluation key.
                    if (IsAboveUserLimit && IsGracePeriodExpired)
                    {
                        isEvaluationExpired = true;
                    }
                }

                return isEvaluationExpired.Value;
            }
        }

        public DateTime ExpiryDate
        {
            get
            {
                if (!expiryDate.HasValue)
                {
                    // if the key is an evaluation or a partial evaluation key,
                    // we should fix an expiry date.
                    if (this.IsEvaluation || this.IsPartialEvaluation)
                    {
                        // Evaluation and partial-evaluation keys expire EvaluationPeriod days
                        // after the install moment, keeping its time of day. An install at 09:30
                        // with a period of 30 expires 30 days later at 09:30.
                        expiryDate = this.InstallDateTime.AddDays((double)this.EvaluationPeriod);
                    }
                    else
                    {
                        // MaxValue means "never expires" for full keys; SubscriptionExpiry does
                        // not use this branch for them.
                        expiryDate = DateTime.MaxValue;
                    }

                }

                return expiryDate.Value;
            }
        }

        public int EvaluationPeriod
        {
            get
            {
                if (!evaluationPeriod.HasValue)
                {
                    evaluationPeriod = decoder.GetEvaluationPeriod();
                }

                return evaluationPeriod.Value;
            }
        }

        public bool IsAboutToExpire
        {
            get
            {
                if (!isAboutToExpire.HasValue)
                {
                    // Built only on EvaluationDaysLeft, so both -1 (expired extended evaluation)
                    // and 0 (non-evaluation key) satisfy the test.
                    isAboutToExpire = (this.EvaluationDaysLeft <= 5);
                }

                return isAboutToExpire.Value;
            }
        }

        public bool IsPartialEvaluation
        {
            get
            {
                if (!isPartialEvaluation.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        // Partial evaluation is a key flag checked by the native layer, unlike
                        // IsEvaluation, which the decoder answers.
                        isPartialEvaluation = cm.IsFlagSet((uint)GfdConsts.PARTIAL_EVALUATION);
                    }
                }

                return isPartialEvaluation.Value;
            }
        }

        public bool IsPartialEvaluationExpired
        {
            get
            {
                if (!isPartialEvaluationExpired.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        int daysLeft = -1;

                        // Same native call as EvaluationDaysLeft, but only its expired/not-expired
                        // result is kept; the day count is ignored.
                        if (cm.IsExtendedEvalExpired(out daysLeft))
                        {
                            isPartialEvaluationExpired = true;
                        }
                        else
                        {
                            isPartialEvaluationExpired = false;
                        }
                    }
                }

                return isPartialEvaluationExpired.Value;
            }
        }

        public int PartialEvaluationDaysLeft
        {
            get
            {
                if (partialEvaluationDaysLeft == null)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        int daysLeft = -1;

                        // Same mapping as EvaluationDaysLeft (expired gives -1, positive loses 2,
                        // negative gives 0), but it is computed whatever the key type.
                        if (cm.IsExtendedEvalExpired(out daysLeft))
                            daysLeft = -1;
                        else if (daysLeft > 0)
                            daysLeft -= 2;
                        else if (daysLeft < 0)
                            daysLeft = 0;

                        partialEvaluationDaysLeft = daysLeft;
                    }
                }

                return partialEvaluationDaysLeft.Value;
            }
        }

        public bool IsExtendedEvaluation
        {
            get
            {
                if (isExtendedEvaluation == null)
                {
                    isExtendedEvaluation = false;

                    // Only an evaluation or partial evaluation that is still running can be
                    // extended; expired or full keys stay false.
                    if ((this.IsEvaluation && !IsEvaluationExpired) ||
                        (this.IsPartialEvaluation && !IsPartialEvaluationExpired))
                    {
                        int lastcountedtime = this.LastCountedTime;

                        // Extended once the native last-counted value reaches 30;
                        // CheckIfAVEngineLicensed then refuses engines that are not neutral.
                        if (lastcountedtime >= 30)
                        {
                            isExtendedEvaluation = true;
                        }
                    }
                }

                return isExtendedEvaluation.Value;
            }
        }

        public bool IsProductUnlicensed
        {
            get
            {
                if (!isProductUnlicensed.HasValue)
                {
                    // The first matching rule wins: evaluation expiry (which already covers grace
                    // expiry above the limit), then grace expiry, then lapse of both subscription
                    // and pardon.
                    if (this.IsEvaluationExpired)
                    {
                        isProductUnlicensed = true;
                    }
                    else if (this.IsAboveUserLimit && this.IsGracePeriodExpired)
                    {
                        isProductUnlicensed = true;
                    }
                    else if (!IsSubscribed && !IsSubscriptionPardoned)
                    {
                        isProductUnlicensed = true;
                    }
                    else
                    {
                        isProductUnlicensed = false;
                    }
                }

                return isProductUnlicensed.Value;
            }
        }

        public bool IsAntiMalwareUnlicensed
        {
            get
            {
                if (isAntiMalwareUnlicensed == null)
                {
                    // check for evaluation
                    if (this.IsEvaluation && this.IsEvaluationExpired)
                    {
                        isAntiMalwareUnlicensed = true;
                    }
                    else if (this.IsPartialEvaluation &&
                             this.IsPartialEvaluationExpired &&
                             this.ProductEdition == Utilities.ProductEdition.AntispamOnly)
                    {
                        isAntiMalwareUnlicensed = true;
                    }
                    else if (this.IsAboveUserLimit && this.IsGracePeriodExpired)
                    {
                        isAntiMalwareUnlicensed = true;
                    }
                    else if (!this.IsSubscribed && !this.IsSubscriptionPardoned)
                    {
                        isAntiMalwareUnlicensed = true;
                    }
                    else if (this.ProductEdition == Utilities.ProductEdition.AntispamOnly &&
                             !this.IsPartialEvaluation)
                    {
                        isAntiMalwareUnlicensed = true;
                    }
                    else
                    {
                        isAntiMalwareUnlicensed = false;
                    }
                }

                return isAntiMalwareUnlicensed.Value;
            }
        }

        public bool IsAntiSpamUnlicensed
        {
            get
            {
                if (isAntiSpamUnlicensed == null)
                {
                    // Check for evaluation
                    if (this.IsEvaluation && this.IsEvaluationExpired)
                    {
                        isAntiSpamUnlicensed = true;
                    }
                    else if (this.IsPartialEvaluation &&
                             this.IsPartialEvaluationExpired &&
                             this.ProductEdition == ProductEdition.AntivirusOnly)
                    {
                        isAntiSpamUnlicensed = true;
                    }
                    else if (this.IsAboveUserLimit && this.IsGracePeriodExpired)
                    {
                        isAntiSpamUnlicensed = true;
                    }
                    else if (!IsSubscribed && !IsSubscriptionPardoned)
                    {
                        isAntiSpamUnlicensed = true;
                    }
                    else if (this.ProductEdition == ProductEdition.AntivirusOnly && !IsPartialEvaluation)
                    {
                        isAntiSpamUnlicensed = true;
                    }
                    else
                    {
                        isAntiSpamUnlicensed = false;
                    }
                }

                return isAntiSpamUnlicensed.Value;
            }
        }

        public bool IsSubscribed
        {
            get
            {
                if (!isSubscribed.HasValue)
                {
                    // For evaluation keys the subscription simply follows evaluation expiry;
                    // SubscriptionExpiry is not consulted.
                    if (this.IsEvaluation)
                    {
                        isSubscribed = !this.IsEvaluationExpired;
                    }
                    else if (DateTime.Today < this.SubscriptionExpiry)
                    {
                        isSubscribed = true;
                    }
                    else
                    {
                        isSubscribed = false;
                    }
                }

                return isSubscribed.Value;
            }
        }

        public DateTime SubscriptionExpiry
        {
            get
            {
                if (!subscriptionExpiry.HasValue)
                {
                    if (this.IsEvaluation)
                    {
                        subscriptionExpiry = this.ExpiryDate;
                    }
                    else
                    {
                        // Maintenance months from the decoded key are added to the purchase date;
                        // AddMonths clamps to the month's last day, so the 31st plus one month can
                        // land on the 30th.
                        subscriptionExpiry = this.PurchasedDate.AddMonths(decoder.GetMaintenanceMonths());
                    }
                }

                return subscriptionExpiry.Value;
            }
        }

        public int SubscriptionDaysLeft
        {
            get
            {
                if (!subscriptionDaysLeft.HasValue)
                {
                    // Midnight today, so the result counts whole calendar days; TimeSpan.Days
                    // truncates, so 5 days 14 hours gives 5, and the value goes negative after
                    // expiry.
                    DateTime today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                    subscriptionDaysLeft = (SubscriptionExpiry - today).Days;
                }

                return subscriptionDaysLeft.Value;
            }
        }

        public bool IsSubscriptionPardoned
        {
            get
            {
                if (!isSubscriptionPardoned.HasValue)
                {
                    // The pardon only applies once the subscription has lapsed; a subscribed key
                    // is never pardoned.
                    if (!IsSubscribed)
                    {
                        DateTime today = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                        // Pardoned while today is before expiry plus SubscriptionPardonPeriod.
                        // With a pardon period of 30, a key 10 days past expiry is still pardoned.
                        isSubscriptionPardoned = (today < SubscriptionPardonExpiry);
                    }
                    else
                    {
                        isSubscriptionPardoned = false;
                    }
                }

                return isSubscriptionPardoned.Value;
            }
        }

        public int SubscriptionPardonPeriod
        {
            get
            {
                if (!subscriptionPardonPeriod.HasValue)
                {
                    // The pardon length is fixed here at 30 days and is not read from the key.
                    subscriptionPardonPeriod = 30;
                }

                return subscriptionPardonPeriod.Value;
            }
        }

        public DateTime SubscriptionPardonExpiry
        {
            get
            {
                if (!subscriptionPardonExpiry.HasValue)
                {
                    // Built on SubscriptionExpiry, so for evaluation keys the pardon runs from the
                    // evaluation expiry date.
                    subscriptionPardonExpiry = SubscriptionExpiry.AddDays(SubscriptionPardonPeriod);
                }

                return subscriptionPardonExpiry.Value;
            }
        }

        public int SubscriptionPardonDaysLeft
        {
            get
            {
                if (!subscriptionPardonDaysLeft.HasValue)
                {
                    // Non-zero only while pardoned. For example, 10 days after expiry with a
                    // 30-day pardon gives 20; every other state gives 0.
                    if (!IsSubscribed)
                    {
                        if (IsSubscriptionPardoned)
                        {
                            DateTime today = DateTime.Today;
                            subscriptionPardonDaysLeft = (SubscriptionPardonExpiry - today).Days;
                        }
                        else
                        {
                            subscriptionPardonDaysLeft = 0;
                        }
                    }
                    else
                    {
                        subscriptionPardonDaysLeft = 0;
                    }
                }

                return subscriptionPardonDaysLeft.Value;
            }
        }
        public bool IsNFR
        {
            get
            {
                if (!isNFR.HasValue)
                {
                    isNFR = decoder.IsNfr();
                }

                return isNFR.Value;
            }
        }

        public DateTime InstallDateTime
        {
            get
            {
                if (!installDateTime.HasValue)
                {
                    using (CheckLicense cm = new CheckLicense((uint)ProductId, ProductKey, EmailSecurityPath))
                    {
                        // The install moment sets the time of day used by ExpiryDate and
                        // GracePeriodExpiryDate.
                        installDateTime = cm.InstallTime;
                    }
                }

                return installDateTime.Value;
            }
        }

        public DateTime PurchasedDate
        {
            get
            {
                if (!purchasedDate.HasValue)
                {
                    // The DateTime constructor throws ArgumentOutOfRangeException if the decoded
                    // year, month and day do not form a valid date.
                    purchasedDate = new DateTime(decoder.GetPurchaseYear(), decoder.GetPurchasemonth(), decoder.GetPurchaseday());
                }

                return purchasedDate.Value;
            }
        }

        private string EmailSecurityPath
        {
            get
            {
                if (String.IsNullOrEmpty(emailSecurityPath))
                    emailSecurityPath = Registry.GetValueFromHklm32<string>(EmailSecurityKey, "Path");

                return emailSecurityPath;
            }
        }

        private string EmailSecurityKey
        {
            get
            {
                if (String.IsNullOrEmpty(emailSecurityKey))
                    emailSecurityKey = GetIniFile().GetStrVal("emailsecuritykey", string.Empty);

                return emailSecurityKey;
            }
        }

        private string RootFolderKey
        {
            get
            {
                // The suitekey entry names the registry key whose Path value is the suite root
                // used for the user database.
                if (String.IsNullOrEmpty(rootFolderKey))
                    rootFolderKey = GetIniFile().GetStrVal("suitekey", "");

                return rootFolderKey;
            }
        }


        public string RootPath
        {
            get
            {
                if (String.IsNullOrEmpty(rootPath))
                    rootPath = Registry.GetValueFromHklm32<string>(RootFolderKey, "Path");

                return rootPath;
            }
        }
        #endregion

        #region Methods

        public void Execute(int productId, string productKey)
        {
            // Null and empty keys are rejected before any state changes; after these checks, id
            // and key are stored even if decoding then fails.
            if (productKey == null)
                throw new ArgumentNullException("productKey");
            if (productKey.Length == 0)
                throw new ArgumentException("Product Key cannot be empty", "productKey");

            this.ProductId = productId;
            this.ProductKey = productKey;

            // decode

            decoder = new GFD.Decoder();

            // init
            if (!decoder.Init(productId))
            {
                // Init depends only on the product id, so an unknown id is reported apart from a
                // bad key.
                throw new LicenseKeyServiceException("Invalid Product ID");
            }

            // decode
            if (!decoder.Decode(this.ProductKey))
            {
                // Decode failure means the key does not fit the product id; properties must not be
                // read after this throw, because the decoder is left only partly set up.
                throw new InvalidLicenseKeyException();
            }
        }

        /// <summary>
        /// Nothing to release: every native object is created and disposed inside a single property
        /// read.
        /// </summary>
        public void Dispose()
        {
        }

        private IniFile GetIniFile()
        {
            // The ini file is looked up beside the executing assembly, not the working directory,
            // and a new IniFile is built on every call.
            string assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(assemblyFolder, "registrykey.ini");
            var iniFile = new IniFile(path);
            iniFile.Section = "registrykey";
            return iniFile;
        }

        public bool IsLicenseKeyFlagSet(LicenseKeyFlags flag)
        {
            // A raw key flag with no expiry, user-limit or subscription check;
            // CheckIfAVEngineLicensed adds those rules.
            return decoder.IsFlagSet((int)flag);
        }

        /// <summary>
        /// Check Product Key if given AV is supported.
        /// </summary>
        /// <param name="engine"></param>
        /// <returns>Engine license status</returns>
        public bool CheckIfAVEngineLicensed(LicenseKeyFlags engine)
        {
            // Two engines are neutral: they stay allowed during an extended evaluation and when
            // the subscription and pardon have lapsed.
            bool isNeutral = (engine == LicenseKeyFlags.AviraAv) || (engine == LicenseKeyFlags.BitDefenderAv);

            // An engine not named in the key is refused before any license state is computed.
            if (!decoder.IsFlagSet((int)engine))
                return false;

            try
            {
                // Any general or anti-malware license failure refuses every engine, neutral or
                // not.
                if (this.IsProductUnlicensed || this.IsAntiMalwareUnlicensed)
                {
                    return false;
                }

                if (this.IsEvaluation)
                {
                    // A running evaluation allows every flagged engine, except non-neutral ones
                    // once the evaluation is extended.
                    if (this.IsExtendedEvaluation && !isNeutral)
                        return false;

                    return true;
                }

                if (!this.IsSubscribed && !this.IsSubscriptionPardoned && !isNeutral)
                {
                    return false;
                }

                // An antispam-only key with a running partial evaluation follows the same rule as
                // a full evaluation.
                if (this.ProductEdition == ProductEdition.AntispamOnly && this.IsPartialEvaluation && !this.IsPartialEvaluationExpired)
                {
                    if (this.IsExtendedEvaluation && !isNeutral)
                        return false;

                    return true;
                }

                // Check for limited evaluation or limited version
                if (this.ProductEdition == ProductEdition.AntispamOnly)
                {
                    if (!this.IsPartialEvaluation || this.IsPartialEvaluationExpired)
                        return false;
                }

                if (this.ProductEdition != ProductEdition.AntispamOnly && !this.IsSubscribed && !this.IsSubscriptionPardoned)
                {
                    return false;
                }

                // Other editions allow the engine while subscribed or pardoned. For example, a
                // neutral engine on a subscribed full key returns true here.
                if (this.ProductEdition != ProductEdition.AntispamOnly && (this.IsSubscribed || this.IsSubscriptionPardoned))
                {
                    return true;
                }

                if (isNeutral)
                    return true;
            }
            catch (Exception ex)
            {
                // Any failure while working out license state (native, registry, database or date
                // errors) is logged to Trace and treated as not licensed.
                Trace.WriteLine(@"Error: " + ex, logCategory);
            }

            return false;
        }
        #endregion
    }

    /// <summary>
    /// Thrown by Execute for an unknown product id and by ProductEdition for an undefined edition.
    /// </summary>
    [Serializable]
    public class LicenseKeyServiceException : Exception
    {
        public LicenseKeyServiceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Derives from LicenseKeyServiceException, so a handler for the base type also catches a key
    /// that fails to decode.
    /// </summary>
    [Serializable]
    public class InvalidLicenseKeyException : LicenseKeyServiceException
    {
        public InvalidLicenseKeyException()
            : base("License Key is not valid")
        {
        }
    }
}
