/*
 * Runs the built console encryption tool under Mono as a separate process. It feeds the tool a
 * key-file path and a password on standard input, then checks that the last line it prints
 * decrypts back to the same password through DecryptString with that key file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using JalriNia.Crypt;
using Xunit;

namespace JalriNia.Tests
{
    public class CryptTests
    {
        [Fact]
        public void ConsoleToolEncryptsWhatDecryptStringReadsBack()
        {
            string keyFile = Path.Combine(Path.GetTempPath(), "jalvoro-" + Guid.NewGuid().ToString("N") + ".key");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalriNia.Crypt.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            string output;
            using (Process tool = Process.Start(start))
            {
                tool.StandardInput.WriteLine(keyFile);
                tool.StandardInput.WriteLine("s3cret pässword");
                // Closing input before ReadToEnd lets the tool reach end of input instead of
                // waiting for more lines. Reading all output before WaitForExit keeps a full pipe
                // from stalling the child.
                tool.StandardInput.Close();
                output = tool.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                Assert.Equal(0, tool.ExitCode);
            }

            // Blank lines are dropped, so the cipher text is the last non-empty line the tool
            // wrote, after its prompts.
            string cipher = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Last();
            Assert.True(File.Exists(keyFile));
            Assert.Equal("s3cret pässword", AESCryptTool.DecryptString(cipher, keyFile));
        }
    }
}
