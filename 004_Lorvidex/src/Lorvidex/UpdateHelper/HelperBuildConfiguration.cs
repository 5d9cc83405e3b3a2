/*
 * Supplies fixed build settings for the update helper: a version string, an enabled flag,
 * publisher pins, private storage paths under local application data, and the trust policy used to
 * check installers.
 */
using System;
using System.IO;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    internal static class HelperBuildConfiguration
    {
        internal const string Version = "0.65.0.0";
        internal static bool Enabled { get { return false; } }
        internal static string[] PublisherPins { get { return new string[0]; } }

        /// <summary>
        /// Only the three fixed leaf names are accepted, and the result is
        /// LocalApplicationData\Lorvidex\leaf after HeldFile.CanonicalLocalPath.
        /// </summary>
        internal static string PrivateRoot(string leaf)
        {
            if (leaf != "Updates" && leaf != "UpdateJobs" && leaf != "UpdateReceipts")
                throw new ArgumentException("Fixed update storage name required");
            return HeldFile.CanonicalLocalPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvidex", leaf));
        }

        internal static TrustPolicy InstallerTrust(string installedVersion)
        {
            return new TrustPolicy {
                PublisherSpkiSha256 = PublisherPins,
                ProductName = "Lorvidex",
                Machine = 332,
                InstalledVersion = new Version(installedVersion),
                Revocation = RevocationMode.RequireCachedRevocation
            };
        }
    }
}
