using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Starts the stand-ins through stubs/standins.sh and points the listing client at the S3 one;
/// also registers a server the SDK does not know, for GetAWSRegion.
/// </summary>
public sealed class StandIns
{
    public StandIns()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "standins.sh")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'));
        }
        Process script = Process.Start("bash", Path.Combine(root, "stubs", "standins.sh"));
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
        if (Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") == null)
        {
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "https://127.0.0.1:5055");
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\DorbeVo\\AWS\\Regions\\qualabex-test"))
        {
            key.SetValue(null, "QualaBex test server");
            key.SetValue("URL", "127.0.0.1:5055");
        }
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns>
{
}
