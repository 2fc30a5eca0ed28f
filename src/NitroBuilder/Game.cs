/*
 * Checks that a chosen IPA is the one supported input, then runs a Python worker script that turns
 * it into a signed Android package and publishes the result next to a receipt. Build checks the
 * extension and SHA-256, finds the recipe and worker files, and keeps the pipeline environment
 * from PrepareGame open for the whole run. RunWorker gives each run its own scratch directory,
 * maps the worker's PHASE lines to localized progress steps, and copies and verifies the two
 * outputs into the published directory. Progress runs from step 0 (before checks) through 1–6
 * (from the worker) to 7 (after publishing).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NitroBuilder;

static class Game {
  /// <summary>
  /// French and English are parallel arrays, so both need the same order and count; Report indexes
  /// them by phase and takes English.Length - 1, which is 7, as the last step.
  /// </summary>
  static readonly string[] French = { "Vérification de l’IPA", "Vérification des sources et des outils", "Export Ghidra du P-code", "Traduction vers LLVM et contrôle AOT", "Compilation ARM64", "Compilation et liaison du runtime", "Compilation du launcher et signature", "APK et empreintes vérifiés" };
  static readonly string[] English = { "Checking the IPA", "Checking sources and tools", "Exporting Ghidra P-code", "Lowering to LLVM and checking AOT", "Compiling ARM64", "Compiling and linking the runtime", "Compiling launcher and signing APK", "APK and hashes verified" };
  internal static string Build(string ipa, string destination, Run run, bool isolated = false) {
    Report(0, run);
    var source = Path.GetFullPath(ipa);
    if (!Path.GetExtension(source).Equals(".ipa", StringComparison.OrdinalIgnoreCase)) throw new LocalError("Sélectionnez l’IPA 1.0.5.", "Select the 1.0.5 IPA.");
    var sourceHash = run.HashFile(source); run.Log("IPA SHA-256 " + sourceHash);
    if (sourceHash != Run.IpaSha) throw new LocalError("Cette IPA ne correspond pas à la copie 1.0.5 prise en charge.", "This IPA differs from the supported 1.0.5 input.");
    string recipe = PipelineTools.RequiredFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native-kit", "recipe.json"), "NITRO_BUILDER_AUTHORIZED_RECIPE");
    string worker = PipelineTools.RequiredFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native-kit", "worker", "WindowsGameBuild20.py"), "GameBuild.py");
    IDictionary<string, string> environment;
    // The object from PrepareGame is disposed whether RunWorker returns or throws, and the
    // checkpoint path is added to the environment before the worker starts.
    using (PortablePipelines.PrepareGame(run, isolated, out environment)) {
      environment["NITRO_BUILDER_CHECKPOINTS"] = Path.Combine(PortablePipelines.CacheRoot, "cp");
      return RunWorker(source, sourceHash, destination, recipe, worker, environment, run);
    }
  }
  static string RunWorker(string source, string hash, string destination, string recipe, string worker, IDictionary<string, string> environment, Run run) {
    string python = environment["NITRO_BUILDER_PYTHON"]; string builderPath = Assembly.GetExecutingAssembly().Location;
    string parent = Path.GetFullPath(destination); Directory.CreateDirectory(parent); Run.RequireRegular(parent);
    // Each run gets a new GUID: its first 12 hex characters name the scratch directory, and the
    // full 32 go into the publish key.
    string token = Guid.NewGuid().ToString("N"); string work = Path.Combine(PortablePipelines.CacheRoot, "w", token.Substring(0, 12)); Directory.CreateDirectory(work);
    string outputDirectory;
    try {
      string result = Path.Combine(work, "result");
      PipelineTools.ExecuteWorker(python, work, run, line => {
        // The \A and \z anchors make only a whole line such as "PHASE\t3" match, which reports
        // "Lowering to LLVM and checking AOT"; any other worker output is ignored.
        var match = System.Text.RegularExpressions.Regex.Match(line, "\\APHASE\\t([1-6])\\z");
        // An OperationCanceledException raised by Report is swallowed here, so it is not thrown
        // out of the output callback.
        if (match.Success) try { Report(int.Parse(match.Groups[1].Value), run); } catch (OperationCanceledException) { }
      }, environment, "-X", "utf8", "-I", "-B", worker, recipe, source, result, "--builder", builderPath);
      // The publish key joins the input hash and the run token, and only the APK and the receipt
      // are copied into the stage.
      outputDirectory = run.Publish(parent, "android-apk", hash + "|" + token, stage => {
        foreach (var file in new[] { "NitroKart2-Android.apk", "native-receipt.json" }) CopyResult(Path.Combine(result, file), Path.Combine(stage, file), run);
      });
    } finally {
      // Deletion is retried only on IOException, up to ten attempts 150 ms apart; after the tenth
      // failure the path is logged and the directory stays.
      for (int attempt = 0; Directory.Exists(work); attempt++) try { Directory.Delete(work, true); break; } catch (IOException error) { if (attempt >= 9) { run.Log("Private temporary files could not be removed: " + work + " | " + error.Message); break; } System.Threading.Thread.Sleep(150); }
    }
    // Step 7 is reported only after publishing succeeds.
    Report(7, run); return Path.Combine(outputDirectory, "NitroKart2-Android.apk");
  }
  /// <summary>
  /// Copying with overwrite false throws if the target exists, and comparing the hashes of both
  /// files catches a copy that differs.
  /// </summary>
  internal static void CopyResult(string original, string copy, Run run) { File.Copy(original, copy, false); if (run.HashFile(original) != run.HashFile(copy)) throw new IOException("Output copy verification failed: " + Path.GetFileName(original)); }
  static void Report(int phase, Run run) => run.Step(phase, English.Length - 1, French[phase], English[phase], false);
}
