/*
 * Loads inspector types from user-approved assembly files and returns both the live instances and
 * a report with an entry for each success or failure. LoadApproved requires a non-empty approved
 * hash for each path. LoadOneAssembly then keeps the file open while InspectorAssemblyVerifier
 * checks it against that hash, loads it, and rejects assemblies that lack a
 * RequiredVersionAttribute or require a version above MaxSupportedVersion. Each concrete
 * Inspector2 class that also implements a request or response inspector interface is instantiated,
 * and type enumeration falls back to the types that did load. A failure is reported for its
 * assembly or type and does not stop the remaining paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Fiddler.InspectorHost
{
    /// <summary>
    /// Loads the approved custom inspector assemblies. Always runs under .NET Framework 4.6.2.
    /// </summary>
    internal sealed class InspectorLoader
    {
        /// <summary>
        /// Receives diagnostic text about skipped or partially loaded assemblies. It is stored
        /// without a null check and called directly on those paths.
        /// </summary>
        private readonly Action<string> logNoisy;

        public InspectorLoader(Action<string> logNoisy)
        {
            this.logNoisy = logNoisy;
        }

        /// <summary>
        /// One instantiated inspector. Both flags are true for a class that implements both
        /// interfaces.
        /// </summary>
        internal sealed class LoadedInspector
        {
            public LoadedInspector(string assemblyPath, Type type, Inspector2 instance, int order,
                bool isRequestInspector, bool isResponseInspector)
            {
                AssemblyPath = assemblyPath;
                Type = type;
                Instance = instance;
                Order = order;
                IsRequestInspector = isRequestInspector;
                IsResponseInspector = isResponseInspector;
            }

            public string AssemblyPath { get; }
            public Type Type { get; }
            public Inspector2 Instance { get; }
            public int Order { get; }
            public bool IsRequestInspector { get; }
            public bool IsResponseInspector { get; }
        }

        /// <summary>
        /// Upper bound for each assembly's RequiredVersion in CompareVersions. An equal version
        /// passes and a higher one is skipped.
        /// </summary>
        private static readonly Version MaxSupportedVersion = new Version(6, 0, 20261, 7291);

        /// <summary>
        /// Loads only the user-approved assemblies, with their approved hashes.
        /// </summary>
        public (List<LoadedInspector> Loaded, List<Contracts.LoadedInspectorInfo> Report) LoadApproved(
            IEnumerable<string> approvedAssemblyPaths,
            IReadOnlyDictionary<string, string> approvedAssemblyHashes)
        {
            // Passed down to LoadOneAssembly and only ever appended to. Entries added before a
            // later step fails stay in both lists.
            var loaded = new List<LoadedInspector>();
            var report = new List<Contracts.LoadedInspectorInfo>();

            foreach (string path in approvedAssemblyPaths)
            {
                try
                {
                    string expectedHash;
                    // A null dictionary, a path missing from it, or an empty hash all block
                    // loading. The lookup uses the dictionary's own key comparer.
                    if (approvedAssemblyHashes == null || !approvedAssemblyHashes.TryGetValue(path, out expectedHash)
                        || string.IsNullOrEmpty(expectedHash))
                    {
                        throw new InvalidOperationException(
                            "Assembly has no approved SHA-256 hash; renewed approval is required.");
                    }

                    LoadOneAssembly(path, expectedHash, loaded, report);
                }
                catch (Exception e)
                {
                    // An exception from hashing, verification, loading or the attribute checks
                    // becomes one report entry for the path, and the loop moves on.
                    report.Add(new Contracts.LoadedInspectorInfo
                    {
                        AssemblyPath = path,
                        LoadError = "Failed to load assembly: " + e.Message
                    });
                }
            }

            return (loaded, report);
        }

        /// <summary>
        /// <see cref="Assembly.GetExportedTypes"/> throws if any type declared in the assembly references one this
        /// host cannot resolve. Rather than dropping the whole assembly, fall back to the types that did load, so
        /// one inspector with a missing dependency cannot hide every inspector shipped alongside it.
        /// </summary>
        private IEnumerable<Type> GetLoadableExportedTypes(Assembly assembly, string path, List<Contracts.LoadedInspectorInfo> report)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return ReportPartialLoadFailure(e, path, report);
            }
            catch (TypeLoadException e)
            {
                // Fall back to enumerating all types, which reports failures per type.
                report.Add(new Contracts.LoadedInspectorInfo
                {
                    AssemblyPath = path,
                    LoadError = "Could not enumerate exported types (falling back to all types): " + e.Message
                });
                try
                {
                    // GetTypes lists every type in the assembly. The IsPublic filter keeps only
                    // public top-level types.
                    return assembly.GetTypes().Where(t => t.IsPublic);
                }
                catch (ReflectionTypeLoadException ex)
                {
                    return ReportPartialLoadFailure(ex, path, report);
                }
            }
        }

        private IEnumerable<Type> ReportPartialLoadFailure(ReflectionTypeLoadException ex, string path, List<Contracts.LoadedInspectorInfo> report)
        {
            // LoaderExceptions can contain null entries. Each non-null entry becomes its own
            // report entry, so one assembly can produce several.
            foreach (Exception loaderException in ex.LoaderExceptions)
            {
                if (loaderException != null)
                {
                    report.Add(new Contracts.LoadedInspectorInfo
                    {
                        AssemblyPath = path,
                        LoadError = "One or more types in this assembly could not be loaded: " + loaderException.Message
                    });
                }
            }

            logNoisy(path + " declares one or more types this host cannot resolve; continuing with the types that did load.");
            // The Types array holds null for each type that failed to load, so those slots are
            // filtered out.
            return ex.Types.Where(t => t != null);
        }

        private void LoadOneAssembly(string path, string expectedHash, List<LoadedInspector> loaded,
            List<Contracts.LoadedInspectorInfo> report)
        {
            // The file stays open without write sharing while it is verified and loaded.
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Runs on the already open stream before the assembly is loaded. An exception here
                // ends this path in LoadApproved's catch.
                InspectorAssemblyVerifier.Verify(stream, expectedHash);

                // UnsafeLoadFrom loads from the path without the zone checks that LoadFrom applies
                // to downloaded files.
                Assembly assembly = Assembly.UnsafeLoadFrom(path);

                // The attribute is looked up without inheritance. If it is absent, the assembly
                // gets one report entry and no types are examined.
                if (!assembly.IsDefined(typeof(RequiredVersionAttribute), inherit: false))
                {
                    logNoisy("Assembly " + path + " did not declare a RequiredVersionAttribute; skipping (matches Classic).");
                    report.Add(new Contracts.LoadedInspectorInfo
                    {
                        AssemblyPath = path,
                        LoadError = "Assembly does not declare a RequiredVersionAttribute and cannot be loaded."
                    });
                    return;
                }

                RequiredVersionAttribute attribute =
                    (RequiredVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(RequiredVersionAttribute));

                // Skip assemblies that require a newer Fiddler than this host supports.
                if (CompareVersions(attribute.RequiredVersion, MaxSupportedVersion) > 0)
                {
                    logNoisy($"Assembly {path} requires Fiddler v{attribute.RequiredVersion} or later " +
                        $"(host supports up to v{MaxSupportedVersion}); skipping.");
                    report.Add(new Contracts.LoadedInspectorInfo
                    {
                        AssemblyPath = path,
                        LoadError = $"Assembly requires Fiddler v{attribute.RequiredVersion} or later, " +
                            $"which is newer than this host supports (v{MaxSupportedVersion})."
                    });
                    return;
                }

                foreach (Type type in GetLoadableExportedTypes(assembly, path, report))
                {
                    // Skips abstract types, interfaces, value types and anything not assignable to
                    // Inspector2 before any instantiation.
                    if (type.IsAbstract || !type.IsClass || !typeof(Inspector2).IsAssignableFrom(type))
                    {
                        continue;
                    }

                    try
                    {
                        // Requires a public parameterless constructor. A missing or throwing
                        // constructor is reported for this type only.
                        Inspector2 instance = (Inspector2)Activator.CreateInstance(type);

                        bool isRequest = instance is IRequestInspector2;
                        bool isResponse = instance is IResponseInspector2;
                        // Instances that implement neither interface are dropped without a report
                        // entry.
                        if (!isRequest && !isResponse)
                        {
                            continue;
                        }

                        // GetOrder is read once and stored. The host window sorts its tabs by this
                        // value.
                        int order = instance.GetOrder();
                        loaded.Add(new LoadedInspector(path, type, instance, order, isRequest, isResponse));
                        report.Add(new Contracts.LoadedInspectorInfo
                        {
                            AssemblyPath = path,
                            TypeName = type.FullName ?? type.Name,
                            DisplayName = type.Name,
                            Order = order,
                            IsRequestInspector = isRequest,
                            IsResponseInspector = isResponse
                        });
                    }
                    catch (Exception e)
                    {
                        report.Add(new Contracts.LoadedInspectorInfo
                        {
                            AssemblyPath = path,
                            TypeName = type.FullName ?? type.Name,
                            LoadError = "Failed to instantiate " + type.Name + ": " + e.Message
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Compares dotted Fiddler version numbers. Returns 0 when equal, negative when
        /// <paramref name="requiredVersion"/> is older than <paramref name="verTest"/>, and positive when it is
        /// newer or cannot be parsed.
        /// </summary>
        private static int CompareVersions(string requiredVersion, Version verTest)
        {
            // Example against 6.0.20261.7291: "5.0.20204.45117" returns -4 at the major check,
            // "6.0.20261.7291" returns 0, and "6.1" has two parts and returns 5.
            var parts = requiredVersion.Split(new[] { '.' });
            if (parts.Length != 4)
            {
                // Any part count other than four counts as newer, so the assembly is skipped. An
                // empty string splits into one part and lands here too.
                return 5;
            }

            int major, minor, build, revision;
            if (!int.TryParse(parts[0], out major)
                || !int.TryParse(parts[1], out minor)
                || !int.TryParse(parts[2], out build)
                || !int.TryParse(parts[3], out revision))
            {
                // A non-numeric or out-of-range part also counts as newer.
                return 6;
            }

            // Fields are compared from most to least significant. The magnitude only tells which
            // field differed, and the caller uses just the sign.
            if (major > verTest.Major)
            {
                return 4;
            }

            if (verTest.Major > major)
            {
                return -4;
            }

            if (minor > verTest.Minor)
            {
                return 3;
            }

            if (verTest.Minor > minor)
            {
                return -3;
            }

            if (build > verTest.Build)
            {
                return 2;
            }

            if (verTest.Build > build)
            {
                return -2;
            }

            if (revision > verTest.Revision)
            {
                return 1;
            }

            if (verTest.Revision > revision)
            {
                return -1;
            }

            return 0;
        }
    }
}
