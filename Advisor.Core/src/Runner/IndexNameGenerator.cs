/*
 * Works out the name the configured naming script expects for an index, and previews a script
 * against sample indexes. The script choice and any custom script text are read from profile
 * settings on every call. IndexNamingPolicy parses the script and runs it against facts taken from
 * the index. A script that fails to parse falls back to the blank script, and a failed generation
 * is logged and yields null, so callers get a name or null rather than an exception. One shared
 * instance is created lazily.
 */
using Alvavan.Shared.Estate.Resources;
using Advisor.Core.SettingManager;
using Alvavan.Shared.Logging;
using Alvavan.Shared.Utility.IndexNaming;
using Alvavan.Shared.Utility.Scripting;
using System;
using System.Collections.Generic;
using System.Drawing;
using Index = Alvavan.Shared.Estate.Resources.Index;

namespace Advisor.Core.Runner
{
    public class IndexNameGenerator
    {
        /// <summary>
        /// Guards creation of the shared instance.
        /// </summary>
        private static readonly object InstanceLock = new();
        private static IndexNameGenerator? instance;
        public const string DESCRIPTION_PLACEHOLDER = "<description>";

        public const string DEFAULT_1 = "IndexNameDefault1";
        public const string DEFAULT_2 = "IndexNameDefault2";
        public const string CUSTOM = "custom";
        public const string BLANK = "blank";

        /// <summary>
        /// The unlocked read serves calls once the instance exists. The ??= inside the lock ensures
        /// only one instance is created when the first calls race.
        /// </summary>
        public static IndexNameGenerator Instance(ISettingManager profileManager)
        {
            if (instance != null)
            {
                return instance;
            }

            lock (InstanceLock)
            {
                return instance ??= new IndexNameGenerator();
            }
        }

        private IndexNameGenerator()
        {
        }

        /// <summary>
        /// Only the CUSTOM selection reads the user's script text from settings. Other selections
        /// pass null, and IndexNamingPolicy resolves the script from the selection alone. A null
        /// result becomes an empty string.
        /// </summary>
        public static string GetScript(string? selectedScript, ISettingManager profileManager)
        {
            var customScript = selectedScript == CUSTOM ? profileManager.GetProfileSetting("AdviseIndexNameCustomScript2") : null;
            return IndexNamingPolicy.GetScript(selectedScript, customScript) ?? string.Empty;
        }

        /// <summary>
        /// Settings are read and the script parsed on every call, with no caching, so a changed
        /// selection applies to the next name generated. A script that fails to parse is logged in
        /// full and replaced by the blank script's program.
        /// </summary>
        private static SyntaxTreeProgram GetProgram(ISettingManager profileManager)
        {
            var script = GetScript(profileManager.GetProfileSetting("AdviseIndexNameChecking2"), profileManager);
            try
            {
                return IndexNamingPolicy.GetProgram(script);
            }
            catch (Exception ex)
            {
                SharedLogger.LogError("Error parsing script:");
                SharedLogger.LogError(script);
                SharedLogger.LogException(ex);

                return IndexNamingPolicy.GetProgram(IndexNamingPolicy.BlankScript);
            }
        }

        public static SyntaxTreeProgram ParseScript(string script)
        {
            return IndexNamingPolicy.ParseScript(script);
        }

        /// <summary>
        /// Returns null when no program is available or when generation fails.
        /// </summary>
        public string? GenerateExpectedName(Index index, ISettingManager profileManager)
        {
            var program = GetProgram(profileManager);
            if (program == null) return null;

            return GenerateExpectedName(program, index);
        }

        /// <summary>
        /// Any exception from the naming policy is logged along with the raw script and turned into
        /// null.
        /// </summary>
        private static string? GenerateExpectedName(SyntaxTreeProgram script, Index index)
        {
            try
            {
                return GenerateExpectedNameThrowingException(script, index);
            }
            catch (Exception ex)
            {
                SharedLogger.LogError("Error generating index name from script:");
                SharedLogger.LogError(script.RawScript);
                SharedLogger.LogException(ex);

                return null;
            }
        }

        private static string? GenerateExpectedNameThrowingException(SyntaxTreeProgram script, Index index)
        {
            return IndexNamingPolicy.GenerateName(script, FactsFor(index));
        }

        /// <summary>
        /// Maps index metadata to naming facts. A null table name or column name becomes an empty
        /// string. Each index type sets its own flag, so a columnstore index is not reported as
        /// clustered.
        /// </summary>
        private static IndexNamingFacts FactsFor(Index index)
        {
            return new IndexNamingFacts
            {
                TableName = index.TableName ?? string.Empty,
                IsPrimaryKey = index.IsPrimaryKey,
                IsClusteredIndex = index.Type == Index.Types.Clustered,
                IsColumnstoreIndex = index.Type == Index.Types.Columnstore,
                IsNonClusteredColumnStoreIndex = index.Type == Index.Types.NonClusteredColumnstore,
                IsUniqueIndex = index.IsUnique,
                IsUniqueConstraint = index.IsUniqueConstraint,
                IndexedColumns = GetIndexColNames(index),
                IncludedColumns = index.IncludedColumns,
            };
        }

        private static List<string> GetIndexColNames(Index index)
        {
            List<string> cols = new();
            foreach (Alvavan.Shared.Models.IndexedColumn col in index.Columns)
            {
                cols.Add(col.Name ?? string.Empty);
            }
            return cols;
        }

        public static string GetDefaultScript1()
        {
            return IndexNamingPolicy.DefaultScript1;
        }

        public static string GetDefaultScript2()
        {
            return IndexNamingPolicy.DefaultScript2;
        }

        public static string GetBlankScript()
        {
            return IndexNamingPolicy.BlankScript;
        }

        /// <summary>
        /// Reports results through the callback as coloured text segments. A parse error sends a
        /// dark red header and the message, logs details only in debug mode, and stops. Otherwise
        /// each sample index gets its name, then either the generated name tab-indented in green or
        /// a dark red failure or exception message, then an empty separator segment. One sample
        /// failing does not stop the others.
        /// </summary>
        public static void ValidateAndPreviewIndex(string scriptStr, Action<string, Color> callback, ISettingManager profileManager)
        {
            SyntaxTreeProgram? script = null;
            try
            {
                script = IndexNamingPolicy.ParseScript(scriptStr);
            }
            catch (Exception ex)
            {
                string error = ex.Message;
                callback("Parsing error:", Color.DarkRed);
                callback(error, Color.Black);
                if (profileManager.IsDebug())
                {
                    SharedLogger.LogDebug("Error parsing script:");
                    SharedLogger.LogDebug(scriptStr);
                    SharedLogger.LogException(ex);
                }
                return;
            }

            foreach ((string sampleName, IndexNamingFacts facts) in IndexNamingPolicy.SampleIndexes())
            {
                callback(sampleName + ": ", Color.Black);
                try
                {
                    string? name = IndexNamingPolicy.GenerateName(script, facts);
                    if (name == null)
                    {
                        callback("\tFailed to generate index name", Color.DarkRed);
                    }
                    else
                    {
                        callback("\t" + name, Color.ForestGreen);
                    }
                }
                catch (Exception ex2)
                {
                    callback("\t" + ex2.Message, Color.DarkRed);
                    if (profileManager.IsDebug())
                    {
                        SharedLogger.LogDebug("Error generating index name from script:");
                        SharedLogger.LogDebug(script.RawScript);
                        SharedLogger.LogException(ex2);
                    }
                }
                callback(string.Empty, Color.Black);
            }
        }
    }
}
