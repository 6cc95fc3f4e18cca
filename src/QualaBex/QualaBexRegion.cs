/*
 * Turns a region name into an S3 service host name, and lets subkeys under a machine-wide registry
 * key override the built-in naming. The registry is read once, on the first call that needs it,
 * into a static map keyed by subkey name, so later registry changes aren't seen. NextServer walks
 * that map through one shared static enumerator, so interleaved walks advance the same position.
 * Configuration builds an SDK client configuration from the host that URL picks.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.Runtime;
using System;
using System.Runtime.CompilerServices;

namespace QualaBex
{
	internal class QualaBexRegion
	{
        private class ServerInfo
        {
            public string serverName;
            public string displayName;
            public string url;
        }

        /// <summary>
        /// Null until Init runs. Keys are registry subkey names, compared case-sensitively, and the
        /// shared iterator walks this map.
        /// </summary>
        private static Dictionary<string, QualaBexRegion.ServerInfo> specialUrls;
        private static IEnumerator<KeyValuePair<string, QualaBexRegion.ServerInfo>> iterator;

        private static void Init()
        {
            // The null check makes the registry load happen only once per process.
            if (QualaBexRegion.specialUrls == null)
            {
                QualaBexRegion.specialUrls = new Dictionary<string, QualaBexRegion.ServerInfo>();
                RegistryKey regionsKey = Registry.LocalMachine.OpenSubKey("Software\\DorbeVo\\AWS\\Regions");
                if (regionsKey != null)
                {
                    string[] subKeyNames = regionsKey.GetSubKeyNames();
                    for (int i = 0; i < subKeyNames.Length; i++)
                    {
                        string serverName = subKeyNames[i];
                        QualaBexRegion.ServerInfo serverInfo = new QualaBexRegion.ServerInfo();
                        RegistryKey serverKey = regionsKey.OpenSubKey(serverName);
                        serverInfo.serverName = serverName;
                        // GetValue(null) reads the key's default value as the display name; a
                        // missing value or URL gives null.
                        serverInfo.displayName = (string)serverKey.GetValue(null);
                        serverInfo.url = (string)serverKey.GetValue("URL");
                        QualaBexRegion.specialUrls.Add(serverName, serverInfo);
                        serverKey.Close();
                    }
                    regionsKey.Close();
                }
                // The enumerator is created after the map is filled, and the map isn't changed
                // later, so the enumerator stays valid.
                QualaBexRegion.iterator = QualaBexRegion.specialUrls.GetEnumerator();
            }
        }

        /// <summary>
        /// Returns the registry's servers one per call; false after the last, and the next call
        /// starts over.
        /// </summary>
        internal static bool NextServer(out string displayName, out string serverName)
        {
            QualaBexRegion.Init();
            if (QualaBexRegion.iterator.MoveNext())
            {
                displayName = QualaBexRegion.iterator.Current.Value.displayName;
                serverName = QualaBexRegion.iterator.Current.Value.serverName;
                return true;
            }
            // A fresh enumerator makes the next call start over from the first server.
            QualaBexRegion.iterator = QualaBexRegion.specialUrls.GetEnumerator();
            displayName = null;
            serverName = null;
            return false;
        }

        internal static string URL(string location)
        {
            QualaBexRegion.ServerInfo serverInfo = null;
            QualaBexRegion.Init();
            // An override only wins when it has a non-empty URL; a subkey without one falls back
            // to the built-in rule. A null or empty location is us-east-1's.
            if (QualaBexRegion.specialUrls.TryGetValue(string.IsNullOrEmpty(location) ? "us-east-1" : location, out serverInfo) && !string.IsNullOrEmpty(serverInfo.url))
            {
                return serverInfo.url;
            }
            // Examples: "ap-southeast-2" gives "s3-ap-southeast-2.amazonaws.com"; "EU" in any case
            // gives "s3-eu-west-1.amazonaws.com"; null, empty or "us-east-1" gives
            // "s3.amazonaws.com". The override lookup above uses the location as given, so only an
            // "EU" subkey overrides "EU".
            if (!string.IsNullOrEmpty(location) && !location.Equals("us-east-1"))
            {
                if (location.Equals("EU", StringComparison.OrdinalIgnoreCase))
                {
                    location = "eu-west-1";
                }
                return "s3-" + location + ".amazonaws.com";
            }
            return "s3.amazonaws.com";
        }

        internal static AmazonS3Config Configuration(string location)
        {
            AmazonS3Config amazonS3Config = new AmazonS3Config();
            // URL returns a bare host, so the scheme is added here.
            amazonS3Config.ServiceURL = "https://" + QualaBexRegion.URL(location);
            return amazonS3Config;
        }
	}
}
