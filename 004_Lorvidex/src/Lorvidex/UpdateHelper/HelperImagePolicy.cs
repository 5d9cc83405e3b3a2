/*
 * Builds the trust policy for the helper binary from one to eight publisher key hashes, with a
 * fixed product name and cached-revocation mode. The public constructor passes a null fixture
 * version, so ExpectedVersion returns the installed version unchanged.
 */
using System;
using System.Linq;
using Lorvidex.UpdateVerifierSpike;

namespace Lorvidex.UpdateHelper
{
    // The one fixed binary authority policy; callers supply only the publisher pins.
    internal sealed class HelperImagePolicy
    {
        internal const string ConfigurationHash = "868065ca606b6a2294994d11952a649cfd4dc49086d65313c170a37f6f4df980";
        private readonly string[] pins;
        private readonly string product;
        private readonly string fixtureVersion;

        internal HelperImagePolicy(string[] publisherPins)
            : this(publisherPins, "Lorvidex Update Helper", null) { }

        private HelperImagePolicy(string[] publisherPins, string product, string fixtureVersion)
        {
            // A null, empty or over-eight pin list, or any pin failing Verifier.IsHash, is refused
            // with SigningNotConfigured; cloning stops later caller edits from reaching the
            // policy.
            if (publisherPins == null || publisherPins.Length < 1 || publisherPins.Length > 8 ||
                publisherPins.Any(p => !Verifier.IsHash(p))) throw new Refusal("SigningNotConfigured");
            pins = (string[])publisherPins.Clone(); this.product = product; this.fixtureVersion = fixtureVersion;
        }

        internal string ExpectedVersion(string installed) { return fixtureVersion ?? installed; }

        /// <summary>
        /// Each call hands out a fresh copy of the pins, and InstalledVersion is 0.0.0.0.
        /// </summary>
        internal TrustPolicy Trust()
        {
            return new TrustPolicy {
                PublisherSpkiSha256 = (string[])pins.Clone(), ProductName = product,
                Machine = 34404, InstalledVersion = new Version(0, 0, 0, 0),
                Revocation = RevocationMode.RequireCachedRevocation
            };
        }
    }
}
