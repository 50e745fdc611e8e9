using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Cyteza.EibnetIp.Types;
using Xunit;

// The tests share one knxd and the process's working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Where scripts/with-knxd.sh put the gateway and this client.
/// </summary>
internal static class Net
{
    public static IPAddress Gateway { get { return IPAddress.Parse(Env("KNX_GATEWAY")); } }
    public static IPAddress Client { get { return IPAddress.Parse(Env("KNX_CLIENT")); } }
    public static string GatewayName { get { return Env("KNX_GATEWAY_NAME"); } }
    public static int IdlePort { get { return int.Parse(Env("KNX_IDLE_PORT")); } }
    public static CIpv4Hpai GatewayEP { get { return new CIpv4Hpai(Gateway, Constants.EibnetMCPort); } }

    private static string Env(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        if (value == null) throw new InvalidOperationException(name + " is not set: run the tests through scripts/with-knxd.sh");
        return value;
    }

    public static byte[] Hex(string hex)
    {
        string[] parts = hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        byte[] data = new byte[parts.Length];
        for (int i = 0; i < parts.Length; i++) data[i] = Convert.ToByte(parts[i], 16);
        return data;
    }

    /// <summary>
    /// Waits up to the given time for a condition that another thread makes true.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds) return false;
            Thread.Sleep(20);
        }
        return true;
    }
}
