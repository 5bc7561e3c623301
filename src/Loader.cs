/*
 * Hooks BepInEx plugin loading so that CreatureLevelControl.dll is loaded from a repaired copy
 * instead of the file on disk. At preloader Finish, a Harmony transpiler on Chainloader.Start puts
 * a call to PrepareCompatiblePath just before its single Assembly.LoadFile(string) call, so the
 * path argument can be swapped. For the supported file name, that method hashes the file and asks
 * RepairCatalog for a repair delegate. It then rewrites the assembly with Mono.Cecil against
 * assembly_valheim.dll, stores the result in a versioned cache folder and returns the cache path.
 * Finish and the transpiler pass results through static fields that Finish reads right after
 * Harmony.Patch, and all preparation runs under SyncRoot with results memoised per original full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;

namespace ValheimThreeCompatibility
{
    /// <summary>
    /// Log wrapper that shares one ManualLogSource named "CLLCCompatibility", created on first use
    /// rather than in a static initializer.
    /// </summary>
    public static class CompatibilityLog
    {
        private static readonly object Gate = new object();
        private static ManualLogSource _source;

        public static ManualLogSource Source
        {
            get
            {
                // The lock makes sure that two threads touching Source at the same time still
                // create only one log source.
                lock (Gate)
                {
                    if (_source == null)
                    {
                        _source = Logger.CreateLogSource("CLLCCompatibility");
                    }

                    return _source;
                }
            }
        }

        public static void Info(string message)
        {
            Source.LogInfo(message);
        }

        public static void Warning(string message)
        {
            Source.LogWarning(message);
        }

        public static void Error(string message)
        {
            Source.LogError(message);
        }
    }

    /// <summary>
    /// Every member is static: the preloader calls Finish once, and Chainloader.Start later calls
    /// PrepareCompatiblePath through the inserted IL, so all state lives in static fields guarded
    /// by SyncRoot.
    /// </summary>
    public static class Loader
    {
        /// <summary>
        /// Other copies of this addon are recognised by reading this constant through reflection
        /// (see ReadPatcherName), so its value must stay identical across copies for duplicate
        /// detection to work.
        /// </summary>
        public const string PatcherName = "CLLCCompatibility";
        public const string PatcherVersion = "1.0.0";
        /// <summary>
        /// Owner id of the transpiler. Finish searches Chainloader.Start's transpilers for this
        /// owner to detect an earlier install, and Unpatch removes only patches with this owner.
        /// </summary>
        public const string HarmonyId = "ValheimThreeCompatibility.CLLCCompatibility";

        // --- Names of the OTHER compatibility addons (by identity only; never
        //     hashed, patched or repaired).
        private const string CombinedPatcherName = "ThreeModCompatibility";
        /// <summary>
        /// Compared with the owner of every patch on Chainloader.Start, so the combined patcher is
        /// caught even when its file has been renamed.
        /// </summary>
        private const string CombinedHarmonyId = "ValheimThreeCompatibility.ThreeModCompatibility";
        /// <summary>
        /// The three names below are matched against methods called from Chainloader.Start's IL.
        /// LoaderTypeFullName equals this class's own full name, so the declaring type and its
        /// PatcherName are what tell copies and addons apart.
        /// </summary>
        private const string CombinedReplacementMethodName = "LoadCompatible";
        private const string LoaderTypeFullName = "ValheimThreeCompatibility.Loader";
        private const string PrepareMethodName = "PrepareCompatiblePath";

        /// <summary>
        /// Folder under BepInEx's cache path that holds repaired images; see GetCachePath for the
        /// full layout.
        /// </summary>
        private const string CacheFolderName = "ValheimThreeCompatibility";
        private const string GameAssemblyFileName = "assembly_valheim.dll";

        // --- Single-target scope: only this file name is ever transformed; every other
        //     Assembly.LoadFile(string) call and every Assembly.Load(...) call passes
        //     through completely unmodified.
        private static readonly string[] SupportedFileNames =
            new[] { "CreatureLevelControl.dll" };

        /// <summary>
        /// Guards _finishRan and every preparation step, including the cache file writes and
        /// PreparedByOriginalPath.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The exact static LoadFile(string) overload. If it is null, Finish throws before anything
        /// is patched.
        /// </summary>
        private static readonly MethodInfo LoadFileMethod = typeof(Assembly).GetMethod(
            "LoadFile",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string) },
            null);

        /// <summary>
        /// The inserted IL calls this method from inside Chainloader.Start, so it must stay public
        /// and static. Any other signature leaves this lookup null, and Finish then refuses to
        /// install.
        /// </summary>
        private static readonly MethodInfo PrepareCompatiblePathMethod = typeof(Loader).GetMethod(
            PrepareMethodName,
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(string) },
            null);

        /// <summary>
        /// Set on the first Finish call even if that call then fails, so a failed install is never
        /// retried within the process.
        /// </summary>
        private static bool _finishRan;

        /// <summary>
        /// The transpiler writes these three fields while Harmony.Patch runs, and Finish reads them
        /// straight afterwards. Comparing the run count taken before the patch proves the
        /// transpiler actually ran.
        /// </summary>
        private static int _transpilerRuns;
        private static bool _lastTranspileInserted;
        private static string _lastTranspileFailure;

        /// <summary>
        /// Returning no DLLs means BepInEx never passes an assembly to Patch; all the work happens
        /// in Finish.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get { return new string[0]; } }

        /// <summary>
        /// Left empty on purpose: the preloader contract needs the method, but TargetDLLs is empty,
        /// so it has nothing to receive.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly)
        {
        }

        /// <summary>
        /// Runs the install in a fixed order: build-target checks, reflection lookups, detection of
        /// the combined patcher, the Chainloader state check, the duplicate-owner check, and
        /// finally the patch with its outcome check. Each refusal returns before Harmony is
        /// touched.
        /// </summary>
        public static void Finish()
        {
            lock (SyncRoot)
            {
                if (_finishRan)
                {
                    CompatibilityLog.Warning("Finish invoked more than once; ignoring duplicate call.");
                    return;
                }

                _finishRan = true;
            }

            // Every exception thrown below is caught at the end and logged, never rethrown, so
            // game start-up goes on without the hook.
            try
            {
                ValidateBuildTarget();
                if (LoadFileMethod == null)
                {
                    throw new MissingMethodException(typeof(Assembly).FullName, "LoadFile(string)");
                }
                if (PrepareCompatiblePathMethod == null)
                {
                    throw new MissingMethodException(typeof(Loader).FullName, "PrepareCompatiblePath(string)");
                }

                // The archived combined ThreeModCompatibility patcher replaces the same
                // Chainloader.Start target and must not be stacked with this addon.
                // Refuse without touching anything if it is installed.
                string combinedAssemblyDescription = FindCombinedAddon();
                // When FindCombinedAddon returns a description, the combined patcher was found by
                // assembly name or by its Loader's PatcherName.
                if (combinedAssemblyDescription != null)
                {
                    CompatibilityLog.Error(
                        "CLLCCompatibility " + PatcherVersion + ": the archived combined " +
                        "ThreeModCompatibility patcher is installed (" + combinedAssemblyDescription +
                        "). It cannot coexist with the split compatibility addons. Remove the " +
                        "combined patcher from BepInEx/patchers. " +
                        SupportedFileNames[0] + " will NOT be repaired by CLLCCompatibility this " +
                        "session.");
                    return;
                }

                // Passing false makes GetType return null instead of throwing, so the explicit
                // check below supplies the error message.
                Type chainloaderType = Type.GetType("BepInEx.Bootstrap.Chainloader, BepInEx", false);
                if (chainloaderType == null)
                {
                    throw new TypeLoadException("BepInEx.Bootstrap.Chainloader was not found in assembly BepInEx.");
                }

                MethodInfo startMethod = AccessTools.Method(chainloaderType, "Start", Type.EmptyTypes);
                // The transpiler assumes the parameterless static void Start. Any other shape is
                // treated as an unknown BepInEx build.
                if (startMethod == null || !startMethod.IsStatic || startMethod.ReturnType != typeof(void))
                {
                    throw new MissingMethodException(chainloaderType.FullName, "static void Start()");
                }

                // The check only applies when the field exists, is a static bool and reads true. A
                // renamed or differently typed field skips it, and installation goes ahead.
                FieldInfo loadedField = AccessTools.Field(chainloaderType, "_loaded");
                if (loadedField != null && loadedField.IsStatic &&
                    loadedField.FieldType == typeof(bool) && (bool)loadedField.GetValue(null))
                {
                    throw new InvalidOperationException(
                        "Chainloader has already started; the load hook can no longer be installed.");
                }

                // GetPatchInfo returns null when Start has never been patched, and then both
                // duplicate scans are skipped.
                Patches patchInfo = Harmony.GetPatchInfo(startMethod);
                if (patchInfo != null)
                {
                    // All four patch kinds are searched here, because the combined patcher's owner
                    // counts as a conflict whatever kind of patch it installed.
                    foreach (Patch patch in AllPatches(patchInfo))
                    {
                        // The exact archived combined-patcher Harmony owner: independent of
                        // any assembly/file name (re-deployment can rename the file).
                        if (string.Equals(patch.owner, CombinedHarmonyId, StringComparison.Ordinal))
                        {
                            CompatibilityLog.Error(
                                "CLLCCompatibility " + PatcherVersion + ": Chainloader.Start is " +
                                "already patched by the archived combined ThreeModCompatibility " +
                                "patcher (Harmony owner " + CombinedHarmonyId + "). Remove the " +
                                "combined patcher. " + SupportedFileNames[0] + " will NOT be " +
                                "repaired by CLLCCompatibility this session.");
                            return;
                        }
                    }

                    // Only transpilers are compared with this addon's own owner id. The first
                    // match returns in both branches, so at most one message is logged.
                    foreach (Patch existing in patchInfo.Transpilers)
                    {
                        if (!string.Equals(existing.owner, HarmonyId, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        MethodInfo existingMethod = existing.PatchMethod;
                        // A matching owner whose patch method is declared on this very Loader type
                        // means this copy already installed the hook. Any other declaring type is
                        // a second package using the same owner id.
                        if (existingMethod != null &&
                            existingMethod.DeclaringType == typeof(Loader))
                        {
                            CompatibilityLog.Warning("Chainloader.Start transpiler is already installed; skipping duplicate application.");
                        }
                        else
                        {
                            CompatibilityLog.Error(
                                "CLLCCompatibility " + PatcherVersion + ": another copy of " +
                                "CLLCCompatibility (" + (existingMethod != null && existingMethod.DeclaringType != null
                                    ? DescribeAssembly(existingMethod.DeclaringType.Assembly)
                                    : "unknown assembly") + ") already installed Harmony owner " +
                                HarmonyId + ". Remove the duplicate package; this copy will not " +
                                "install.");
                        }

                        return;
                    }
                }

                // AccessTools.Method also finds private methods, which the transpiler is.
                MethodInfo transpilerMethod = AccessTools.Method(typeof(Loader), "ChainloaderStartTranspiler");
                if (transpilerMethod == null)
                {
                    throw new MissingMethodException(typeof(Loader).FullName, "ChainloaderStartTranspiler");
                }

                // The counter is read before patching, and the result flags are cleared so stale
                // values cannot pass the checks below.
                int runsBefore = _transpilerRuns;
                _lastTranspileInserted = false;
                _lastTranspileFailure = null;

                Harmony harmony = new Harmony(HarmonyId);
                harmony.Patch(startMethod, transpiler: new HarmonyMethod(transpilerMethod));

                // An unchanged counter means Harmony never called the transpiler, so the IL was
                // never inspected. This is reported as a failure.
                if (_transpilerRuns == runsBefore)
                {
                    throw new InvalidOperationException(
                        "Harmony did not invoke the Chainloader.Start transpiler.");
                }

                // The transpiler ran but returned the original IL. Harmony still has the
                // registration, so it is removed before the error is logged.
                if (!_lastTranspileInserted)
                {
                    // The Transpiler left Chainloader.Start unchanged. Remove our now-inactive
                    // registration; the failure itself was already logged by the Transpiler.
                    try
                    {
                        harmony.Unpatch(startMethod, HarmonyPatchType.Transpiler, HarmonyId);
                    }
                    catch (Exception unpatchException)
                    {
                        CompatibilityLog.Warning(
                            "CLLCCompatibility: could not remove inactive transpiler: " +
                            unpatchException.Message);
                    }

                    CompatibilityLog.Error(
                        "CLLCCompatibility " + PatcherVersion + ": FAILED to install plugin " +
                        "load hook: " + (_lastTranspileFailure ?? "unknown transpiler failure") +
                        " " + SupportedFileNames[0] + " will NOT be repaired this session.");
                    return;
                }

                // Reached only when the transpiler reported exactly one inserted call.
                CompatibilityLog.Info("CLLCCompatibility " + PatcherVersion +
                    ": installed plugin load hook for " + string.Join(", ", SupportedFileNames) + ".");
            }
            catch (Exception exception)
            {
                CompatibilityLog.Error(
                    "CLLCCompatibility " + PatcherVersion + ": FAILED to install plugin load hook. " +
                    "Supported target (" + string.Join(", ", SupportedFileNames) +
                    ") will NOT be repaired this session." + Environment.NewLine + exception);
            }
        }

        // Name-level identity checks of what this release was built and packaged
        // against. Throws on any mismatch; Finish logs it and installs nothing.
        private static void ValidateBuildTarget()
        {
            // Both values come from BuildTarget. Finish catches any exception thrown here, so a
            // bad value stops installation.
            string name = BuildTarget.Name;
            string fileName = BuildTarget.TargetFile;

            if (string.IsNullOrEmpty(name))
            {
                throw new InvalidOperationException("BuildTarget.Name is empty.");
            }
            // The name is compared ignoring case, so "threemodcompatibility" is refused just like
            // the exact spelling.
            if (string.Equals(name, CombinedPatcherName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "BuildTarget.Name must not be the archived combined name '" + CombinedPatcherName +
                    "'.");
            }
            if (string.IsNullOrEmpty(fileName))
            {
                throw new InvalidOperationException("BuildTarget.TargetFile is empty.");
            }
            // A bare name is one that Path.GetFileName leaves unchanged. For example,
            // "sub/CreatureLevelControl.dll" becomes "CreatureLevelControl.dll", the two differ,
            // and the check throws.
            if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "BuildTarget.TargetFile must be a bare file name: '" + fileName + "'.");
            }
            if (!fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "BuildTarget.TargetFile must be a .dll: '" + fileName + "'.");
            }
        }

        // Enumerates every patch Harmony reports on a method, across all four
        // categories.
        private static IEnumerable<Patch> AllPatches(Patches patches)
        {
            // The order is prefixes, postfixes, transpilers, then finalizers. It is lazy, so
            // callers that return early stop enumerating.
            foreach (Patch patch in patches.Prefixes)
            {
                yield return patch;
            }
            foreach (Patch patch in patches.Postfixes)
            {
                yield return patch;
            }
            foreach (Patch patch in patches.Transpilers)
            {
                yield return patch;
            }
            foreach (Patch patch in patches.Finalizers)
            {
                yield return patch;
            }
        }

        // Identity-only detection of the archived combined patcher by loaded assembly
        // name, else by its embedded Loader type's PatcherName field (so a renamed
        // package is still caught). Never hashes, loads, or patches the other addon.
        private static string FindCombinedAddon()
        {
            // This assembly is skipped because its own Loader has the same full type name as the
            // combined patcher's.
            Assembly self = typeof(Loader).Assembly;
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded == self)
                {
                    continue;
                }

                string simpleName;
                // If an assembly's name cannot be read, that assembly is skipped rather than
                // treated as a conflict.
                try
                {
                    simpleName = loaded.GetName().Name;
                }
                catch (Exception)
                {
                    continue;
                }

                // The simple name is compared ignoring case, while the PatcherName check below is
                // exact.
                if (string.Equals(simpleName, CombinedPatcherName, StringComparison.OrdinalIgnoreCase))
                {
                    return DescribeAssembly(loaded);
                }

                Type otherLoader;
                try
                {
                    otherLoader = loaded.GetType(LoaderTypeFullName, false);
                }
                catch (Exception)
                {
                    // Another assembly's types can fail to load (missing references, etc.):
                    // never an error here, just not a combined addon this way.
                    continue;
                }

                // The second test catches a renamed combined package whose embedded Loader still
                // declares PatcherName "ThreeModCompatibility".
                if (otherLoader != null &&
                    string.Equals(ReadPatcherName(otherLoader), CombinedPatcherName, StringComparison.Ordinal))
                {
                    return DescribeAssembly(loaded);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the other type's public static PatcherName as a string. It returns null when the
        /// field is missing, is not a string, or reflection throws.
        /// </summary>
        private static string ReadPatcherName(Type loaderType)
        {
            try
            {
                FieldInfo field = loaderType.GetField(
                    "PatcherName",
                    BindingFlags.Public | BindingFlags.Static);
                if (field == null)
                {
                    return null;
                }

                // A const field is literal, so its value is read from metadata with
                // GetRawConstantValue. A static readonly field is read with GetValue(null).
                object value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                return value as string;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a text for log and error messages. It never throws: an unreadable name becomes
        /// "&lt;unnamed&gt;" and a missing location becomes "&lt;no location&gt;".
        /// </summary>
        private static string DescribeAssembly(Assembly assembly)
        {
            string name;
            try
            {
                name = assembly.GetName().Name;
            }
            catch (Exception)
            {
                name = "<unnamed>";
            }

            return "assembly '" + name + "' at '" + (SafeLocation(assembly) ?? "<no location>") + "'";
        }

        // Inserts a call to PrepareCompatiblePath directly before the single
        // Assembly.LoadFile(string) call in Chainloader.Start, so the path argument is
        // rewritten before the file is loaded. On any mismatch the original IL is
        // returned unchanged.
        private static IEnumerable<CodeInstruction> ChainloaderStartTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each Harmony call raises the counter and clears the result flags. Finish relies on
            // both the count and the flags.
            _transpilerRuns++;
            _lastTranspileInserted = false;
            _lastTranspileFailure = null;

            if (instructions == null)
            {
                RecordTranspileFailure("Harmony supplied no instructions for Chainloader.Start.");
                return instructions;
            }

            // The instructions are copied once so they can be indexed, and the same unchanged list
            // can be returned on any failure.
            List<CodeInstruction> original = new List<CodeInstruction>(instructions);
            int matchIndex;
            string failure;
            try
            {
                failure = FindInsertionPoint(original, out matchIndex);
            }
            catch (Exception unexpected)
            {
                // FindInsertionPoint already returns a failure string for every expected
                // mismatch; this only catches a genuinely unexpected exception.
                matchIndex = -1;
                failure = "unexpected error while inspecting Chainloader.Start: " + unexpected.Message;
            }

            // A non-null failure text means nothing was changed. The original list is returned,
            // and Finish later sees _lastTranspileInserted false.
            if (failure != null)
            {
                RecordTranspileFailure(failure);
                return original;
            }

            // The capacity is one larger because exactly one instruction is added.
            List<CodeInstruction> patched = new List<CodeInstruction>(original.Count + 1);
            for (int i = 0; i < original.Count; i++)
            {
                if (i != matchIndex)
                {
                    patched.Add(original[i]);
                    continue;
                }

                // The path string is on the stack at this point. PrepareCompatiblePath takes it
                // and pushes its string result, and LoadFile consumes that, so only the argument
                // changes.
                CodeInstruction loadFileCall = original[i];

                // The addon's call takes the original call's place and its labels.
                CodeInstruction addonCall = new CodeInstruction(OpCodes.Call, PrepareCompatiblePathMethod);
                // Branches that targeted the LoadFile call now land on the new call, so every path
                // into the load also runs the path preparation.
                foreach (Label label in loadFileCall.labels)
                {
                    addonCall.labels.Add(label);
                }

                // Block ends stay on the original call; every other block marker moves to
                // the addon's call, which now comes first.
                CodeInstruction originalCall = new CodeInstruction(loadFileCall.opcode, loadFileCall.operand);
                // Opening markers move to the new call so that it falls inside the same try region
                // as the load. End markers stay on the load, so the region still closes after it.
                foreach (ExceptionBlock block in loadFileCall.blocks)
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                    {
                        originalCall.blocks.Add(block);
                    }
                    else
                    {
                        addonCall.blocks.Add(block);
                    }
                }

                patched.Add(addonCall);
                patched.Add(originalCall);
            }

            // Reached only after the loop has replaced the single matched instruction with two.
            _lastTranspileInserted = true;
            return patched;
        }

        /// <summary>
        /// Records the failure text for Finish's summary and logs it at once.
        /// </summary>
        private static void RecordTranspileFailure(string failure)
        {
            _lastTranspileFailure = failure;
            // Nothing is inserted: Chainloader.Start is left unchanged and
            // SupportedFileNames[0] is loaded as it always was.
            CompatibilityLog.Error("CLLCCompatibility " + PatcherVersion + ": " + failure +
                " Chainloader.Start left unchanged by this addon; " + SupportedFileNames[0] +
                " will NOT be repaired.");
        }

        // Finds the single static Assembly.LoadFile(string) call and refuses when the
        // combined patcher's replacement or a PrepareCompatiblePath hook of this addon
        // (or of another copy of it) is already present.
        private static string FindInsertionPoint(List<CodeInstruction> list, out int matchIndex)
        {
            // The whole body is scanned before deciding, so a second LoadFile call or an existing
            // hook after the first match is still found.
            matchIndex = -1;
            int loadFileCalls = 0;
            int insertionPoint = -1;

            for (int i = 0; i < list.Count; i++)
            {
                CodeInstruction instruction = list[i];
                if (instruction == null)
                {
                    return "Chainloader.Start contains a null IL instruction at index " + i + "; refusing to patch.";
                }

                // Only instructions whose operand is a MethodInfo are checked. Constructor calls,
                // field access and plain opcodes are skipped.
                MethodInfo method = instruction.operand as MethodInfo;
                if (method == null)
                {
                    continue;
                }

                Type declaringType = method.DeclaringType;
                // Any LoadFile on Assembly with a different signature, or called with callvirt
                // instead of call, refuses the whole patch rather than being skipped.
                if (declaringType == typeof(Assembly) && method.Name == "LoadFile")
                {
                    if (!IsExactLoadFileString(method))
                    {
                        return "Chainloader.Start calls an unexpected Assembly.LoadFile overload at index " + i + "; refusing to patch.";
                    }

                    if (instruction.opcode != OpCodes.Call)
                    {
                        return "Assembly.LoadFile(string) at index " + i + " uses unexpected opcode " + instruction.opcode + "; refusing to patch.";
                    }

                    // Only the index of the last matching call is kept. The count check after the
                    // loop ensures there was exactly one.
                    loadFileCalls++;
                    insertionPoint = i;
                    continue;
                }

                // This matches calls into any type named ValheimThreeCompatibility.Loader, whether
                // it is this class or one from another package.
                if (declaringType != null && string.Equals(declaringType.FullName, LoaderTypeFullName, StringComparison.Ordinal))
                {
                    if (method.Name == CombinedReplacementMethodName)
                    {
                        return "Chainloader.Start already contains the archived combined " +
                            CombinedPatcherName + " replacement (LoadCompatible from " +
                            DescribeAssembly(declaringType.Assembly) + ") at index " + i + ". " +
                            "Remove the combined patcher; it cannot coexist with split addons.";
                    }

                    if (method.Name == PrepareMethodName)
                    {
                        // The same Loader type means this copy's hook is already present in the
                        // IL.
                        if (declaringType == typeof(Loader))
                        {
                            return "this addon's " + PrepareMethodName + " call is already " +
                                "present at index " + i + "; refusing duplicate insertion.";
                        }

                        // A hook from another assembly is identified by its PatcherName. If that
                        // name cannot be read, the patch is refused.
                        string otherName = ReadPatcherName(declaringType);
                        if (otherName == null)
                        {
                            return "unrecognised " + PrepareMethodName + " call from " +
                                DescribeAssembly(declaringType.Assembly) + " at index " + i + "; " +
                                "refusing to patch.";
                        }

                        if (string.Equals(otherName, CombinedPatcherName, StringComparison.Ordinal))
                        {
                            return "Chainloader.Start contains a call from the archived combined " +
                                CombinedPatcherName + " patcher at index " + i + ". Remove the combined patcher.";
                        }

                        // A hook from a split addon with a different PatcherName matches none of
                        // these tests, so scanning goes on.
                        if (string.Equals(otherName, PatcherName, StringComparison.Ordinal))
                        {
                            return "another copy of " + PatcherName + " (" +
                                DescribeAssembly(declaringType.Assembly) + ") already inserted " +
                                "its hook at index " + i + ". Remove the duplicate package.";
                        }
                    }
                }
            }

            // For example, zero calls means the body has changed shape, and two calls would make
            // the target ambiguous. Both are refused.
            if (loadFileCalls != 1)
            {
                return "Expected exactly one Assembly.LoadFile(string) call in Chainloader.Start " +
                    "but found " + loadFileCalls + "; refusing to patch.";
            }

            matchIndex = insertionPoint;
            return null;
        }

        private static bool IsExactLoadFileString(MethodInfo method)
        {
            // The method must be static and return Assembly, and its only parameter must be a
            // string.
            if (!method.IsStatic || method.ReturnType != typeof(Assembly))
            {
                return false;
            }

            ParameterInfo[] parameters = method.GetParameters();
            return parameters.Length == 1 && parameters[0].ParameterType == typeof(string);
        }

        /// <summary>
        /// Runs inside Chainloader.Start for every LoadFile path. It returns either the input or a
        /// cache path. On a fatal preparation error it throws InvalidOperationException, which
        /// surfaces where the LoadFile call would have run.
        /// </summary>
        public static string PrepareCompatiblePath(string path)
        {
            string supported = TryGetSupportedFileName(path);
            if (supported == null)
            {
                // Exact original-style pass-through, with no defensive fallback added:
                // returns the input as-is (null/empty/surrounding whitespace untouched).
                return path;
            }

            // The name check runs without the lock. Only supported targets take the lock, which
            // serialises cache writes and the memo dictionary.
            lock (SyncRoot)
            {
                return PrepareSupportedTarget(path, supported);
            }
        }

        // Exact, case-insensitive supported-target check. Never uses string contains/
        // endswith matching; an unusable path (null, empty) or a path whose file name
        // is not exactly a supported target is not "supported" at all. Returns the
        // supported target's own spelling (e.g. 'CreatureLevelControl.dll'), not the
        // caller's possibly different-cased file name.
        private static string TryGetSupportedFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            string fileName;
            try
            {
                // Path.GetFileName can throw ArgumentException for paths with invalid characters.
                // Such a path is treated as not supported.
                fileName = Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                return null;
            }

            foreach (string candidate in SupportedFileNames)
            {
                // For example, "…\\plugins\\creaturelevelcontrol.dll" matches ignoring case.
                // "CreatureLevelControl.dll.bak" does not match and returns null.
                if (string.Equals(candidate, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }

            return null;
        }

        // Under SyncRoot. Throws a single InvalidOperationException -- always prefixed
        // with "CLLCCompatibility:" -- for every fatal path.
        private static string PrepareSupportedTarget(string path, string supported)
        {
            // The stage text is updated before each step, so the error summary names the step that
            // failed.
            string stage = "resolving original path";
            // This starts as the raw path so the error message still shows something if
            // GetFullPath throws.
            string resolvedOriginal = path;
            string originalHash = null;

            try
            {
                resolvedOriginal = Path.GetFullPath(path);

                PreparedEntry prepared;
                // The dictionary is keyed by full path, ignoring case. On a hit, the file is not
                // read or hashed again and the cache file is not re-verified. Only the
                // loaded-assembly check is repeated.
                if (PreparedByOriginalPath.TryGetValue(resolvedOriginal, out prepared))
                {
                    // Already prepared in this session.
                    stage = "checking already-loaded assemblies";
                    EnsureNoConflictingLoadedAssembly(prepared.CachePath, prepared.SimpleName);
                    return prepared.CachePath;
                }

                stage = "reading original file";
                // The file is read once. Both the hash and the Cecil read use these bytes, so the
                // repair works on exactly the content that was hashed.
                byte[] originalBytes = File.ReadAllBytes(resolvedOriginal);

                stage = "hashing original file";
                originalHash = Sha256Hex(originalBytes);

                stage = "querying RepairCatalog";
                Action<AssemblyDefinition, AssemblyDefinition> repair;
                // The lookup passes the target's own spelling and the 64-character lowercase hash.
                // A false result means this build has no known repair.
                if (!RepairCatalog.TryGet(supported, originalHash, out repair))
                {
                    // Not one of the verified hashes: log and fail open. Nothing was
                    // written, so the caller's original string is returned unchanged.
                    CompatibilityLog.Warning(supported + " at '" + resolvedOriginal +
                        "' has unrecognised SHA256 " + originalHash + "; no repair is known " +
                        "for this build. Chainloader will load the original file UNMODIFIED.");
                    return path;
                }

                if (repair == null)
                {
                    throw new InvalidOperationException(
                        "RepairCatalog reported a match but returned a null repair delegate.");
                }

                stage = "building repaired image";
                string simpleName;
                // simpleName is the repaired assembly's name, and BuildRepairedImage ensures it
                // matches the original's.
                byte[] repairedBytes = BuildRepairedImage(resolvedOriginal, originalBytes, repair, out simpleName);

                stage = "writing/verifying cache file";
                // The path depends on the source hash, not the repaired bytes, so the same source
                // always maps to the same cache file.
                string cachePath = GetCachePath(originalHash, supported);
                EnsureCacheFile(cachePath, repairedBytes);

                stage = "checking already-loaded assemblies";
                // This runs before returning the cache path, so LoadFile is never asked to load
                // the repaired copy next to another assembly with the same name.
                EnsureNoConflictingLoadedAssembly(cachePath, simpleName);

                // The entry is recorded only after every step succeeds. A failed attempt leaves no
                // entry, and the next call for that path tries again from the start.
                PreparedByOriginalPath[resolvedOriginal] = new PreparedEntry
                {
                    CachePath = cachePath,
                    SimpleName = simpleName
                };

                CompatibilityLog.Info("Prepared repaired " + supported + " (source sha256 " +
                    originalHash + ", repaired sha256 " + Sha256Hex(repairedBytes) +
                    ") at '" + cachePath + "'.");
                return cachePath;
            }
            catch (Exception exception)
            {
                // Unlike the unknown-hash case, a known build that could not be repaired is
                // blocked. The exception replaces the load rather than falling back to the
                // original file.
                string summary = "CLLCCompatibility: refusing to load unpatched supported target " +
                    supported + " ('" + resolvedOriginal + "', sha256 " + (originalHash ?? "unknown") +
                    ") - failed while " + stage + ": " + exception.Message;
                CompatibilityLog.Error(summary + Environment.NewLine + exception);
                throw new InvalidOperationException(summary, exception);
            }
        }

        private static byte[] BuildRepairedImage(string originalPath, byte[] originalBytes,
            Action<AssemblyDefinition, AssemblyDefinition> repair, out string simpleName)
        {
            // The game assembly comes from BepInEx's Managed folder and is passed to the repair
            // delegate as its second argument.
            string gameAssemblyPath = Path.Combine(BepInEx.Paths.ManagedPath, GameAssemblyFileName);
            if (!File.Exists(gameAssemblyPath))
            {
                throw new FileNotFoundException("Game assembly not found.", gameAssemblyPath);
            }

            byte[] repaired;
            // The resolver is disposed with this block, after both assemblies and their output
            // have been handled.
            using (DefaultAssemblyResolver resolver = CreateResolver(Path.GetDirectoryName(originalPath)))
            {
                // The game assembly is read fully into memory and never written. The target is
                // read from the byte array instead, so neither file on disk is changed or kept
                // open.
                ReaderParameters gameParameters = new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    ReadingMode = ReadingMode.Immediate,
                    InMemory = true,
                    ReadSymbols = false,
                    ReadWrite = false
                };

                ReaderParameters targetParameters = new ReaderParameters
                {
                    AssemblyResolver = resolver,
                    ReadingMode = ReadingMode.Immediate,
                    ReadSymbols = false,
                    ReadWrite = false
                };

                using (AssemblyDefinition gameAssembly = AssemblyDefinition.ReadAssembly(gameAssemblyPath, gameParameters))
                using (MemoryStream originalStream = new MemoryStream(originalBytes, false))
                using (AssemblyDefinition targetAssembly = AssemblyDefinition.ReadAssembly(originalStream, targetParameters))
                {
                    // The name is captured before the repair so the check after it can detect a
                    // rename.
                    if (targetAssembly.Name == null || string.IsNullOrEmpty(targetAssembly.Name.Name))
                    {
                        throw new BadImageFormatException("Target assembly has no name.");
                    }

                    simpleName = targetAssembly.Name.Name;
                    // The repair delegate changes targetAssembly in place. Any exception it throws
                    // propagates to PrepareSupportedTarget, which reports it as the "building
                    // repaired image" stage.
                    repair(targetAssembly, gameAssembly);

                    if (targetAssembly.Name == null ||
                        !string.Equals(targetAssembly.Name.Name, simpleName, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Repair changed the assembly simple name; refusing.");
                    }

                    using (MemoryStream output = new MemoryStream())
                    {
                        // The result is written to memory. The disk is touched only later, through
                        // EnsureCacheFile.
                        targetAssembly.Write(output);
                        repaired = output.ToArray();
                    }
                }
            }

            if (repaired == null || repaired.Length == 0)
            {
                throw new InvalidOperationException("Repair produced an empty image.");
            }

            // Write-then-verify through an independent re-read of the written bytes.
            using (MemoryStream verifyStream = new MemoryStream(repaired, false))
            {
                // A deferred read of the output bytes, done without the resolver, checks that the
                // written image still parses and still has the same simple name.
                ReaderParameters verifyParameters = new ReaderParameters { ReadingMode = ReadingMode.Deferred, ReadSymbols = false };
                using (AssemblyDefinition verifyAssembly = AssemblyDefinition.ReadAssembly(verifyStream, verifyParameters))
                {
                    if (verifyAssembly.Name == null || !string.Equals(verifyAssembly.Name.Name, simpleName, StringComparison.Ordinal))
                    {
                        throw new BadImageFormatException("Repaired image failed metadata re-read verification.");
                    }
                }
            }

            return repaired;
        }

        /// <summary>
        /// The search order is: the original file's folder, Managed, the folders holding BepInEx
        /// and Harmony, the plugins folder, then every plugins subfolder.
        /// </summary>
        private static DefaultAssemblyResolver CreateResolver(string sourceDir)
        {
            DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
            // A case-insensitive set ensures each folder is added to the resolver only once.
            HashSet<string> added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddSearchDir(resolver, added, sourceDir);
            AddSearchDir(resolver, added, BepInEx.Paths.ManagedPath);

            // Failures getting the BepInEx or Harmony location are ignored; those folders are
            // simply not searched.
            try
            {
                AddSearchDir(resolver, added, Path.GetDirectoryName(typeof(BepInEx.Paths).Assembly.Location));
            }
            catch (Exception)
            {
            }

            try
            {
                AddSearchDir(resolver, added, Path.GetDirectoryName(typeof(Harmony).Assembly.Location));
            }
            catch (Exception)
            {
            }

            AddSearchDir(resolver, added, BepInEx.Paths.PluginPath);
            // Directory.GetDirectories builds its full list before returning. If it throws, no
            // plugin subfolders are added, and the resolver is still returned.
            try
            {
                if (!string.IsNullOrEmpty(BepInEx.Paths.PluginPath) && Directory.Exists(BepInEx.Paths.PluginPath))
                {
                    foreach (string subDir in Directory.GetDirectories(BepInEx.Paths.PluginPath, "*", SearchOption.AllDirectories))
                    {
                        AddSearchDir(resolver, added, subDir);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return resolver;
        }

        private static void AddSearchDir(DefaultAssemblyResolver resolver, HashSet<string> seen, string dir)
        {
            // Null, empty or missing folders are skipped instead of being handed to the resolver.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return;
            }

            if (seen.Add(dir))
            {
                resolver.AddSearchDirectory(dir);
            }
        }

        // Cache folder -> patcher version -> first 16 lowercase hex chars of the
        // verified original file's SHA256 -> bare file name.
        private static string GetCachePath(string sourceHash, string fileName)
        {
            // For example, this gives <CachePath>/ValheimThreeCompatibility/1.0.0/<first 16 hex
            // chars>/CreatureLevelControl.dll. Substring needs at least 16 characters, which the
            // 64-character output of Sha256Hex provides.
            string path = Path.Combine(Path.Combine(Path.Combine(Path.Combine(
                BepInEx.Paths.CachePath, CacheFolderName), PatcherVersion),
                sourceHash.Substring(0, 16)), fileName);
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Makes sure the cache file holds exactly the expected bytes. It reuses an identical file,
        /// otherwise it writes a temp file, verifies it and moves it into place, then checks the
        /// result once more.
        /// </summary>
        private static void EnsureCacheFile(string cachePath, byte[] expected)
        {
            string cacheDir = Path.GetDirectoryName(cachePath);
            Directory.CreateDirectory(cacheDir);

            // An existing file with identical bytes is reused without writing anything.
            if (FileMatches(cachePath, expected))
            {
                return;
            }

            // The temp file sits in the cache folder itself, so Replace and Move stay on one
            // volume. The GUID makes its name unique per call.
            string tempPath = Path.Combine(cacheDir, "t" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".tmp");
            try
            {
                // CreateNew fails if the name already exists. Flush(true) asks for the data to be
                // written through to disk before it is verified.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(expected, 0, expected.Length);
                    stream.Flush(true);
                }

                if (!FileMatches(tempPath, expected))
                {
                    throw new IOException("Temporary cache file failed verification: " + tempPath);
                }

                try
                {
                    if (File.Exists(cachePath))
                    {
                        // File.Replace needs an existing destination, so a fresh install uses Move
                        // instead.
                        File.Replace(tempPath, cachePath, null);
                    }
                    else
                    {
                        File.Move(tempPath, cachePath);
                    }
                }
                catch (Exception replaceException)
                {
                    // If the replace failed but the destination already holds the expected bytes,
                    // that is accepted as success.
                    if (FileMatches(cachePath, expected))
                    {
                        return;
                    }

                    // As a fallback, the stale destination is deleted and the temp file moved
                    // again. If this fails too, both error messages are reported.
                    try
                    {
                        if (File.Exists(cachePath))
                        {
                            File.Delete(cachePath);
                        }
                        File.Move(tempPath, cachePath);
                    }
                    catch (Exception moveException)
                    {
                        throw new IOException("Could not install cache file '" + cachePath + "': " +
                            replaceException.Message + " / fallback: " + moveException.Message, moveException);
                    }
                }
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only removes
                // leftovers from failed attempts.
                TryDelete(tempPath);
            }

            // The final read-back check is the one that counts, whatever route installed the file.
            if (!FileMatches(cachePath, expected))
            {
                throw new IOException("Cache file failed post-write verification: " + cachePath);
            }
        }

        /// <summary>
        /// Throws if any loaded assembly with the same simple name (ignoring case) was loaded from
        /// anywhere except cachePath. An assembly with no location counts as a conflict.
        /// </summary>
        private static void EnsureNoConflictingLoadedAssembly(string cachePath, string simpleName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string loadedName;
                try
                {
                    loadedName = assembly.GetName().Name;
                }
                catch (Exception)
                {
                    continue;
                }

                if (!string.Equals(loadedName, simpleName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string loadedLocation = SafeLocation(assembly);
                // For example, if the unrepaired CreatureLevelControl was already loaded from the
                // plugins folder, this throws instead of returning the cache path.
                if (loadedLocation == null || !PathsEqual(loadedLocation, cachePath))
                {
                    throw new InvalidOperationException("An assembly named '" + simpleName +
                        "' is already loaded from '" + (loadedLocation ?? "<no location>") +
                        "'; refusing to load a mixed or unpatched copy.");
                }
            }
        }

        /// <summary>
        /// Compares byte by byte. A missing file, a different length, or an IO or access error all
        /// count as a mismatch, which makes the caller write the file again.
        /// </summary>
        private static bool FileMatches(string path, byte[] expected)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                byte[] actual = File.ReadAllBytes(path);
                if (actual.Length != expected.Length)
                {
                    return false;
                }

                for (int i = 0; i < actual.Length; i++)
                {
                    if (actual[i] != expected[i])
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Best-effort cleanup. Any error is ignored, so the finally block in EnsureCacheFile never
        /// hides the original exception.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null for an empty Location, or if reading it throws. Callers show this as
        /// "&lt;no location&gt;" or treat it as a conflict.
        /// </summary>
        private static string SafeLocation(Assembly assembly)
        {
            try
            {
                string location = assembly.Location;
                return string.IsNullOrEmpty(location) ? null : location;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Both paths are made absolute and compared ignoring case. A failure returns false, which
        /// EnsureNoConflictingLoadedAssembly treats as a conflict.
        /// </summary>
        private static bool PathsEqual(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// BitConverter gives pairs like "AB-CD". Removing the dashes and lowering the case gives
        /// the 64-character form used for the catalog lookup and the cache folder.
        /// </summary>
        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Memo entry: where the repaired copy was written, and the simple name used for later
        /// conflict checks.
        /// </summary>
        private sealed class PreparedEntry
        {
            public string CachePath;
            public string SimpleName;
        }

        /// <summary>
        /// Only read or written inside PrepareSupportedTarget, and so always under SyncRoot. Keys
        /// are full paths compared ignoring case.
        /// </summary>
        private static readonly Dictionary<string, PreparedEntry> PreparedByOriginalPath =
            new Dictionary<string, PreparedEntry>(StringComparer.OrdinalIgnoreCase);
    }
}
