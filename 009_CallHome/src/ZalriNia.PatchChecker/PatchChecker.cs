/*
 * Records the status of each deployed patch in an XML file in the product folder. That folder is
 * found through a remoting helper, which is obtained on first use. GetPatches reads the whole list
 * and SetDeployedPatchDetails rewrites it, so callers load, change and save the full list. Each
 * patch carries a status and two flags, one for the failed state and one for the installed state,
 * and these are kept with it in the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using MEC;
using MEC.Configuration.Base;
using ZalriNia.Logger;

namespace ZalriNia.PatchChecker
{
    public enum PatchStatus
    {
        Downloaded,
        BackedupFailed,
        Installed
    }

    public class PatchRelease
    {
        public string Id { get; set; }
        public PatchStatus PatchStatus { get; set; }
        public bool IsCalledHomeForFailed { get; set; }
        public bool IsCalledHomeForInstalled { get; set; }
    }

    /// <summary>
    /// The patches deployed on this server, kept in DeployedPatches.xml in the product folder, and the settings
    /// service that call home reports go through.
    /// </summary>
    public class PatchChecker
    {
        internal readonly ILoggerEx _log = LogManager.GetLogger("ZalriNia.PatchChecker");
        private IRemotingHelper _remotingHelper;

        public IRemotingHelper RemotingHelper
        {
            // Created on first access and then reused, so every later file path comes from this
            // one instance.
            get { return _remotingHelper ?? (_remotingHelper = (IRemotingHelper)new RemotingActivator().GetObject(typeof(IRemotingHelper))); }
        }

        private string DeployedPatchesFile
        {
            get { return Path.Combine(RemotingHelper.GetProductFolder(), "DeployedPatches.xml"); }
        }

        public List<PatchRelease> GetPatches()
        {
            // A missing file means no patches yet, so the result is an empty list rather than
            // null.
            if (!File.Exists(DeployedPatchesFile))
                return new List<PatchRelease>();
            using (var stream = File.OpenRead(DeployedPatchesFile))
                return (List<PatchRelease>)new XmlSerializer(typeof(List<PatchRelease>)).Deserialize(stream);
        }

        public void SetDeployedPatchDetails(List<PatchRelease> patches)
        {
            // File.Create truncates the file, so the passed list replaces its whole content.
            using (var stream = File.Create(DeployedPatchesFile))
                new XmlSerializer(typeof(List<PatchRelease>)).Serialize(stream, patches);
        }
    }
}
