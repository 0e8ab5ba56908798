using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeRex.Tests
{
    /// <summary>
    /// Each test gets a new empty profile: under Mono, ApplicationData is $XDG_CONFIG_HOME, so the
    /// add-in's %APPDATA%\MeldeRex lands in a temporary folder and never in the real profile.
    /// </summary>
    public abstract class ProfileFixture : IDisposable
    {
        protected readonly string Profile = Path.Combine(Path.GetTempPath(), "MeldeRexTests", Guid.NewGuid().ToString("N"));

        protected ProfileFixture()
        {
            Directory.CreateDirectory(Profile);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Profile);
        }

        public void Dispose()
        {
            try { Directory.Delete(Profile, true); } catch { }
        }
    }
}
