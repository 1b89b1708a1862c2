using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Summon3D.Tests
{
    /// <summary>Each test starts a fresh run of the engine stand-in, with its own persistentDataPath.</summary>
    public abstract class Play : IDisposable
    {
        protected Play()
        {
            Engine.Reset();
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "summon3d-tests", Guid.NewGuid().ToString("N"));
        }

        public virtual void Dispose() => Engine.Reset();

        protected static T Spawn<T>() where T : Component => new GameObject(typeof(T).Name).AddComponent<T>();
    }
}
