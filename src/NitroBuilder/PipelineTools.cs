/*
 * Finds the tools that the pipelines run and runs them. Configured reads one setting from the
 * environment; RequiredFile, ToolIn and Java turn settings into the full paths of files that must
 * exist, and Key joins fingerprint parts into the inputs text that Run.Publish hashes. The Execute
 * forms run one tool through PortableAndroid.ToolSession.Run, so each output line reaches the run's
 * log, a cancel of the run's token stops the tool and a non-zero exit throws. Actions turns a
 * failure into the text the user reads, in the chosen language.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NitroBuilder
{
    internal static class PipelineTools
    {
        /// <summary>
        /// The signing passwords that Apk.Build hands to the signer as env: references. Every other
        /// tool gets them blanked.
        /// </summary>
        private static readonly string[] Secrets = { "NITRO_BUILDER_STORE_PASSWORD", "NITRO_BUILDER_KEY_PASSWORD" };

        /// <summary>
        /// Returns null for a setting that is unset, empty or only white space.
        /// </summary>
        internal static string Configured(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        internal static string RequiredFile(string path, string label)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new LocalError("Fichier requis introuvable : " + label + ". Vérifiez le réglage ou l’installation.",
                    "Required file not found: " + label + ". Check the setting or the installation.");
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// Example: ToolIn("NITRO_BUILDER_BUILD_TOOLS", "lib/d8.jar") is the d8.jar under the folder
        /// that NITRO_BUILDER_BUILD_TOOLS names.
        /// </summary>
        internal static string ToolIn(string variable, string relative)
        {
            var folder = Configured(variable);
            return RequiredFile(folder == null ? null : Path.Combine(folder, relative), variable + " · " + relative);
        }

        internal static string Java() { return RequiredFile(Configured("NITRO_BUILDER_JAVA"), "NITRO_BUILDER_JAVA"); }

        internal static string Key(string[] parts) { return string.Join("|", parts); }

        internal static void Execute(string exe, string work, Run run, params string[] args) { Execute(exe, work, run, false, args); }

        /// <summary>
        /// secrets hands the signing passwords of this process on to the tool; without it they are
        /// blanked in the tool's environment.
        /// </summary>
        internal static void Execute(string exe, string work, Run run, bool secrets, params string[] args)
        {
            var environment = new Dictionary<string, string>();
            foreach (var name in Secrets) environment[name] = secrets ? Configured(name) ?? "" : "";
            ExecuteLocal(exe, work, run, environment, args);
        }

        /// <summary>
        /// Each line of the tool's output and error streams is logged, then handed to line when it
        /// is not null.
        /// </summary>
        internal static void ExecuteWorker(string exe, string work, Run run, Action<string> line, IDictionary<string, string> environment, params string[] args)
        {
            new PortableAndroid.ToolSession(run.Token, delegate (string text) { run.Log(text); if (line != null) line(text); }).Run(exe, work, environment, args);
        }

        internal static void ExecuteLocal(string exe, string work, Run run, IDictionary<string, string> environment, params string[] args)
        {
            ExecuteWorker(exe, work, run, null, environment, args);
        }
    }

    internal static class Actions
    {
        /// <summary>
        /// A LocalError gives its text in the chosen language; any other failure gives its own
        /// message. A failure in a static initializer, such as PortablePipelines choosing its cache
        /// root, is explained by the exception it wraps.
        /// </summary>
        internal static string Explain(Exception error, bool french)
        {
            while (error is TypeInitializationException && error.InnerException != null) error = error.InnerException;
            var local = error as LocalError;
            if (local != null) return french ? local.French : local.Message;
            return error.Message;
        }
    }
}
