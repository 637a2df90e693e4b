/*
 * Tests the four content filtering rule stores of the product database: keyword, attachment and
 * advanced filtering and the decompression engine. Each test opens its store from CDBFactory for a
 * local node and initialises it on the ProductFixture's database path. It adds a rule with child
 * entries, changes it through calls that name the rule by display name, reads it back by row
 * number and deletes it, checking the rule count. The tests expect display names and attachment
 * extensions to match without regard to case. The Product collection shares one ProductFixture
 * among its classes.
 */
using System.Collections.Generic;
using System.Linq;
using MEC.Configuration.Base;
using MEC.Configuration.Base.ContentFilteringRules;
using ZalriNia.ControlLists.ContentFiltering.DecompressionEngine;
using Xunit;

namespace ZalriNia.ControlLists.Tests
{
    using SmtpUser = MEC.Configuration.Base.SmtpUser;

    // The content filtering rules of avapicfg.mdb, their users (SMTP users of userlist.mdb) and child lists.
    [Collection("Product")]
    public class ContentFilteringTests
    {
        private readonly ProductFixture _product;

        public ContentFilteringTests(ProductFixture product)
        {
            // Runs before every test, so both users are added again each time and Add must still
            // return true; the rules' include and exclude users name these addresses.
            _product = product;
            using (var users = new CDBFactory(SetupType.LocalNode).GetSmtpUserDB())
            {
                Assert.True(users.Init(_product.AvapicfgPath));
                Assert.True(users.Add(new List<SmtpUser> { new SmtpUser { Mail = "anna@corp.com" }, new SmtpUser { Mail = "ben@corp.com" } }));
            }
        }

        [Fact]
        public void KeywordFiltering()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetKeywordFilteringDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                // One entry in each child list and one included user; AddRule stores the lists
                // with the rule, as the read-back shows.
                var rule = new ContentChecking { DisplayName = "Bad words", Enabled = true, CheckSubject = true };
                rule.SubjectList.Add(new CCSubject { Words = "casino", Operand = 1 });
                rule.BodyList.Add(new CCBody { Words = "lottery" });
                rule.AttachmentList.Add(new CCAttachment { Extension = "exe" });
                rule.Users.Add(new RuleUsers { UserID = "anna@corp.com", RuleType = "include" });
                Assert.True(db.AddRule(rule));
                // A rule with only a name; it takes priority 2, checked below.
                Assert.True(db.AddRule(new ContentChecking { DisplayName = "Second" }));
                Assert.Equal(2, db.GetNumberOfKeywordFilteringRules());

                // Children and users are added to an existing rule by RuleDisplayName, here in a
                // different case from the stored name.
                Assert.True(db.AddSubject(new CCSubject { Words = "viagra", RuleDisplayName = "bad words" }));
                Assert.True(db.AddRuleUser(new RuleUsers { UserID = "ben@corp.com", RuleType = "include", RuleDisplayName = "Bad words" }));
                // "EXE" removes the "exe" added with the rule.
                Assert.True(db.DeleteAttachment(new CCAttachment { Extension = "EXE", RuleDisplayName = "Bad words" }));
                // UpdateRule changes the rule's own fields and keeps its child lists. Its Priority
                // of 5 does not move the rule: it stays at row 1, and the second rule keeps
                // priority 2.
                Assert.True(db.UpdateRule(new ContentChecking { DisplayName = "Bad words", Enabled = false, Priority = 5 }));

                ContentChecking stored = db.GetKeywordFilteringRule(1, 1);
                Assert.Equal("Bad words", stored.DisplayName);
                Assert.False(stored.Enabled);
                // The read-back order is not asserted, so entries are sorted before comparing.
                Assert.Equal(new[] { "casino", "viagra" }, stored.SubjectList.Select(x => x.Words).OrderBy(x => x));
                Assert.Equal(new[] { "lottery" }, stored.BodyList.Select(x => x.Words));
                Assert.Empty(stored.AttachmentList);
                Assert.Equal(new[] { "anna@corp.com", "ben@corp.com" }, stored.Users.Select(x => x.UserID).OrderBy(x => x));
                Assert.Equal(2, db.GetKeywordFilteringRule(2, 1).Priority);

                // a whole rule from another node replaces the lists
                var whole = new ContentChecking { DisplayName = "Bad words", Enabled = true };
                whole.SubjectList.Add(new CCSubject { Words = "casino", Operand = 1 });
                whole.Users.Add(new RuleUsers { UserID = "ben@corp.com", RuleType = "include" });
                // Unlike UpdateRule, a whole rule replaces every child list: subjects shrink to
                // casino, the body list empties, and ben replaces anna.
                Assert.True(db.AddOrUpdateWholeRule(whole));
                stored = db.GetKeywordFilteringRule(1, 1);
                Assert.Equal(new[] { "casino" }, stored.SubjectList.Select(x => x.Words));
                Assert.Empty(stored.BodyList);
                Assert.Equal(new[] { "ben@corp.com" }, stored.Users.Select(x => x.UserID));

                // Deleted by a lower-case name, leaving one rule.
                Assert.True(db.DeleteRule(new ContentChecking { DisplayName = "second" }));
                Assert.Equal(1, db.GetNumberOfKeywordFilteringRules());
            }
        }

        [Fact]
        public void AttachmentFiltering()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetAttachmentFilteringDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                var rule = new AttachmentFiltering { DisplayName = "No executables", Enabled = true, CheckAttachEx = true };
                rule.AttachmentList.Add(new AFAttachment { Item = "*.exe" });
                Assert.True(db.AddRule(rule));
                Assert.True(db.AddAttachment(new AFAttachment { Item = "*.bat", RuleDisplayName = "No executables" }));
                Assert.True(db.AddRuleUser(new RuleUsers { UserID = "anna@corp.com", RuleType = "exclude", RuleDisplayName = "No executables" }));
                // OldDisplayName finds the rule and DisplayName renames it; its attachments and
                // user stay with it under the new name.
                Assert.True(db.UpdateRule(new AttachmentFiltering { DisplayName = "No programs", OldDisplayName = "No executables", Enabled = false, Priority = 1 }));
                AttachmentFiltering stored = db.GetAttachmentFilteringRule(1, 1);
                Assert.Equal("No programs", stored.DisplayName);
                Assert.False(stored.Enabled);
                Assert.Equal(new[] { "*.bat", "*.exe" }, stored.AttachmentList.Select(x => x.Item).OrderBy(x => x));
                Assert.Equal("anna@corp.com", stored.Users.Single().UserID);
                // The user is removed under the new name before the rule is deleted.
                Assert.True(db.DeleteRuleUser(new RuleUsers { UserID = "anna@corp.com", RuleType = "exclude", RuleDisplayName = "No programs" }));
                Assert.True(db.DeleteRule(new AttachmentFiltering { DisplayName = "No programs" }));
                Assert.Equal(0, db.GetNumberOfAttachmentFilteringRules());
            }
        }

        [Fact]
        public void AdvancedFiltering()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetAdvancedFilteringDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                var rule = new AdvancedFiltering { DisplayName = "Invoices", Enabled = true, CheckSubject = true, Contains = true, SearchString = "invoice" };
                rule.Users.Add(new RuleUsers { UserID = "ben@corp.com", RuleType = "include" });
                Assert.True(db.AddRule(rule));
                Assert.True(db.AddRule(new AdvancedFiltering { DisplayName = "Orders", SearchString = "order" }));
                // Found by the upper-case name; the search string and flags change while the
                // included user stays. Orders keeps priority 2 although this update asks for 1.
                Assert.True(db.UpdateRule(new AdvancedFiltering { DisplayName = "INVOICES", SearchString = "bill", Enabled = false, Priority = 1 }));
                AdvancedFiltering stored = db.GetAdvancedFilteringRule(1, 1);
                Assert.Equal("bill", stored.SearchString);
                Assert.False(stored.Enabled);
                Assert.Equal("ben@corp.com", stored.Users.Single().UserID);
                Assert.Equal(2, db.GetAdvancedFilteringRule(2, 1).Priority);
                Assert.True(db.DeleteRule(new AdvancedFiltering { DisplayName = "orders" }));
                Assert.Equal(1, db.GetNumberOfAdvancedFilteringRules());
            }
        }

        [Fact]
        public void DecompressionEngine()
        {
            using (var db = new CDBFactory(SetupType.LocalNode).GetDecompressionEngineDB())
            {
                Assert.True(db.Init(_product.AvapicfgPath));
                // MaxRecursion starts at 5; the update below sets it to 3.
                Assert.True(db.AddRule(new DecompressionEngine { DisplayName = "Zip bombs", Enabled = true, MaxRecursion = 5 }));
                Assert.True(db.AddExclusion(new DEExclusion { Entry = "backup.zip", RuleDisplayName = "Zip bombs" }));
                Assert.True(db.UpdateRule(new DecompressionEngine { DisplayName = "Zip bombs", Enabled = false, MaxRecursion = 3, EnableExclusions = true }));
                DecompressionEngine stored = db.GetDecompressionEngineRule(1, CDecEng_DBHandler.SearchCriteria.ByRowNumber);
                Assert.Equal(3, stored.MaxRecursion);
                Assert.False(stored.Enabled);
                // Exclusions are read per rule name.
                Assert.Equal(new[] { "backup.zip" }, db.GetDecompressionEngineExclusions("Zip bombs").Select(x => x.Entry));
                Assert.True(db.DeleteExclusion(new DEExclusion { Entry = "backup.zip", RuleDisplayName = "Zip bombs" }));
                Assert.Empty(db.GetDecompressionEngineExclusions("Zip bombs"));
                // a list whose last entry is not stored: the deletions before it are committed all the same
                Assert.True(db.AddExclusion(new DEExclusion { Entry = "old.zip", RuleDisplayName = "Zip bombs" }));
                // never.zip was never added, yet the call returns true.
                Assert.True(db.DeleteExclusion(new List<DEExclusion> { new DEExclusion { Entry = "old.zip", RuleDisplayName = "Zip bombs" }, new DEExclusion { Entry = "never.zip", RuleDisplayName = "Zip bombs" } }));
                Assert.Empty(db.GetDecompressionEngineExclusions("Zip bombs"));
                Assert.True(db.DeleteRule(new DecompressionEngine { DisplayName = "Zip bombs" }));
                // The store is left with no rules.
                Assert.Equal(0, db.GetNumberOfDecompressionEngineRules());
            }
        }
    }
}
