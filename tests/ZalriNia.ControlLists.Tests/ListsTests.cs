/*
 * Exercises each control-list handler that CDBFactory returns for a local node against the
 * fixture's ControlLists database. There is one test per list, and each adds, queries, deletes and
 * toggles entries, then checks what the handler returns. Every handler sits in a using block and
 * must get Init with the fixture's ControlListsPath before any other call. All tests share one
 * ProductFixture through the "Product" collection, so rows written here stay in the same database
 * for the other test classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ControlLists;
using ZalriNia.ControlLists.Common;
using Xunit;

namespace ZalriNia.ControlLists.Tests
{
    // The lists of ControlLists.sdf, through the handlers CDBFactory gives, and their flags in config.mdb.
    [Collection("Product")]
    public class ListsTests
    {
        /// <summary>
        /// Two SIDs that own personal list entries; having two lets the personal test check that
        /// one user's entries never apply to the other.
        /// </summary>
        private const string Alice = "s-1-5-21-1-2-3-1001", Bob = "s-1-5-21-1-2-3-1002";
        private readonly ProductFixture _product;

        public ListsTests(ProductFixture product)
        {
            _product = product;
        }

        [Fact]
        public void GlobalWhitelist()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetGlobalWhitelistDB())
            {
                // Init must succeed before anything else; every later call works on the database
                // it opened.
                Assert.True(db.Init(_product.ControlListsPath));
                Assert.True(db.AddOrUpdate("Boss@Example.com", (int)EmailType.Email, "the boss"));
                Assert.True(db.AddOrUpdate("*@partner.com", (int)EmailType.Domain, "partner"));
                // Same address in another case: the later checks expect a single lowercase entry
                // whose description is "changed", so the handler matches addresses
                // case-insensitively and updates instead of adding.
                Assert.True(db.AddOrUpdate("boss@example.com", (int)EmailType.Email, "changed"));
                // an empty address in a batch is skipped; the rest of the batch is stored
                Assert.True(db.AddOrUpdate(new List<GlobalWhitelist> { new GlobalWhitelist("ceo@example.com", EmailType.Email, null),
                    new GlobalWhitelist(" ", EmailType.Email, "empty: skipped"), new GlobalWhitelist("hr@example.com", EmailType.Email, null) }));
                // Four entries are expected: the domain wildcard, the updated address and the two
                // valid batch entries; the blank one left no row.
                var all = db.GetAllGlobalWhitelist();
                // Sorted before comparing so the order the handler returns rows in does not
                // matter; "*" sorts before letters.
                Assert.Equal(new[] { "*@partner.com", "boss@example.com", "ceo@example.com", "hr@example.com" }, all.Select(x => x.Email).OrderBy(x => x));
                Assert.Equal("changed", all.Single(x => x.Email == "boss@example.com").Description);
                int total;
                // The call with the text "partner" and 1, 10 is expected to return only the domain
                // entry; total is filled but not checked.
                Assert.Equal(new[] { "*@partner.com" }, db.GetGlobalWhitelist("partner", 1, 10, out total).Select(x => x.Email));
                WildcardEntry[] wildcards;
                int count;
                // Only the domain entry is expected among the wildcard entries, so exact addresses
                // are not reported there.
                db.GetWildcardEntries(out wildcards, out count);
                Assert.Equal("*@partner.com", wildcards.Single().Email);
                // Matches despite the different case, because the type array includes Email.
                Assert.True(db.AreEmailsWhitelisted(new[] { "BOSS@example.com" }, new[] { (int)EmailType.Email }));
                // With only Domain in the type array the exact-address entry is not counted, so
                // the array limits which entry types can match.
                Assert.False(db.AreEmailsWhitelisted(new[] { "boss@example.com" }, new[] { (int)EmailType.Domain }));
                // Delete is given a differently cased address, and the next check expects the
                // entry gone, so delete also ignores case.
                Assert.True(db.Delete(new GlobalWhitelist("BOSS@example.com", EmailType.Email, null)));
                Assert.False(db.AreEmailsWhitelisted(new[] { "boss@example.com" }, new int[0]));
                // Update(bool) sets the list's enabled flag, which GetIsGlobalWhitelistEnabled
                // reads back; the flag is restored to true so later tests see the list enabled.
                Assert.True(db.Update(false));
                Assert.False(db.GetIsGlobalWhitelistEnabled());
                Assert.True(db.Update(true));
                Assert.True(db.GetIsGlobalWhitelistEnabled());
            }
        }

        [Fact]
        public void GlobalBlacklist()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetGlobalBlacklistDB())
            {
                Assert.True(db.Init(_product.ControlListsPath));
                // Two entries, one exact and one domain wildcard, stored in one call.
                Assert.True(db.Add(new[] { new GlobalBlacklist("spam@bad.com", EmailType.Email, "spammer"), new GlobalBlacklist("*@bad.org", EmailType.Domain, null) }));
                // An existing address is updated in place, which is why the total below is still
                // 2.
                Assert.True(db.AddOrUpdate("spam@bad.com", (int)EmailType.Email, "still a spammer"));
                Assert.Equal(2, db.GetGlobalBlacklistTotal());
                // Arguments 2, 1 are expected to give only the single-address entry, the second of
                // the two when sorted with the wildcard first.
                Assert.Equal(new[] { "spam@bad.com" }, db.GetGlobalBlacklist(2, 1).Select(x => x.Email));
                // Mixed case matches, and an empty type array still finds the Email entry.
                Assert.True(db.AreEmailsBlacklisted(new[] { "Spam@Bad.com" }, new int[0]));
                Assert.True(db.Delete(new GlobalBlacklist("spam@bad.com", EmailType.Email, null)));
                Assert.Equal(new[] { "*@bad.org" }, db.GetAllGlobalBlacklist().Select(x => x.Email));
                // Disable and read back, then re-enable so the shared database keeps the list on.
                Assert.True(db.Update(false));
                Assert.False(db.GetIsGlobalBlocklistEnabled());
                Assert.True(db.Update(true));
            }
        }

        [Fact]
        public void AutoWhitelist()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetAutoWhitelistDB())
            {
                Assert.True(db.Init(_product.ControlListsPath));
                // Same address in two cases: the count check below expects 5, so an existing
                // entry's count grows by the new number (2 + 3) rather than being replaced.
                Assert.True(db.AddOrUpdate("Friend@Mail.com", 2));
                Assert.True(db.AddOrUpdate("friend@mail.com", 3));
                // An entry dated thirty days back with a count of one; the cleanup below is
                // expected to remove it.
                Assert.True(db.AddOrUpdate(new AutoWhitelist("old@mail.com", 1, DateTime.Now.AddDays(-30))));
                Assert.True(db.AddOrUpdate("*@trusted.com", 1));
                Assert.Equal(5, db.GetAutoWhitelist(1, 10).Single(x => x.Email == "friend@mail.com").Count);
                // The empty string does not make the check fail, so blank addresses are passed
                // over.
                Assert.True(db.AreEmailsAutoWhitelisted(new[] { "FRIEND@mail.com", "" }));
                Assert.True(db.AreEmailsAutoWhitelistWildCarded(new[] { "anyone@trusted.com" }));
                // True only when every address matches a wildcard; the second address has just an
                // exact entry, so the result is false.
                Assert.False(db.AreEmailsAutoWhitelistWildCarded(new[] { "anyone@trusted.com", "friend@mail.com" }));
                // Afterwards the old entry is gone while the wildcard entry, also with count one
                // but dated now, stays; what separates them is the date.
                Assert.True(db.PerformCleanUp(2));
                // GetAllAutoWhitelist returns a dictionary; only its values, the addresses, are
                // compared.
                Assert.Equal(new[] { "*@trusted.com", "friend@mail.com" }, db.GetAllAutoWhitelist().Values.OrderBy(x => x));
                Assert.True(db.Delete("friend@mail.com"));
                // Only the wildcard entry remains after the delete.
                Assert.Equal(1, db.GetAutoWhitelistTotal());
                // The three values are read back by the enabled, auto-populated and max-entries
                // getters below.
                Assert.True(db.Update(false, false, 500));
                Assert.False(db.GetIsAutoWhitelistEnabled());
                Assert.False(db.GetIsAutoWhitelistAutoPopulated());
                Assert.Equal(500, db.GetMaxEntries());
                // Restores enabled, auto-populated and the larger limit for later tests on the
                // shared database.
                Assert.True(db.Update(true, true, 30000));
            }
        }

        [Fact]
        public void PersonalWhitelistAndBlacklist()
        {
            using (var wl = new CDBFactory(SetupType.LocalNode).GetPersonalWhitelistDB())
            using (var bl = new CDBFactory(SetupType.LocalNode).GetPersonalBlacklistDB())
            {
                Assert.True(wl.Init(_product.ControlListsPath));
                // Both personal handlers share the control-lists database, so each needs its own
                // Init.
                Assert.True(bl.Init(_product.ControlListsPath));
                int n;
                // The array overload reports how many addresses it stored through n; both are new,
                // so 2.
                Assert.True(wl.Add(Alice, new[] { "Mum@Home.com", "*@club.org" }, out n));
                Assert.Equal(2, n);
                Assert.True(bl.Add(Alice, "ads@shop.com"));
                // The second user blacklists the address the first user whitelisted, to show lists
                // are kept per SID.
                Assert.True(bl.Add(Bob, "mum@home.com"));
                Assert.True(wl.IsEmailWhitelisted(Alice, "mum@home.com"));
                // Matches through the domain wildcard entry, with wildcard matching on by default.
                Assert.True(wl.IsEmailWhitelisted(Alice, "chair@club.org"));
                // With false as the third argument the same address no longer matches, so that
                // argument turns wildcard matching off.
                Assert.False(wl.IsEmailWhitelisted(Alice, "chair@club.org", false));
                Assert.False(wl.IsEmailWhitelisted(Bob, "mum@home.com"));
                Assert.True(bl.IsEmailBlacklisted(Bob, "mum@home.com"));
                // whitelisting what the user blacklisted takes it off the blacklist
                Assert.True(wl.Add(Alice, "ads@shop.com"));
                // The blacklist handler no longer reports the entry, though only the whitelist
                // handler was called.
                Assert.False(bl.IsEmailBlacklisted(Alice, "ads@shop.com"));
                Assert.Equal(new[] { "*@club.org", "ads@shop.com", "mum@home.com" }, wl.GetWhitelistedEmails(Alice).OrderBy(x => x));
                Assert.Equal(3, wl.GetNumberOfWhitelistedEmails(Alice));
                Assert.True(wl.Delete(Alice, "mum@home.com"));
                Assert.False(wl.IsEmailWhitelisted(Alice, "mum@home.com"));
                // Only the second SID still has blacklist entries, because the first user's only
                // blacklisted address was removed by whitelisting it.
                Assert.Equal(new[] { Bob }, bl.GetBlacklistSIDs());
                Assert.True(wl.Update(false));
                Assert.False(wl.GetIsPersonalWhitelistEnabled());
                Assert.True(bl.Update(false));
                Assert.False(bl.GetIsPersonalBlocklistEnabled());
                // Both flags are turned back on so the lists stay enabled for other tests in the
                // collection.
                Assert.True(wl.Update(true));
                Assert.True(bl.Update(true));
            }
        }
    }
}
