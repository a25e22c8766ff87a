using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace SolriLin.Tests
{
    // Starts thxpaservice.exe under Mono as the README says and plays the packaged app on its standard input.
    public class ProgramTests
    {
        const string Key = "Software\\DORVETRO\\DORVETROSpatialAudio";

        /// <summary>
        /// Reads requests.Length + 1 lines: with 6 requests the loop stops at 7. If output ends
        /// early, ReadLine gives null, and the nulls fill the remaining places.
        /// </summary>
        static List<string> Run(params string[] requests)
        {
            // The path is quoted so that a base directory containing spaces stays one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thxpaservice.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (var process = Process.Start(psi))
            {
                foreach (var request in requests)
                    process.StandardInput.WriteLine(request);
                process.StandardInput.Flush();
                // Reading runs on a task because ReadLine blocks, and only a task wait can time
                // out after 60 seconds.
                var reading = Task.Run(() =>
                {
                    var lines = new List<string>();
                    while (lines.Count <= requests.Length)
                        lines.Add(process.StandardOutput.ReadLine());
                    return lines;
                });
                var finished = reading.Wait(TimeSpan.FromSeconds(60));
                // Standard input is never closed here, so the child keeps waiting for input and
                // has to be killed even when all lines arrived.
                process.Kill();
                // Asserting after Kill means a timeout still ends the child.
                Assert.True(finished, "the program did not answer");
                return reading.Result;
            }
        }

        [Fact]
        public void StartRunsTheHelperAndAnswersRequests()
        {
            var lines = Run("THXSARegistryService intention=read_apo_version");
            Assert.Contains("thxsahelper: started", lines);
            Assert.Contains(lines, line => line.StartsWith("THXSARegistryService:"));
        }

        [Fact]
        public void RegistryRequestsAnswerTheStoredValues()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("Version", "2.1.0");
                key.SetValue("HO_B", 1);
                key.SetValue("DRAPO_B", 0);
                key.Flush();
            }
            using (var key = Registry.CurrentUser.CreateSubKey(Key))
            {
                key.SetValue("ProfileID", "profile-7");
                key.Flush();
            }
            try
            {
                var lines = Run(
                    "THXSARegistryService intention=read_profile_id",
                    "THXSARegistryService intention=read_hob",
                    "THXSARegistryService intention=read_drapo",
                    "THXSARegistryService intention=read_ph",
                    "THXSARegistryService intention=read_drc_feature",
                    "THXSARegistryService intention=read_apo_version");
                // Remove drops only the first matching line, so the rest match the requests one to
                // one.
                lines.Remove("thxsahelper: started");
                // read_ph has no stored value and expects -1 with isDWORDValid=False.
                // read_drc_feature expects MaxAudio although nothing was written for it.
                Assert.Equal(new[] {
                    "THXSARegistryService: profile_id=profile-7",
                    "THXSARegistryService: dword_val=1 isDWORDValid=True",
                    "THXSARegistryService: dword_val=0 isDWORDValid=True",
                    "THXSARegistryService: dword_val=-1 isDWORDValid=False",
                    "THXSARegistryService: str_val=MaxAudio",
                    "THXSARegistryService: str_val=2.1.0" }, lines);
            }
            finally
            {
                // With false, a key that is already gone doesn't throw.
                Registry.LocalMachine.DeleteSubKeyTree(Key, false);
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            }
        }

        [Fact]
        public void MistypedDwordAnswersAnErrorAndUnknownIntentionNothing()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
            {
                // A string where a DWORD belongs is expected to produce an error answer, not a
                // value.
                key.SetValue("HO_B", "on");
                key.Flush();
            }
            try
            {
                var lines = Run("THXSARegistryService intention=read_hob", "THXSARegistryService intention=read_eq");
                lines.Remove("thxsahelper: started");
                // The unknown intention still gets an answer line, but one with no pairs after the
                // colon.
                Assert.Equal(new[] { "THXSARegistryService: error=was unable to reach service", "THXSARegistryService:" }, lines);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            }
        }
    }
}
