/*
 * Runs start.sh through bash as a child process on a chosen port, with optional extra arguments,
 * and checks what it does. One test polls the Alive endpoint until the program answers, posts an
 * event, expects 404 for a PUT on Alive, and then kills the whole process tree. The other passes
 * an empty GatewayDomain and expects the program to exit by itself.
 */
using System.Diagnostics;
using System.Text;

namespace TelviNix.Tests
{
    /// <summary>
    /// The start job: the README's start command runs the program under the Functions host
    /// stand-in.
    /// </summary>
    public class StartTests
    {
        /// <summary>
        /// Each test passes its own PORT so the two programs don't collide. Settings are added as
        /// separate arguments, so an empty string still reaches the script.
        /// </summary>
        private static Process Start(StringBuilder output, string port, params string[] settings)
        {
            var info = new ProcessStartInfo("bash") { WorkingDirectory = Harness.RepoRoot(), RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add("start.sh");
            foreach (string setting in settings)
            {
                info.ArgumentList.Add(setting);
            }
            info.Environment["PORT"] = port;
            return Harness.Launch(info, output);
        }

        [Fact]
        public async Task The_started_program_serves_its_functions()
        {
            var output = new StringBuilder();
            using var process = Start(output, "7181");
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            try
            {
                string alive = null;
                // Tries up to 240 times with a 500 ms pause after each refused connection, and
                // stops early if the process exits.
                for (int i = 0; i < 240 && alive == null && !process.HasExited; i++)
                {
                    try
                    {
                        alive = await client.GetStringAsync("http://127.0.0.1:7181/api/Alive");
                    }
                    catch (HttpRequestException)
                    {
                        await Task.Delay(500);
                    }
                }
                Assert.True(alive == "OK", output.ToString());

                var reply = await client.PostAsync("http://127.0.0.1:7181/api/RegisterEvent",
                    new StringContent("{\"MachineName\":\"started-pc\",\"EventDesc\":\"boot\",\"LocalSystemTime\":\"2026-12-01T10:00:00\"}"));
                Assert.Contains("\"ReqStatus\":\"OK\"", await reply.Content.ReadAsStringAsync());
                Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.PutAsync("http://127.0.0.1:7181/api/Alive", null)).StatusCode);
            }
            finally
            {
                // Killing the whole tree also stops the program that the script started, not just
                // bash.
                process.Kill(entireProcessTree: true);
            }
        }

        [Fact]
        public void An_empty_GatewayDomain_exits_with_minus_1_naming_it()
        {
            var output = new StringBuilder();
            using var process = Start(output, "7182", "--GatewayDomain", "");
            Assert.True(process.WaitForExit(180_000), output.ToString());
            // The parameterless wait also waits for the redirected output to finish, so the next
            // check sees all of it.
            process.WaitForExit();
            // On Unix an exit code of -1 arrives as 255, and casting to sbyte turns it back into
            // -1.
            Assert.Equal(-1, (sbyte)process.ExitCode);
            Assert.Contains("GatewayDomain is missing", output.ToString());
        }
    }
}
