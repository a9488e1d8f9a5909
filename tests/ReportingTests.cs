/*
 * End-to-end tests of the reporting program. The constructor resets three tables, seeds them and
 * writes a config into a private HOME. Run or Start launches the program as a child dotnet
 * process, and Queue flattens email_queue into one string for comparison. Sql is the shared helper
 * for setup, teardown and reads. The seed gives accounts A and B Daily subscribers and C a Weekly
 * one, so a daily run queues two rows and a weekly run adds a third.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Npgsql;
using Xunit;

namespace Dorrevio.Service.CloudReporting.Tests
{
    /// <summary>
    /// Each test starts the built program as a user does, against the database from db/setup.sh,
    /// and reads its exit code, its output and email_queue. The tests stay in this one class, so
    /// xunit runs them one at a time: the program holds a single-instance lock.
    /// </summary>
    public class ReportingTests : IDisposable
    {
        /// <summary>
        /// The same string goes into every config WriteConf writes, so the program and these
        /// helpers use one database.
        /// </summary>
        private const string DB = "Host=localhost;Database=dorrevio;Username=dorrevio;Password=dorrevio";
        /// <summary>
        /// Swaps /tests/bin/ for /src/bin/ in the test output path, so .../tests/bin/Debug/ becomes
        /// .../src/bin/Debug/reporting.dll.
        /// </summary>
        private static readonly string Program =
            Path.Combine(AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "reporting.dll");

        // HOME of the child process: no default config unless a test writes one.
        private readonly string _mHome = Directory.CreateTempSubdirectory().FullName;
        private readonly string _mConf;

        /// <summary>
        /// xunit builds a new instance for each test, so every test starts from this same seeded
        /// state.
        /// </summary>
        public ReportingTests()
        {
            _mConf = WriteConf("reporting", "secret");
            Sql("TRUNCATE app_user, report_subscription, email_queue");
            // gen_salt('bf') makes a bcrypt hash, which the crypt comparison in
            // AuthenticationManager can verify.
            Sql("INSERT INTO app_user VALUES ($1, crypt($2, gen_salt('bf')))", "reporting", "secret");
            // unnest zips the three arrays into rows in column order (account, email, type): two
            // Daily rows for A, one Daily for B and one Weekly for C.
            Sql("INSERT INTO report_subscription SELECT * FROM unnest($1, $2, $3)",
                new[] { "A", "A", "B", "C" },
                new[] { "a1@x.org", "a2@x.org", "b@x.org", "c@x.org" },
                new[] { "Daily", "Daily", "Daily", "Weekly" });
        }

        // Leaves the tables empty for the README's own steps.
        public void Dispose()
        {
            Sql("TRUNCATE app_user, report_subscription, email_queue");
            Directory.Delete(_mHome, true);
        }

        [Fact]
        public void QueuesOneRowPerAccountOfTheType()
        {
            var run = Run("", "daily", "-f", "-v", "-c", _mConf);
            Assert.Equal(0, run.Code);
            Assert.Contains("(1/2) Sending Daily email for cloud account A", run.Err);
            // Rows follow insertion id, and A's addresses keep email order.
            Assert.Equal("A Daily a1@x.org,a2@x.org; B Daily b@x.org", Queue());

            // The weekly run appends C's row and leaves the Daily rows in place.
            Assert.Equal(0, Run("", "weekly", "-f", "-c", _mConf).Code);
            Assert.Equal("A Daily a1@x.org,a2@x.org; B Daily b@x.org; C Weekly c@x.org", Queue());
        }

        [Fact]
        public void PromptQueuesOnlyOnYes()
        {
            // Answering "n" to the prompt exits 1 with nothing queued.
            var run = Run("n\n", "daily", "-c", _mConf);
            Assert.Equal(1, run.Code);
            Assert.Contains("User didn't confirm; aborting", run.Err);
            Assert.Null(Queue());

            Assert.Equal(0, Run("y\n", "daily", "-i", "-c", _mConf).Code);
            Assert.Equal("A Daily a1@x.org,a2@x.org; B Daily b@x.org", Queue());

            // With no subscribers there is nothing to confirm.
            Sql("TRUNCATE report_subscription, email_queue");
            // Stdin is empty here, yet the run still exits 0 because no prompt is shown.
            run = Run("", "daily", "-c", _mConf);
            Assert.Equal(0, run.Code);
            Assert.DoesNotContain("Queue emails?", run.Out);
        }

        [Fact]
        public void DryRunQueuesNothing()
        {
            var run = Run("", "daily", "-n", "-v", "-c", _mConf);
            Assert.Equal(0, run.Code);
            // A dry run logs a "(not)" line for each account and writes no rows.
            Assert.Contains("(2/2) (not) Sending Daily email for cloud account B", run.Err);
            Assert.Null(Queue());
        }

        [Theory]
        [InlineData("reporting", "wrong")]
        [InlineData("nobody", "secret")]
        public void FailedSignInExits1(string _user, string _password)
        {
            // A wrong password yields a failed ticket and an unknown user a null one; both must
            // end the same way.
            var run = Run("", "daily", "-f", "-c", WriteConf(_user, _password));
            Assert.Equal(1, run.Code);
            Assert.Contains("Unable to authenticate Cloud Reporting user.", run.Err);
            Assert.Null(Queue());
        }

        // Each of these would queue with a valid command line; CONF stands for the test's config.
        [Theory]
        [InlineData(1, "monthly", "-f", "-c", "CONF")]
        [InlineData(1, "daily", "-n", "-f", "-c", "CONF")]
        [InlineData(1, "daily", "-f", "-c", "/nonexistent/reporting.yaml")]
        [InlineData(1, "-f", "-c", "CONF")]
        [InlineData(0, "--help")]
        public void CommandLineErrorsQueueNothing(int _code, params string[] _args)
        {
            // Attribute arguments must be constants, so "CONF" is replaced here with the per-test
            // config path.
            Assert.Equal(_code, Run("", Array.ConvertAll(_args, a => a == "CONF" ? _mConf : a)).Code);
            Assert.Null(Queue());
        }

        [Fact]
        public void DefaultConfigAndLogConfigAreUsedWithoutC()
        {
            // HOME is empty, so the default config is missing and the run fails.
            var run = Run("", "daily", "-f");
            Assert.Equal(1, run.Code);
            Assert.Contains("Some Error Occurred !!", run.Err);

            // The example log config writes ~/.local/state/cbu/reporting.log with ApplicationEnv.
            string cbu = Directory.CreateDirectory(Path.Combine(_mHome, ".config", "cbu")).FullName;
            File.Copy(_mConf, Path.Combine(cbu, "reporting.yaml"));
            // The .. steps count from the path of reporting.dll itself, with the first one
            // dropping the file name.
            File.Copy(Path.Combine(Program, "../../../../../conf/reporting.log4net.config"),
                      Path.Combine(cbu, "reporting.log4net.config"));
            Assert.Equal(0, Run("", "daily", "-f").Code);
            Assert.Equal("A Daily a1@x.org,a2@x.org; B Daily b@x.org", Queue());
            // "test" is the ApplicationEnv value that WriteConf puts in the config.
            Assert.Contains("[test] INFO", File.ReadAllText(Path.Combine(_mHome, ".local/state/cbu/reporting.log")));
        }

        [Fact]
        public void SecondRunExitsWhileTheFirstHoldsTheLock()
        {
            // Without -f the first run stops at the prompt while holding the lock.
            using (Process first = Start("daily", "-c", _mConf))
            {
                // The first run holds the lock while it waits at "Queue emails? [y/N]".
                int c;
                // The loop reads single characters because the prompt has no newline; -1 ends the
                // loop if the child exits early.
                while ((c = first.StandardOutput.Read()) != '?' && c != -1)
                {
                }
                // The lock is held, so a forced second run still exits 1.
                Assert.Equal(1, Run("", "daily", "-f", "-c", _mConf).Code);
                first.StandardInput.WriteLine("y");
                first.StandardInput.Close();
                first.WaitForExit();
                Assert.Equal(0, first.ExitCode);
            }
            Assert.Equal("A Daily a1@x.org,a2@x.org; B Daily b@x.org", Queue());
        }

        private string WriteConf(string _user, string _password)
        {
            // The name is built from user and password, so configs written by the theories don't
            // overwrite the constructor's.
            string path = Path.Combine(_mHome, _user + "-" + _password + ".yaml");
            File.WriteAllText(path, $"appSetting:\n  ApplicationEnv: test\n  APP_USER: {_user}\n" +
                                    $"  APP_PWD: {_password}\n  DB_CONNECTION: {DB}\n");
            return path;
        }

        // The queue as "account type addresses; ..." in queue order, or null when it is empty.
        private static string Queue()
        {
            // string_agg over no rows yields NULL, which Sql turns into null.
            return (string)Sql("SELECT string_agg(account_id || ' ' || email_type || ' ' || " +
                               "array_to_string(recipients, ','), '; ' ORDER BY id) FROM email_queue");
        }

        private static object Sql(string _sql, params object[] _values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(DB))
            using (NpgsqlCommand cmd = new NpgsqlCommand(_sql, conn))
            {
                conn.Open();
                foreach (object value in _values)
                {
                    // Unnamed parameters bind by position to $1, $2 and so on, and arrays become
                    // PostgreSQL arrays.
                    cmd.Parameters.Add(new NpgsqlParameter { Value = value });
                }
                object result = cmd.ExecuteScalar();
                // DBNull from a NULL result is mapped to null, so callers test a single value.
                return result is DBNull ? null : result;
            }
        }

        private (int Code, string Out, string Err) Run(string _input, params string[] _args)
        {
            using (Process process = Start(_args))
            {
                // Stdin is closed after the input, so a program still waiting for an answer reads
                // end of input, which confirm treats as no.
                process.StandardInput.Write(_input);
                process.StandardInput.Close();
                // Stdout is drained asynchronously while stderr is read, so neither pipe can fill
                // and stall the child.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output.Result, error);
            }
        }

        private Process Start(params string[] _args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Program);
            foreach (string arg in _args)
            {
                start.ArgumentList.Add(arg);
            }
            // HOME decides where the child looks for its default config and log files, keeping
            // them inside the temp directory.
            start.Environment["HOME"] = _mHome;
            return Process.Start(start);
        }
    }
}
