/*
 * One test a job of NitroBuilder.exe, each started the way a user starts it (no arguments,
 * --ui-smoke, --cli …); the window's build button is driven on the form itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NitroBuilder.Tests
{
    /// <summary>
    /// Exported below is a Lazy shared with RuleTests, so one export-ranges run serves every test
    /// that reads the P-code it produced, and its digests become the expected values in the other
    /// profiles.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void WindowStartsAndStaysOpen()
        {
            using (var window = Support.Start())
            {
                // The window must still be running after four seconds. It is then killed, because
                // nothing else here would close it.
                Thread.Sleep(4000);
                Assert.False(window.HasExited);
                window.Kill();
            }
        }

        [Fact]
        public void WindowBuildButtonReportsEachFailure()
        {
            // The .txt file fails on its name, and the three-byte .ipa has the right extension but
            // not the contents of the supported IPA, so each click hits a different check.
            var folder = Support.Temp();
            var text = Support.Save(folder, "game.txt", new byte[] { 1 });
            var fake = Support.Save(folder, "game.ipa", new byte[] { 1, 2, 3 });
            Exception failure = null;
            var thread = new Thread(delegate ()
            {
                try
                {
                    // The culture is set on this thread before the form is built, because every
                    // status and log text asserted below is in English.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                    using (var form = new MainForm())
                    {
                        form.Show();
                        // Reads a private instance field of the form through reflection. GetField
                        // returns null for an unknown name, so renaming one of these fields makes
                        // the test fail with a NullReferenceException.
                        T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                        string Click(string ipa, string destination)
                        {
                            Field<TextBox>("ipa").Text = ipa; Field<TextBox>("destination").Text = destination;
                            Field<Button>("apk").PerformClick();
                            // Pumps the message loop so the click's work and status updates can
                            // run on this thread. The loop stops once the status has left
                            // Preparing and the button is enabled again, or after 300 × 50 ms = 15
                            // s.
                            for (int i = 0; i < 300 && (Field<Label>("status").Text == "Preparing" || !Field<Button>("apk").Enabled); i++) { Application.DoEvents(); Thread.Sleep(50); }
                            return Field<Label>("status").Text;
                        }
                        // An empty IPA path puts the prompt in the status itself. The failures
                        // below show Failed instead and leave their reason in the log box.
                        Assert.Equal("Select the 1.0.5 IPA.", Click("", folder));
                        Assert.Equal("Failed", Click(text, Path.Combine(folder, "text")));
                        Assert.Contains("Select the 1.0.5 IPA.", Field<RichTextBox>("log").Text);
                        // The reason for refusing the fake IPA reaches both the window's log and
                        // one NitroBuilder-*.log file in the destination folder; Single fails on
                        // zero files or on more than one.
                        Assert.Equal("Failed", Click(fake, Path.Combine(folder, "out")));
                        Assert.Contains("This IPA differs from the supported 1.0.5 input.", Field<RichTextBox>("log").Text);
                        Assert.Contains("This IPA differs from the supported 1.0.5 input.", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "out"), "NitroBuilder-*.log").Single()));
                    }
                }
                catch (Exception error) { failure = error; }
            });
            // The form needs an STA thread. A failure on that thread is kept and rethrown as the
            // inner exception here, since otherwise xUnit would never see it.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
            if (failure != null) throw new Exception("On the window's thread", failure);
        }

        [Fact]
        public void UiSmokeWritesThreeScreenshots()
        {
            var result = Path.Combine(Support.Temp(), "out.png");
            Assert.Equal(0, Support.Wait(Support.Start("--ui-smoke", result)));
            // The screenshot names come from the result path: the given file plus .en and .busy
            // variants in the same folder, and each must be non-empty.
            foreach (var name in new[] { "out.png", "out.en.png", "out.busy.png" }) Assert.True(new FileInfo(Path.Combine(Path.GetDirectoryName(result), name)).Length > 0, name);
        }

        [Fact]
        public void ValidateIpaRefusesAnotherFile()
        {
            var fake = Support.Save(Support.Temp(), "game.ipa", new byte[] { 1, 2, 3 });
            var (code, log) = Support.Cli("validate-ipa", fake);
            // A refused IPA exits with 1. An extra operand exits with 64 instead, so a wrong
            // operand count is told apart from a refused file.
            Assert.Equal(1, code);
            Assert.Contains("ERROR Unsupported Nitro Kart 2 IPA.", log);
            Assert.Equal(64, Support.Cli("validate-ipa", fake, "extra").Code);
        }

        [Fact]
        public void ApkRefusesAnotherIpa()
        {
            var folder = Support.Temp();
            var (code, log) = Support.Cli("apk", Support.Save(folder, "game.ipa", new byte[] { 1, 2, 3 }), Path.Combine(folder, "out"));
            Assert.Equal(1, code);
            Assert.Contains("ERROR This IPA differs from the supported 1.0.5 input.", log);
        }

        [Fact]
        public void LauncherLogoRefusesAnotherIpa()
        {
            var folder = Support.Temp();
            var (code, log) = Support.Cli("launcher-logo", Support.Save(folder, "game.ipa", new byte[] { 1, 2, 3 }), Path.Combine(folder, "logo.png"));
            Assert.Equal(1, code);
            // launcher-logo refuses the same bytes with its own fingerprint message, not the apk
            // message.
            Assert.Contains("ERROR Unexpected IPA fingerprint.", log);
        }

        /// <summary>The P-code that a run with no expected digests exports for each row.</summary>
        internal static readonly Lazy<string[]> Exported = new Lazy<string[]>(delegate
        {
            var folder = Support.Temp(); var image = Support.MachO();
            // Both rows end in "-", so no P-code digest is expected. That lets this run export
            // without knowing the P-code in advance.
            var (code, log) = Support.Cli("export-ranges", Support.Save(folder, "Kart", image), Path.Combine(folder, "out"), Support.Profile(folder, "ranges.tsv", image, "First\t1060\t1070\t1060\t-", "Second\t1070\t1080\t1070\t-"));
            // The log is passed as the assertion message, so a failing run shows its own output.
            Assert.True(code == 0, log);
            using (var archive = ZipFile.OpenRead(Path.Combine(Result(log), "pcode.zip")))
                return new[] { "First", "Second" }.Select(name => new StreamReader(archive.GetEntry(name + ".pcode.tsv").Open(), Encoding.UTF8).ReadToEnd()).ToArray();
        });

        /// <summary>
        /// Returns the text after "RESULT " in the log. When there is no such line, the match is
        /// empty and the result is an empty string.
        /// </summary>
        internal static string Result(string log) { return Regex.Match(log, "RESULT (.*)").Groups[1].Value.Trim(); }

        [Fact]
        public void ExportRangesPublishesThenHitsTheCache()
        {
            var folder = Support.Temp(); var image = Support.MachO(); var output = Path.Combine(folder, "out");
            // Only Second is pinned, to the digest of its earlier export, so this run checks one
            // row and fills in the other.
            var second = Support.Sha(Encoding.UTF8.GetBytes(Exported.Value[1]));
            var profile = Support.Profile(folder, "ranges.tsv", image, "First\t1060\t1070\t1060\t-", "Second\t1070\t1080\t1070\t" + second);
            var macho = Support.Save(folder, "Kart", image);
            var (code, log) = Support.Cli("export-ranges", macho, output, profile);
            Assert.True(code == 0, log);
            var result = Result(log);
            Assert.Contains("00001060\t", Exported.Value[0]);
            using (var archive = ZipFile.OpenRead(Path.Combine(result, "pcode.zip")))
                Assert.Equal(new[] { "First.pcode.tsv", "Second.pcode.tsv" }, archive.Entries.Select(entry => entry.FullName));
            var ranges = File.ReadAllLines(Path.Combine(result, "ranges.tsv"));
            // The published ranges.tsv keeps the two header lines, so the rows start at index 2.
            // First's "-" is replaced by the digest of its exported text.
            Assert.Equal("First\t1060\t1070\t1060\t" + Support.Sha(Encoding.UTF8.GetBytes(Exported.Value[0])), ranges[2]);
            Assert.Equal("Second\t1070\t1080\t1070\t" + second, ranges[3]);
            // Each checksum line is 64 hex digits and two separator characters, so Substring(66)
            // leaves only the file name.
            Assert.Equal(new[] { "pcode.zip", "ranges.tsv" }, File.ReadAllLines(Path.Combine(result, "SHA256SUMS.txt")).Select(line => line.Substring(66)));
            (code, log) = Support.Cli("export-ranges", macho, output, profile);
            Assert.Equal(0, code);
            Assert.Contains("CACHE HIT", log);
            // The same three inputs give CACHE HIT and the same result folder.
            Assert.Equal(result, Result(log));

            var ipa = Path.Combine(folder, "Kart.ipa");
            // Wraps the same image in an IPA whose Info.plist names Kart as the executable. The
            // run then says PUBLISHED, so it is not served from the bare Mach-O's cache entry.
            using (var archive = ZipFile.Open(ipa, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("Payload/Kart.app/Info.plist").Open()))
                    writer.Write("<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>CFBundleExecutable</key><string>Kart</string></dict></plist>");
                using (var stream = archive.CreateEntry("Payload/Kart.app/Kart").Open()) stream.Write(image, 0, image.Length);
            }
            (code, log) = Support.Cli("export-ranges", ipa, output, profile);
            Assert.True(code == 0, log);
            Assert.Contains("PUBLISHED", log);
        }
    }
}
