/*
 * Holds the library's shared process-wide state: declarations, the sealed signal, the text store,
 * the published recipes and content tables, and the fault flag. PublishRecipes and PublishTables
 * replace the recipes and tables whole, and once Fault has run, PublishTables no longer replaces
 * Tables, so readers keep whatever was published before, or null.
 */
using System;
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using Branedor.Sulfur.ContentLib.Registry;
using Branedor.Sulfur.ContentLib.Texts;

namespace Branedor.Sulfur.ContentLib
{
    internal static class LibraryState
    {
        internal static ContentTables Tables { get; private set; }

        /// <summary>
        /// The published recipe set; empty until PublishRecipes runs.
        /// </summary>
        internal static IReadOnlyDictionary<string, RecipeData> Recipes { get; private set; }
            = new Dictionary<string, RecipeData>();

        internal static HashSet<string> RecipesKnownFromStart { get; private set; }
            = new HashSet<string>(StringComparer.Ordinal);

        internal static readonly DeclarationSet Declarations = new DeclarationSet();

        internal static readonly OnceSignal SealedSignal = new OnceSignal(
            ex => LibraryLog.Source.LogError("A ContentManifest.Sealed handler threw: " + ex));

        internal static readonly TextStore Texts = new TextStore();

        internal static bool IsFaulted { get; private set; }

        internal static string FaultReason { get; private set; }

        internal static void PublishRecipes(Dictionary<string, RecipeData> recipes,
            HashSet<string> knownFromStart)
        {
            Recipes = recipes;
            RecipesKnownFromStart = knownFromStart;
        }

        internal static void PublishTables(ContentTables tables)
        {
            // After a fault, any later publish is dropped, so ContentManifest lookups see null if
            // nothing was published before the fault.
            if (IsFaulted)
                return;
            Tables = tables;
        }

        internal static void Fault(string reason)
        {
            // Only the first reason is kept in FaultReason; later faults are logged and change
            // nothing else.
            if (IsFaulted)
            {
                LibraryLog.Source.LogError("Further integrity fault: " + reason);
                return;
            }
            IsFaulted = true;
            FaultReason = reason;
            LibraryLog.Source.LogError(
                "INTEGRITY FAULT: " + reason + ". Saves that contain library items will not be written this session, " +
                "so nothing on disk is changed.");
        }
    }
}
