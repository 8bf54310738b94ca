/*
 * Where the tests find the checkout's stand-ins and shipped files, wherever the build output lies.
 */
using System.Reflection;

namespace OaPlatform.Tests;

static class TestPaths
{
    public static string RepoRoot { get; } = typeof(TestPaths).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "RepoRoot").Value!;

    public static string Adb => Path.Combine(RepoRoot, "stubs", "adb");

    public static string Profile => Path.Combine(RepoRoot, "src", "profiles", "friend-group.calibrated.json");
}
