/*
 * Gives every derived test class a fresh engine, its own temporary persistent data folder, a data
 * path under the test output directory and an emptied single-instance registry; Dispose resets the
 * engine again and deletes that folder. Tests run one at a time because the engine and the
 * registry are shared statics.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>Each test starts from an empty engine with its own data folder.</summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "program-tests-" + Guid.NewGuid().ToString("N"));

        protected EngineTest()
        {
            Engine.Reset();
            Application.persistentDataPath = DataFolder;
            Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
            // A new process starts with an empty single-instance registry.
            ((System.Collections.IDictionary)typeof(IF.Unity.Engine.Scripts.MonoBehaviourExtensions)
                .GetField("Singletons", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .GetValue(null)).Clear();
        }

        public virtual void Dispose()
        {
            Engine.Reset();
            // Deletion is best effort: an IOException leaves the folder in place rather than
            // failing the test.
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }

        protected static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();
    }
}
