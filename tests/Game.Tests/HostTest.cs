using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test boots the start's scene on a fresh player loop with its own user folder.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly string UserDir = Path.Combine(Path.GetTempPath(), "gt-" + Guid.NewGuid().ToString("N"));

    protected HostTest()
    {
        EngineHost.Reset();
        // Each test is a new run of the program: the previous run's single-instance mutex is closed.
        var single = typeof(KApp).GetField("single", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        (single.GetValue(null) as System.Threading.Mutex)?.Dispose();
        single.SetValue(null, null);
        EngineHost.PersistentDataPath = UserDir;
        Directory.CreateDirectory(UserDir);
        Boot();
        EngineHost.Frames(2);
    }

    protected virtual void Boot() => Host.Boot(null, UserDir);

    protected static void Until(Func<bool> done, float secs = 10f) => Assert.True(EngineHost.RunUntil(done, secs));

    public virtual void Dispose()
    {
        EngineHost.Reset();
        try { Directory.Delete(UserDir, true); } catch (IOException) { }
    }
}
