using System;
using System.Collections.Generic;
using Amazon;
using System.Runtime.CompilerServices;

namespace QualaBex
{
	/// <summary>
	/// Single shared instance, created lazily on first access to Self; that creation has no
	/// locking.
	/// </summary>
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
        /// True for every endpoint except the two listed here, so any endpoint not named is treated
        /// as supporting storage.
        /// </summary>
        private static bool SupportsS3(RegionEndpoint endpoint)
        {
            return !endpoint.Equals(RegionEndpoint.CNNorth1) && !endpoint.Equals(RegionEndpoint.USGovCloudWest1);
        }
    }
}
