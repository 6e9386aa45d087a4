/*
 * These tests run the built LinkBuilder.exe as a child mono process from the repository root. The
 * root is found by walking up from the test output folder to the first folder that holds "stubs",
 * and mono's registry is pointed at stubs/registry. WriteLink makes a fresh temp folder with an
 * optional VersionInfo.cs and passes that folder and a target .url path ahead of the product
 * arguments. The tests then read back the written file and regex-match its text, or match the
 * printed output with the -l option.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LinkBuilder.Tests
{
    // Each test starts the built tool under mono, as a user types it, from the repo root.
    public class LinkBuilderTests
    {
        /// <summary>
        /// CommandLineTests also reads this path, to load the parser type from the same assembly.
        /// </summary>
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LinkBuilder.exe");

        static string RepoRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd drops a trailing separator so that GetDirectoryName climbs one level:
            // "/a/b/" would give "/a/b" again, while "/a/b" gives "/a".
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }

        static string Run(out int exitCode, params string[] args)
        {
            // Each token, including the exe path, is wrapped in double quotes so paths with spaces
            // stay one argument, e.g. "…/LinkBuilder.exe" "-l" "6.2".
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\"")));
            // Shell execution must be off for output redirection and the environment variable
            // below to take effect.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = RepoRoot();
            // This relative path resolves against the working directory set above.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = "stubs/registry";
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child
                // while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        // Runs the folder job on a new folder whose VersionInfo.cs holds the given version (no file
        // when null) and returns the .url file's text, or null when none was written.
        static string WriteLink(string assemblyVersion, out int exitCode, params string[] rest)
        {
            // A random name gives each run its own empty folder, so a .url file left by an earlier
            // run cannot be read back.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (assemblyVersion != null)
                File.WriteAllText(Path.Combine(folder, "VersionInfo.cs"), "using System.Reflection;\r\n[assembly: AssemblyVersion(\"" + assemblyVersion + "\")]\r\n");
            string urlFile = Path.Combine(folder, "uninstall.url");
            Run(out exitCode, new[] { folder, urlFile }.Concat(rest).ToArray());
            return File.Exists(urlFile) ? File.ReadAllText(urlFile) : null;
        }

        [Fact]
        public void WritesInternetShortcutForUninstall()
        {
            string text = WriteLink("5.1.23.0", out int exitCode, "MySQL", "Studio", "En");

            Assert.Equal(0, exitCode);
            Assert.Matches(@"^\[InternetShortcut\]\r\nURL=http://www\.vendor\.example/\w+/mysql/studio/feedback/\?pn=\w+%20Studio%20for%20MySQL&pv=5\.10&s=2\r\nShowCommand=1$", text);
        }

        // In the expected link, * stands for the product name.
        [Theory]
        [InlineData("5.1.23.0", "*/mysql/querybuilder/feedback/?pn=*%20Query%20Builder%20for%20MySQL&pv=5.10&s=2", "Other", "QB", "En")]
        [InlineData("5.1", "*/oracle/datacompare/feedback/?pn=*%20Data%20Compare%20for%20Oracle&pv=5.10&s=2", "oracle", "DATACOMP", "En")]
        [InlineData("12.34.5.6", "ru/*/sql/schemacompare/feedback/?pn=*%20Schema%20Compare%20for%20SQL%20Server&pv=12.34&s=2", "SQL", "SCHEMACOMP", "Ru")]
        [InlineData("5.1", "*/mysql/fusion/feedback/?pn=*%20Fusion%20for%20MySQL%2C%20Visual%20Studio%202008%20Add-In&pv=5.10&s=2", "MySQL", "VS9", "En")]
        [InlineData("5.1", "*/mysql/fusion/feedback/?pn=*%20Fusion%20for%20MySQL%2C%20Delphi%202009%20Add-In&pv=5.10&s=2", "MySQL", "BDS6", "En")]
        [InlineData("5.1", "*/mysql/studio/feedback/?pn=*%20Studio%20for%20MySQL%2C%20Express%20edition&pv=5.10&s=2", "MySQL", "Studio", "En", "express")]
        public void LinkFollowsProductRules(string assemblyVersion, string expectedLink, params string[] args)
        {
            string text = WriteLink(assemblyVersion, out int exitCode, args);

            string pattern = @"\r\nURL=http://www\.vendor\.example/" + Regex.Escape(expectedLink).Replace(@"\*", @"\w+") + @"\r\n";
            Assert.Matches(pattern, text);
        }

        /// <summary>
        /// A missing language or a missing VersionInfo.cs writes no file yet exits with zero; the
        /// product VS11 also writes nothing but exits non-zero.
        /// </summary>
        [Theory]
        [InlineData("5.1", false, "MySQL", "Studio")]
        [InlineData(null, false, "MySQL", "Studio", "En")]
        [InlineData("5.1", true, "MySQL", "VS11", "En")]
        public void WritesNothingForBadInput(string assemblyVersion, bool fails, params string[] args)
        {
            Assert.Null(WriteLink(assemblyVersion, out int exitCode, args));
            Assert.Equal(fails, exitCode != 0);
        }

        [Fact]
        public void OpensLinkInRegisteredBrowser()
        {
            // With -l the version is given directly, with no folder or file path, and the link is
            // printed.
            string output = Run(out int exitCode, "-l", "6.2", "Oracle", "Studio", "En");

            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("%1", output);
            // Printed output ends in a bare \n, and s=1 here where written files carry s=2; 6.2
            // appears as pv=6.20.
            Assert.Matches(@"^http://www\.vendor\.example/\w+/oracle/studio/feedback/\?pn=\w+%20Studio%20for%20Oracle&pv=6\.20&s=1\n$", output);
        }
    }
}
