/*
 * Feeds the plug-in loader four assemblies, each meant to hit a different check, and expects only
 * the sample plug-in's inspectors to load. Approved hashes are computed from the real files, and
 * then one is overwritten. LoadApproved returns the loaded inspectors together with a report that
 * carries a load error for each path. The Collection attribute places the class in a named xUnit
 * collection, so it never runs in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fiddler;
using Fiddler.InspectorHost;
using Fiddler.InspectorHost.Contracts;
using Xunit;

// Makes this assembly a plug-in that asks for a newer host than there is.
[assembly: RequiredVersion("99.0.0.0")]

namespace InspectorHostTests
{
    [Collection(HostWindowCollection.Name)]
    public class InspectorLoaderTests
    {
        /// <summary>
        /// Resolves a file that was built next to the test binaries.
        /// </summary>
        private static string Built(string fileName) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);

        [Fact]
        public void RefusesMismatchedHashesMissingAttributesAndTooNewVersionsButLoadsTheRest()
        {
            string api = Built("InspectorApi.dll");
            string tooNew = Built("InspectorHostTests.dll");
            var logged = new List<string>();
            var paths = new[] { api, tooNew, HostProcess.SamplePlugin, Built("FiddlerInspectorHostContracts.dll") };
            var hashes = paths.ToDictionary(path => path, HostProcess.Sha256);
            // Overwrites the approved hash of the contracts assembly so that it no longer matches
            // the file, which trips the loader's hash check.
            hashes[paths[3]] = new string('0', 64);

            var (loaded, report) = new InspectorLoader(logged.Add).LoadApproved(paths, hashes);

            Assert.Equal(3, loaded.Count);
            Assert.All(loaded, inspector => Assert.Equal(HostProcess.SamplePlugin, inspector.AssemblyPath));
            // All three loaded inspectors come from the sample plug-in, with orders 0, 0 and 10.
            Assert.Equal(new[] { 0, 0, 10 }, loaded.Select(inspector => inspector.Order).OrderBy(order => order));
            string ErrorFor(string path) => report.Single(info => info.AssemblyPath == path).LoadError;
            Assert.Equal("Assembly does not declare a RequiredVersionAttribute and cannot be loaded.", ErrorFor(api));
            Assert.StartsWith("Assembly requires Fiddler v99.0.0.0 or later", ErrorFor(tooNew));
            Assert.Contains("no longer match the approved SHA-256 hash", ErrorFor(paths[3]));
            // The log callback receives two messages for this set of inputs.
            Assert.Equal(2, logged.Count);
        }
    }
}
