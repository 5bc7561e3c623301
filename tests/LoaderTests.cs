/*
 * Drives the loader as BepInEx would, against a throwaway game folder under the temp directory,
 * and checks what it leaves behind: a transpiler on Chainloader.Start, log lines for each plugin
 * file, a guard against a second Finish, how PrepareCompatiblePath treats ordinary and missing
 * files, and RepairCatalog's hash lookup. Console output is captured so the tests can read what
 * the loader logs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ValheimThreeCompatibility;
using Xunit;

// Paths and the once-a-process Finish are shared static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CLLCCompatibility.Tests
{
    public class LoaderTests
    {
        private const string PinnedHash = "601739B998F956BC49A871A4B0C7761E1F6389E5F8604D3234868F9E92D2761E";

        /// <summary>
        /// Swaps Console.Out for a StringWriter while the action runs and returns everything
        /// written. The finally puts the real writer back even when the action throws, so a failure
        /// does not leave later output captured.
        /// </summary>
        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        [Fact]
        public void FinishHooksChainloaderAndUnknownBuildLoadsUnmodified()
        {
            string game = Path.Combine(Path.GetTempPath(), "cllc-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(game, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            string creature = Path.Combine(plugins, "CreatureLevelControl.dll");
            string other = Path.Combine(plugins, "Other.dll");
            // Both copies are real .NET assemblies; the one named CreatureLevelControl.dll does
            // not hash to the pinned build, so the loader must log an unrecognised SHA256 and
            // still load it from that path.
            File.Copy(typeof(Mono.Cecil.AssemblyDefinition).Assembly.Location, creature);
            File.Copy(typeof(Assert).Assembly.Location, other);
            Paths.ManagedPath = Path.Combine(game, "valheim_Data", "Managed");
            Paths.PluginPath = plugins;
            Paths.CachePath = Path.Combine(game, "BepInEx", "cache");

            string log = Capture(() =>
            {
                Loader.Finish();
                Chainloader.Start();
            });

            var start = AccessTools.Method(typeof(Chainloader), "Start");
            Assert.Equal(new[] { "ValheimThreeCompatibility.CLLCCompatibility" },
                Harmony.GetPatchInfo(start).Transpilers.Select(p => p.owner));
            Assert.Contains("has unrecognised SHA256", log);
            Assert.Contains("from " + creature, log);
            Assert.Contains("from " + other, log);

            // A second Finish may only log; exactly one transpiler must stay on Start, since
            // patching again would add a second entry.
            string again = Capture(Loader.Finish);
            Assert.Contains("Finish invoked more than once; ignoring duplicate call.", again);
            Assert.Single(Harmony.GetPatchInfo(start).Transpilers);
        }

        [Fact]
        public void PrepareCompatiblePathPassesOtherFilesAndRefusesAMissingTarget()
        {
            Assert.Null(Loader.PrepareCompatiblePath(null));
            Assert.Equal("/plugins/Other.dll", Loader.PrepareCompatiblePath("/plugins/Other.dll"));

            // The folder does not exist and the name differs from the target only in case, so it
            // still counts as the supported target and must throw rather than load unpatched.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "creaturelevelcontrol.DLL");
            var error = Assert.Throws<InvalidOperationException>(() => Loader.PrepareCompatiblePath(missing));
            Assert.StartsWith("CLLCCompatibility: refusing to load unpatched supported target", error.Message);
        }

        [Fact]
        public void RepairCatalogKnowsOnlyThePinnedBuild()
        {
            Assert.False(RepairCatalog.TryGet("Other.dll", PinnedHash, out _));
            Assert.False(RepairCatalog.TryGet("CreatureLevelControl.dll", new string('0', 64), out _));
            // A match needs both the file name and the pinned hash, and the hash is accepted in
            // lowercase.
            Assert.True(RepairCatalog.TryGet("CreatureLevelControl.dll", PinnedHash.ToLowerInvariant(), out var repair));
            Assert.NotNull(repair);
        }
    }
}
