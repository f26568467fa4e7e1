using System;
using System.Threading;
using UnityEngine;
using Xunit;

// The library keeps registries and pools in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviFen.Tests
{
    /// <summary>
    /// Unity's part, as the example does it: the start-up methods run once, after the assemblies
    /// holding network data types are loaded.
    /// </summary>
    static class Engine
    {
        static int _started;

        public static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            GC.KeepAlive(typeof(Example.Game).Assembly);
            PlayerLoop.RunInitializeOnLoadMethods();
        }
    }
}
