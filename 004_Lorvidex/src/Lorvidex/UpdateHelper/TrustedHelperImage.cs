/*
 * Keeps a verified file lease and a held configuration file alive together, so that one Dispose
 * call releases both.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lorvidex.HandoffSpike;
using Lorvidex.InstallStorePrototype;
using Lorvidex.UpdatePrototype;
using Lorvidex.UpdateVerifierSpike;
using Lorvidex.Updates;

namespace Lorvidex.UpdateHelper
{
    internal sealed class RunningHelperIdentity : IDisposable {
        private VerifiedFileLease image; private HeldFile configuration;
        /// <summary>
        /// Neither argument is checked; Dispose skips any field that is null.
        /// </summary>
        internal RunningHelperIdentity(VerifiedFileLease image, HeldFile configuration) { this.image = image; this.configuration = configuration; }
        /// <summary>
        /// Releases the image before the configuration and clears each field, so a second Dispose
        /// call does nothing.
        /// </summary>
        public void Dispose() { if (image != null) { image.Dispose(); image = null; } if (configuration != null) { configuration.Dispose(); configuration = null; } }
    }
}
