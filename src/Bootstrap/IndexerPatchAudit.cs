using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Branedor.Sulfur.ContentLib.Bootstrap
{
    /// <summary>
    /// Checks the Harmony patches on the library's indexer methods: a pure classification
    /// over plain (kind, owner) pairs, and a thin adapter that reads them from Harmony.
    ///
    /// The library's own patches are ignored. Another owner's prefix is reported as a
    /// warning (except the custom item framework's); any other kind of patch by another
    /// owner is reported as an error, since it can override the library's result.
    /// </summary>
    internal static class IndexerPatchAudit
    {
        /// <summary>
        /// Pure over plain strings, so it can be exercised without Harmony. The library's own
        /// patches are skipped here; their presence is checked in Audit.
        /// </summary>
        internal static void Classify(
            string method,
            IEnumerable<KeyValuePair<string, string>> kindAndOwner,
            List<string> errors,
            List<string> warnings)
        {
            foreach (KeyValuePair<string, string> kindOwner in kindAndOwner)
            {
                string kind = kindOwner.Key;
                string owner = kindOwner.Value;
                if (owner == ContentLibPlugin.PluginGuid)
                {
                    continue;
                }

                if (kind == "prefix")
                {
                    // A prefix from this owner is expected and is not reported.
                    if (owner != KnownMods.CustomItemFrameworkHarmonyId)
                    {
                        warnings.Add(
                            $"'{owner}' has a prefix on {method}; inside the library's range its result is replaced by the library's");
                    }
                }
                else
                {
                    // Every non-prefix kind from another owner is an error, whatever its owner.
                    errors.Add($"'{owner}' has a {kind} on {method}, which can override the library's result");
                }
            }
        }

        /// <summary>Adapter: read the patches off a patched member and classify them.</summary>
        internal static void Audit(MethodBase method, string name, List<string> errors, List<string> warnings)
        {
            HarmonyLib.Patches patches = Harmony.GetPatchInfo(method);
            // No patch info means not even the library's own prefix is applied.
            if (patches == null)
            {
                errors.Add($"{name} carries no Harmony patch at all; the library's indexer prefix is missing");
                return;
            }

            var kindAndOwner = new List<KeyValuePair<string, string>>();
            Add(kindAndOwner, "prefix", patches.Prefixes);
            Add(kindAndOwner, "postfix", patches.Postfixes);
            Add(kindAndOwner, "transpiler", patches.Transpilers);
            Add(kindAndOwner, "finalizer", patches.Finalizers);

            // Checked separately, because Classify skips the library's own entries and cannot
            // notice their absence.
            bool prefixFound = false;
            foreach (Patch prefix in patches.Prefixes)
            {
                prefixFound |= prefix.owner == ContentLibPlugin.PluginGuid;
            }

            if (!prefixFound)
            {
                errors.Add($"the library's prefix on {name} is missing");
            }

            Classify(name, kindAndOwner, errors, warnings);
        }

        private static void Add(List<KeyValuePair<string, string>> patches, string kind, IEnumerable<Patch> list)
        {
            if (list == null)
            {
                return;
            }

            foreach (Patch patch in list)
            {
                patches.Add(new KeyValuePair<string, string>(kind, patch.owner));
            }
        }
    }
}
