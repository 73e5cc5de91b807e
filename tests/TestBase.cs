using System;
using System.IO;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>Base of the tests: each test starts on a fresh engine (Engine.Reset) with its own Application
    /// paths in a temporary folder; tests run one at a time.</summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string TempDir = Directory.CreateTempSubdirectory("app-test-").FullName;

        protected TestBase()
        {
            Engine.Reset();
            string Dir(string name) => Directory.CreateDirectory(Path.Combine(TempDir, name)).FullName;
            Engine.SetPaths(Dir("Data"), Dir("PersistentData"), Dir("StreamingAssets"), Dir("Cache"));
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            Directory.Delete(TempDir, true);
        }
    }
}
