using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LormeLix;
using Xunit;

// The tests bind the program's fixed ports (UDP 20002 among them): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeLix.Tests
{
    /// <summary>
    /// Maps the program's kernel32 imports to the test stand-in that the test project builds
    /// off Windows (tests/native/libkernel32.so), so that Config's initialiser runs on Linux.
    /// </summary>
    internal static class NativeStandIn
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string library = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "native", "libkernel32.so");
            NativeLibrary.SetDllImportResolver(typeof(KeyCodeConfig).Assembly, (name, assembly, path) =>
                name == "kernel32.dll" && File.Exists(library) ? NativeLibrary.Load(library) : IntPtr.Zero);
        }
    }
}
