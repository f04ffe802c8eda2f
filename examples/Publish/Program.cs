/*
 * Reads a signing key and signs a scheme folder, taking five arguments in order: schemeDir,
 * packagesDir, brand, site and key. It prints the summary and returns 0, or prints the error to
 * stderr and returns 1.
 */
using System;
using implement.Security;

namespace Publish
{
    /// <summary>
    /// Signs a scheme folder after make_patch: Publish schemeDir packagesDir brand site key
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: Publish schemeDir packagesDir brand site key");
                return 1;
            }

            string keyJson;
            string summary;
            string error;
            // The || short-circuits, so TrySign runs only after the key is read, and error holds
            // the message of whichever step failed. The current Unix time in seconds is passed as
            // the signing time.
            if (!SchemePublisher.TryReadKey(args[4], out keyJson, out error) ||
                !SchemePublisher.TrySign(args[0], args[1], args[2], args[3], keyJson,
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out summary, out error))
            {
                Console.Error.WriteLine(error);
                return 1;
            }

            Console.WriteLine(summary);
            return 0;
        }
    }
}
