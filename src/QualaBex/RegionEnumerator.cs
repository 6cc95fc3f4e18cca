/*
 * Lists the regions where storage may be used, merging the SDK's known regions with the registry
 * servers that QualaBexRegion supplies. A single instance created on first access through Self
 * holds the walk's position, so every caller shares one walk. SupportsS3 excludes two SDK regions,
 * which means a registry server with one of those names is still offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using System.Runtime.CompilerServices;

namespace QualaBex
{
	internal class RegionEnumerator
	{
        private static RegionEnumerator self;
        private IEnumerator<RegionEndpoint> iterator;
        private bool doneRegistry;
        public static RegionEnumerator Self
        {
            get
            {
                if (RegionEnumerator.self == null)
                {
                    RegionEnumerator.self = new RegionEnumerator();
                }
                return RegionEnumerator.self;
            }
        }

        /// <summary>
        /// Returns the SDK's regions that support storage, then the registry's servers whose names
        /// the SDK lacks, one per call; false after the last, and the next call starts over.
        /// </summary>
        public bool NextRegion(out string displayName, out string systemName)
        {
            // A null iterator marks the start of a round; the registry phase is re-armed here as
            // well.
            if (this.iterator == null)
            {
                this.iterator = RegionEndpoint.EnumerableAllRegions.GetEnumerator();
                this.doneRegistry = false;
            }
            while (this.iterator.MoveNext())
            {
                if (RegionEnumerator.SupportsS3(this.iterator.Current))
                {
                    displayName = this.iterator.Current.DisplayName;
                    systemName = this.iterator.Current.SystemName;
                    return true;
                }
            }
            while (!this.doneRegistry)
            {
                // When NextServer returns false it has already rewound its own enumerator, so the
                // registry part is ready for the next round.
                if (!QualaBexRegion.NextServer(out displayName, out systemName))
                {
                    this.doneRegistry = true;
                }
                else
                {
                    string name = systemName;
                    // The name is copied to a local because a lambda can't capture an out
                    // parameter. Registry servers that share a name with an SDK region already
                    // returned are skipped, so no region is listed twice.
                    if (!RegionEndpoint.EnumerableAllRegions.Any(r => r.SystemName == name && RegionEnumerator.SupportsS3(r)))
                    {
                        return true;
                    }
                }
            }
            // Clearing the iterator makes the next call begin a new round with the SDK list.
            this.iterator = null;
            displayName = null;
            systemName = null;
            return false;
        }

        private static bool SupportsS3(RegionEndpoint endpoint)
        {
            // Compares against two specific endpoints; every other SDK region counts as supported.
            return !endpoint.Equals(RegionEndpoint.CNNorth1) && !endpoint.Equals(RegionEndpoint.USGovCloudWest1);
        }
    }
}
