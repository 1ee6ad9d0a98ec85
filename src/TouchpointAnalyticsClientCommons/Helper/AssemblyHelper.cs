/*
 * Loads an assembly from a path only when it is strong-named with the same public key as the
 * assembly holding this helper; any other file gives null and is not loaded.
 */
using System;
using System.Linq;
using System.Reflection;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Helper
{
    public static class AssemblyHelper
    {
        /// <summary>Loads the assembly when it carries the service's own strong-name key; null otherwise.</summary>
        public static Assembly LoadHPSignedFrom(string path)
        {
            return HasServiceSignature(path) ? Assembly.LoadFrom(path) : null;
        }

        internal static bool HasServiceSignature(string path)
        {
            try
            {
                var key = AssemblyName.GetAssemblyName(path).GetPublicKey();
                var own = typeof(AssemblyHelper).Assembly.GetName().GetPublicKey();
                // A missing or empty key on either side is no match, so unsigned assemblies never
                // pass; a file that cannot be read or is not an assembly also counts as no match.
                return key != null && key.Length > 0 && own != null && key.SequenceEqual(own);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
