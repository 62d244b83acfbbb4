/*
 * These tests run the built program as a separate dotnet process on the example lineup and guide
 * files, then check its exit code, standard output, the guide XML it writes and the
 * orbguider.config it leaves behind. FindExamples locates the examples folder once, and NewWorkDir
 * gives each run its own temporary directory, so relative outputs such as out.xml never collide
 * between tests. RunExamples requires a zero exit before it loads out.xml. The tests then query
 * that guide with XPath, partly through DisplayNames.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace OrbGuider.Tests
{
    /// <summary>
    /// Starts the built OrbGuider.dll with dotnet in a fresh working directory, as a user does.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Computed once, when the class is first used, and shared by every test.
        /// </summary>
        static readonly string Examples = FindExamples();

        static string FindExamples()
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output directory until it reaches a folder that has
            // examples/lineup.xml inside.
            while (!File.Exists(Path.Combine(dir.FullName, "examples", "lineup.xml")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "examples");
        }

        static string Example(string name)
        {
            return Path.Combine(Examples, name);
        }

        static string NewWorkDir()
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so each call gets a new,
            // empty directory; these directories are not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "orbguider-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static int Run(string workDir, out string output, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet");
            // The program's DLL is expected next to the test assembly. ArgumentList passes each
            // argument separately, so paths with spaces need no quoting.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OrbGuider.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.WorkingDirectory = workDir;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Runs the program on the examples and returns the output guide; the working directory
        /// holds orbguider.config afterwards.
        /// </summary>
        static XmlDocument RunExamples(out string workDir)
        {
            workDir = NewWorkDir();
            string output;
            // out.xml is a relative path, so the program writes it into workDir, which is where
            // the next lines load it from.
            Assert.Equal(0, Run(workDir, out output, Example("lineup.xml"), Example("guide.xml"), "out.xml"));
            XmlDocument guide = new XmlDocument();
            guide.Load(Path.Combine(workDir, "out.xml"));
            return guide;
        }

        static string[] DisplayNames(XmlDocument guide, string id)
        {
            // Returns the InnerText of each display-name of the matching channel, in document
            // order; an unknown id gives an empty array.
            return guide.SelectNodes(string.Format("/tv/channel[@id='{0}']/display-name", id))
                .Cast<XmlNode>().Select(node => node.InnerText).ToArray();
        }

        [Fact]
        public void WrongArgumentCountPrintsUsage()
        {
            string output;
            // Both two and four arguments are rejected with exit code 255 and a usage text, while
            // RunExamples shows that three arguments are accepted.
            Assert.Equal(255, Run(NewWorkDir(), out output, "a", "b"));
            Assert.StartsWith("Usage:", output);
            Assert.Equal(255, Run(NewWorkDir(), out output, "a", "b", "c", "d"));
            Assert.StartsWith("Usage:", output);
        }

        [Fact]
        public void GuideChannelsInTheLineupAreRenumbered()
        {
            string workDir;
            XmlDocument guide = RunExamples(out workDir);
            // The lineup number 7 is put in front of each of the channel's display names,
            // including the name that ends in "Cable:-".
            Assert.Equal(new[] { "7 KXYZ", "7 KXYZ Cable:-" }, DisplayNames(guide, "I10.1"));
            Assert.Equal(new[] { "99 OTHER" }, DisplayNames(guide, "I99.1"));
        }

        [Fact]
        public void LineupChannelsMissingFromTheGuideAreAdded()
        {
            string workDir;
            XmlDocument guide = RunExamples(out workDir);
            Assert.Equal(new[] { "40", "40 News" }, DisplayNames(guide, "I40.1"));
            // The count of five covers the guide's own channels plus the ones added from the
            // lineup.
            Assert.Equal(5, guide.SelectNodes("/tv/channel").Count);
        }

        [Fact]
        public void ProgrammesAreShiftedByTheChannelOffset()
        {
            string workDir;
            XmlDocument guide = RunExamples(out workDir);
            XmlElement shifted = (XmlElement)guide.SelectSingleNode("/tv/programme[@channel='I30.1']");
            // The I30.1 programme comes out in UTC with its channel offset applied, while the
            // I10.1 programme keeps its original +0100 times.
            Assert.Equal("20261214010000 UTC", shifted.GetAttribute("start"));
            Assert.Equal("20261214023000 UTC", shifted.GetAttribute("stop"));
            XmlElement kept = (XmlElement)guide.SelectSingleNode("/tv/programme[@channel='I10.1']");
            Assert.Equal("20261213200000 +0100", kept.GetAttribute("start"));
            Assert.Equal("20261213210000 +0100", kept.GetAttribute("stop"));
        }

        [Fact]
        public void ProviderDisplayNamesGiveTheConfigFile()
        {
            string workDir;
            RunExamples(out workDir);
            // The file has one block per provider lineup, each giving username, placeholder
            // password, timezone and lineup, then channel lines that map the guide number to the
            // lineup number after "//".
            string[] expected =
            {
                "username: guide_user",
                "password: <password>",
                "timezone: UTC",
                "lineup:   Cable:-",
                "channel: 25 WABC    //  3",
                "channel: 12 KXYZ    //  7",
                "username: guide_user",
                "password: <password>",
                "timezone: UTC",
                "lineup:   Dish:-",
                "channel: 30 KMOV    //  11",
            };
            Assert.Equal(expected, File.ReadAllLines(Path.Combine(workDir, "orbguider.config")));
        }

        [Fact]
        public void BadInputPrintsTheExceptionAndWritesNoGuide()
        {
            string workDir = NewWorkDir();
            string lineup = Path.Combine(workDir, "lineup.xml");
            // Replacing the channel number 7 with text makes the lineup unparsable, so the run
            // must fail with exit code 255, print the exception type and write no out.xml.
            File.WriteAllText(lineup, File.ReadAllText(Example("lineup.xml")).Replace(">7<", ">seven<"));
            string output;
            Assert.Equal(255, Run(workDir, out output, lineup, Example("guide.xml"), "out.xml"));
            Assert.Contains("FormatException", output);
            Assert.False(File.Exists(Path.Combine(workDir, "out.xml")));

            // missing.xml is resolved against workDir, which does not contain it.
            Assert.Equal(255, Run(workDir, out output, Example("lineup.xml"), "missing.xml", "out.xml"));
            Assert.Contains("FileNotFoundException", output);
            Assert.False(File.Exists(Path.Combine(workDir, "out.xml")));
        }
    }
}
