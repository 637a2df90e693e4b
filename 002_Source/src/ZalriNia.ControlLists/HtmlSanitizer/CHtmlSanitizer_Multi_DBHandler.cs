/*
 * Replaces the base handler's direct database write with a queued one: the rule goes to
 * CMultiNodeHandler as an HtmlSanitizer update entry. Reading settings still uses the inherited
 * local database path.
 */
using MEC.Configuration.Base;
using MEC.Configuration.Base.HtmlSanitizer;
using ZalriNia.Logger;

// ReSharper disable CheckNamespace
namespace ZalriNia.ControlLists.HtmlSanitizer
// ReSharper restore CheckNamespace
{
    public class CHtmlSanitizer_Multi_DBHandler : CHtmlSanitizer_DBHandler
    {
        public override bool UpdateSanitizerSettings(HtmlSanitizerObj htmlSanitizer)
        {
            _log.Info(">> UpdateRule(RuleName: {0}", htmlSanitizer.ID);

            bool bRetVal = true;

            _log.Info("Adding to transfers db...");

            // Returns false only when AddEntry reports failure. _dal is not used here, so this
            // path does not depend on Init.
            if (CMultiNodeHandler.AddEntry(htmlSanitizer, Module.HtmlSanitizer, MultiNodeAction.Update))
            {
                _log.Info("Adding to transfers db...SUCCESS");
            }
            else
            {
                _log.Error("Adding to transfers db...FAILED");
                bRetVal = false;
            }

            _log.Info("<< UpdateRule({0})", bRetVal.ToString());
            return bRetVal;
        }
    }
}
