/*
 * Starts the host process with no usable --pipe value and expects exit code 2 and an error on
 * standard error.
 */
using System.Diagnostics;
using Xunit;

namespace InspectorHostTests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("--parent-pid 1 --pipe")]
        public void WithoutAPipeNameTheHostExitsWithTwo(string arguments)
        {
            using (Process host = HostProcess.Start(arguments))
            {
                // Standard error is read to the end before the wait, so a full error pipe cannot
                // stall the child.
                string error = host.StandardError.ReadToEnd();
                Assert.True(host.WaitForExit(30000));
                Assert.True(2 == host.ExitCode, error);
                Assert.Contains("missing required --pipe", error);
            }
        }
    }
}
