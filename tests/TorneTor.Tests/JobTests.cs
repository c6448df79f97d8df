using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorneTor.Helpers;
using TorneTor.http;
using TorneTor.Sentry;
using TorneTor.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneTor.Tests
{
    // Needs the stand-ins from stubs/start.sh running; see README.
    public class JobTests
    {
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/run"));

        class Run
        {
            public List<ExecutePhase> Phases = new List<ExecutePhase>();
            public List<Tuple<ExecutePhase, string>> Errors = new List<Tuple<ExecutePhase, string>>();
            public int Progress;
        }

        static Run Start(Executer executer, Action<Executer, ExecutePhase> onPhase = null)
        {
            var run = new Run();
            executer.OnPhaseUpdate += phase => { run.Phases.Add(phase); onPhase?.Invoke(executer, phase); };
            executer.OnError += (phase, err) => run.Errors.Add(Tuple.Create(phase, err.Message));
            executer.OnDownloadProgress += p => run.Progress = p;
            executer.Start().GetAwaiter().GetResult();
            return run;
        }

        static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        [Fact]
        public void CommandLineReadsFlagsAndParamsWithDashesOnly()
        {
            var parser = new CommandLineArgsParser(new[] { "--NoUI", "--NoConsole", "--k=v", "NoSpace", "--key=" });
            Assert.True(parser.DoesFlagExist("NoUI"));
            Assert.True(parser.DoesFlagExist("NoConsole"));
            Assert.Equal("v", parser.GetParamValue("k"));
            Assert.False(parser.DoesFlagExist("NoSpace"));
            Assert.True(parser.DoesFlagExist("key="));
            Assert.Equal("", parser.GetParamValue("missing"));
        }

        [Fact]
        public void EmbeddedSettingsLoadAndEachMissingOneStopsPrepare()
        {
            SettingsJSON settings = new AppSettings().getCurrentSettings();
            Assert.Equal("http://127.0.0.1:8731", settings.ApiBaseUrl);
            var cases = new Dictionary<string, SettingsJSON>
            {
                { "Settings does not exist", null },
                { "ActivationToken is missing from settings", new SettingsJSON { ApiBaseUrl = settings.ApiBaseUrl } },
                { "ApiBaseUrl is missing from settings", new SettingsJSON { ActivationToken = "t" } },
            };
            foreach (var c in cases)
            {
                var executer = new Executer(ExecutionMode.Console);
                Set(executer, "settings", c.Value);
                var run = Start(executer);
                Assert.Equal(Tuple.Create(ExecutePhase.Prepare, c.Key), run.Errors.Single());
                Assert.Empty(run.Phases);
            }
        }

        // Under Mono ProgramFilesX86 is "", and Mono looks for a relative FileName inside the
        // WorkingDirectory; on Windows the daemon path is absolute, so the test makes it so.
        static void DaemonInCurrentDirectory()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(Activation).GetField("InstallDir", flags).SetValue(null, Path.GetFullPath("cs"));
            typeof(Activation).GetField("DaemonBin", flags).SetValue(null, Path.GetFullPath("cs/csdaemon.exe"));
        }

        [Fact]
        public void PipelineDownloadsInstallsAndSkipsActivationAfterFailedInstall()
        {
            DaemonInCurrentDirectory();
            var executer = new Executer(ExecutionMode.Console);
            var run = Start(executer);

            // Under Mono the service wait fails, so the install step fails and no activation runs.
            Assert.Equal(new[] { ExecutePhase.Prepare, ExecutePhase.DownloadStart, ExecutePhase.Downloading, ExecutePhase.DownloadEnd,
                ExecutePhase.Verifying, ExecutePhase.Installing }, run.Phases.ToArray());
            Assert.Equal(100, run.Progress);
            byte[] served = File.ReadAllBytes(Path.Combine(Stubs, "SolsaVikInstaller.exe"));
            Assert.Equal(served, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "CAP", "SolsaVikInstaller.exe")));
            Assert.True(File.Exists("cs/SolsaVikActiveProtect-win32-x64/SolsaVikActiveProtect.exe"));
            Assert.Equal(new[] { ExecutePhase.Installing, ExecutePhase.Installing }, run.Errors.Select(e => e.Item1).ToArray());
            Assert.Equal(Tuple.Create(ExecutePhase.Installing, "Unable to install app"), run.Errors.Last());
        }

        [Fact]
        public void DownloadErrorsAreReportedByPhase()
        {
            var badStatus = new Executer(ExecutionMode.Console);
            Set(badStatus, "api", new DownloadApi(new SettingsJSON { ApiBaseUrl = "http://127.0.0.1:8731/none" }));
            Assert.Equal(Tuple.Create(ExecutePhase.Prepare, "Unexpected response code"), Start(badStatus).Errors.Single());

            var mismatch = Start(new Executer(ExecutionMode.Console), (e, phase) =>
            {
                if (phase == ExecutePhase.DownloadEnd) e.versionInfo.Checksum = new string('0', 64);
            });
            Assert.Equal(Tuple.Create(ExecutePhase.Verifying, "Checksum does not match"), mismatch.Errors.Single());

            var stoppedExecuter = new Executer(ExecutionMode.Console);
            var stopped = Start(stoppedExecuter, (e, phase) =>
            {
                if (phase == ExecutePhase.Downloading) e.Stop();
            });
            Assert.Equal(Tuple.Create(ExecutePhase.Downloading, "Downloading was canceled"), stopped.Errors.Single());
            // The download's token source is released on failure too.
            var source = (DisposableCancellationTokenSource)typeof(Executer).GetField("cancellationTokenSource", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stoppedExecuter);
            Assert.True(source.IsDisposed);
        }

        [Fact]
        public void HttpGoesThroughProxyRoutesAndEndsAfterRetryRounds()
        {
            const string endpoint = "/api/v1/updater/download/full-installer/windows";
            Environment.SetEnvironmentVariable("http_proxy", "127.0.0.1:8731");
            try
            {
                // The direct route cannot resolve the host; the proxy route reaches the stand-in.
                var proxied = new CustomHttpClient("http://tornetor.invalid").Get(endpoint).GetAwaiter().GetResult();
                Assert.Contains("\"Checksum\"", proxied.Content.ReadAsStringAsync().Result);
            }
            finally
            {
                Environment.SetEnvironmentVariable("http_proxy", null);
            }

            var failed = Assert.ThrowsAny<Exception>(() => new CustomHttpClient("http://tornetor.invalid").Get(endpoint).GetAwaiter().GetResult());
            Assert.Equal("All request strategies failed.", failed.Message);

            // A cancelled request ends at once, with no further strategies or retry rounds.
            var started = DateTime.UtcNow;
            Assert.ThrowsAny<OperationCanceledException>(() => new CustomHttpClient("").Download("http://127.0.0.1:8731/files/SolsaVikInstaller.exe", new CancellationToken(true)).GetAwaiter().GetResult());
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(3));
        }

        [Fact]
        public void ActivationQuotesTokenAndReportsStderr()
        {
            DaemonInCurrentDirectory();
            Directory.CreateDirectory("cs");
            File.Copy(Path.Combine(Stubs, "csdaemon.exe"), "cs/csdaemon.exe", true);

            (bool active, Exception err) = new Activation().Start("a \"quoted\" token\\").Result;
            Assert.False(active);
            Assert.Equal("Activation refused for token [a \"quoted\" token\\]: the licence server stand-in accepts no token\n", err.Message);

            // A daemon that writes more than a pipe holds and exits cleanly without the success
            // text: the run ends, and the pipeline does not count it as activated.
            File.WriteAllText("cs/flood.sh", "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\000' x\n");
            Process.Start("chmod", "+x cs/flood.sh").WaitForExit();
            typeof(Activation).GetField("DaemonBin", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.GetFullPath("cs/flood.sh"));
            var executer = new Executer(ExecutionMode.Console);
            executer.OnPhaseUpdate += phase => { };
            var activation = Task.Run(() => (Task<bool>)typeof(Executer).GetMethod("BeginActivation", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(executer, null));
            Assert.True(activation.Wait(TimeSpan.FromSeconds(30)));
            Assert.False(activation.Result);
        }

        class BlockedContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) { }
        }

        [Fact]
        public void SentryDeliversMessageExceptionAndLoggerBreadcrumbs()
        {
            string events = Path.Combine(Stubs, "events.jsonl");
            int before = File.ReadAllLines(events).Length;
            Logger.Log("breadcrumb before report");
            new SentryClient().CaptureSync("Unable to run phase", new InvalidOperationException("broken phase"));

            string sent = File.ReadAllLines(events).Skip(before).Single();
            Assert.Contains("\"message\": \"Unable to run phase\"", sent);
            Assert.Contains("\"type\": \"InvalidOperationException\", \"value\": \"broken phase\"", sent);
            Assert.Contains("LOG: breadcrumb before report", sent);

            // From a thread whose context runs nothing while it waits, as a UI thread does.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new BlockedContext());
                new SentryClient().CaptureSync("Reported from a blocked context");
            });
            thread.Start();
            Assert.True(thread.Join(TimeSpan.FromSeconds(30)));
            Assert.Contains("Reported from a blocked context", File.ReadAllText(events));
        }

        [Fact]
        public void LoggerWritesToTempLog()
        {
            string line = "log line " + Guid.NewGuid();
            Logger.Log(line);
            Assert.Contains("LOG: " + line, File.ReadAllText(Path.Combine(Path.GetTempPath(), "TorneTor.log")));
        }
    }
}
