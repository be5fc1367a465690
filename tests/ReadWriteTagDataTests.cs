/*
 * Runs the built ReadWriteTagData program as a child process against the file-backed stub reader,
 * points it through RFID_TAG at a fresh tag file, and checks both what it prints and the file
 * afterwards. One tag has an EPC ending in 6666 and must go through read, write, read-back and
 * reset; the other ends in 6667 and must see every read fail and nothing written.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ReadWriteTagData.Tests
{
    public class ReadWriteTagDataTests
    {
        // Runs the built program as its own process on a tag file holding these lines, and returns
        // what it printed and the tag file afterwards.
        private static (string output, string tag) Run(string tagLines)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string tagFile = Path.Combine(folder, "tag.txt");
            File.WriteAllText(tagFile, tagLines);
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ReadWriteTagData.dll"))
            {
                RedirectStandardOutput = true,
            };
            start.Environment["RFID_TAG"] = tagFile;
            using Process program = Process.Start(start);
            // Output is read to its end before waiting, so the child cannot stall on a full output
            // pipe.
            string output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            // The file is read only after exit, once the stub's last save is done.
            string tag = File.ReadAllText(tagFile);
            Directory.Delete(folder, true);
            return (output, tag);
        }

        [Fact]
        public void WritesReadsBackAndResetsTheTag()
        {
            var (output, tag) = Run(
                "0000 0000 0000 0000\n" +
                "D3AD 3000 6666 6666 6666 6666 6666 6666\n" +
                "E200 0ABC 1234 5678 9ABC DEF0\n" +
                "1111 2222 3333 4444 5555 6666 7777 8888\n");

            int written = output.IndexOf("Tag data written");
            int reset = output.IndexOf("Tag data Reset");
            // Requiring written > 0 and reset > written fixes the order of the phases; the full
            // output becomes the failure message.
            Assert.True(written > 0 && reset > written, output);
            string first = output.Substring(0, written);
            string readBack = output.Substring(written, reset - written);
            Assert.Contains("Kill Password: 0\n", first);
            // Word 0ABC prints as ABC, since words are printed in hex without leading zeros, each
            // followed by a space.
            Assert.Contains("Tag ID: E200 ABC 1234 5678 9ABC DEF0 \n", first);
            Assert.Contains("User Data:  1111 2222 3333 4444 5555 6666 7777 8888 \n", first);
            Assert.Contains("Kill Password: 1\n", readBack);
            Assert.Contains("Access Password: 1\n", readBack);
            Assert.Contains("EPC: 6666 6666 6666 6666 6666 5555 \n", readBack);
            Assert.Contains("User Data:  0 0 0 0 0 0 0 6 \n", readBack);
            // The reserved and EPC banks end as they started, while the user bank ends with 0004
            // rather than its original words.
            Assert.Equal(
                "0000 0000 0000 0000\n" +
                "D3AD 3000 6666 6666 6666 6666 6666 6666\n" +
                "E200 0ABC 1234 5678 9ABC DEF0\n" +
                "0000 0000 0000 0000 0000 0000 0000 0004\n", tag);
        }

        [Fact]
        public void ReportsEveryFailedReadAndLeavesATagWithAnotherEpcAlone()
        {
            string tagLines =
                "0000 0000 0000 0000\n" +
                "D3AD 3000 6666 6666 6666 6666 6666 6667\n" +
                "E200 0ABC 1234 5678 9ABC DEF0\n" +
                "1111 2222 3333 4444 5555 6666 7777 8888\n";
            var (output, tag) = Run(tagLines);

            foreach (string bank in new[] { "0", "0", "1", "2", "3" })
                Assert.Contains("Read Tag Data (" + bank + ") failed. Error code: 1\n", output);
            // n matches split the text into n + 1 pieces, so this requires exactly five failures.
            Assert.Equal(5, output.Split("failed. Error code: 1").Length - 1);
            Assert.Contains("Main: ", output);
            Assert.DoesNotContain("Tag data written", output);
            // The stub saves the file only after a selected write, so the text must stay
            // unchanged.
            Assert.Equal(tagLines, tag);
        }
    }
}
