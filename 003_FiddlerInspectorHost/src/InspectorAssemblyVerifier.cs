/*
 * Hashes the stream from its current position to the end with SHA-256, renders the hash as
 * uppercase hex without dashes, and throws InvalidOperationException unless it matches the
 * expected hash, ignoring case.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Fiddler.InspectorHost
{
    internal static class InspectorAssemblyVerifier
    {
        public static void Verify(Stream stream, string expectedHash)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                string actual = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
                // A null expectedHash never matches, so it also throws.
                if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Assembly contents no longer match the approved SHA-256 hash; renewed approval is required.");
                }
            }
        }
    }
}
