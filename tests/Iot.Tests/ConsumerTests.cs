/*
 * Runs the example host as a child process on a Consumer copy of the settings, since the plug-in's
 * container is static and the in-process fixture is already a Commercial install. A temporary
 * folder gets the edited host.json and a hand-made store holding one customAddOn command created
 * two hours earlier. The host is driven by a script on standard input, then its log, its final
 * output and the store are checked, and the folder is removed.
 */
using System.Diagnostics;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Iot.Tests
{
    /// <summary>A Consumer install, run as the example host in a child process (the plug-in's container is static).</summary>
    [Collection("plugin")]
    public class ConsumerTests
    {
        [Fact]
        public void ConsumerStartRegistersNoCommercialEventsAndDeletesExpiredCommands()
        {
            string dir = Directory.CreateTempSubdirectory("iot-consumer").FullName;
            // Only the quoted "Commercial" value is swapped; every other setting is kept as the
            // test build has it.
            string settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host.json")).Replace("\"Commercial\"", "\"Consumer\"");
            // The copy's RemoteActionServicePort is set to 0 in place of the configured number.
            File.WriteAllText(Path.Combine(dir, "host.json"), System.Text.RegularExpressions.Regex.Replace(settings, "\"RemoteActionServicePort\": \\d+", "\"RemoteActionServicePort\": 0"));
            string db = "Data Source=" + Path.Combine(dir, "IoTDataAccessDb.db");
            using (var con = new SqliteConnection(db))
            {
                con.Open();
                using var cmd = con.CreateCommand();
                // Creates IotCommand with the plug-in's column set, so the host finds an existing
                // table holding one customAddOn row.
                cmd.CommandText = "CREATE TABLE IotCommand (Id integer primary key autoincrement, RecievedCommand TEXT, DtVersion INTEGER, CommandType TEXT, Priority INTEGER, IsWaitingForEvent INTEGER, RetryCount INTEGER, CreatedDate INTEGER, IsNotificationShown INTEGER, Origin TEXT);"
                    + "INSERT INTO IotCommand (RecievedCommand, DtVersion, CommandType, Priority, IsWaitingForEvent, RetryCount, CreatedDate, IsNotificationShown, Origin)"
                    + " VALUES ('{\"ExpiryDt\": 1893456000, \"Id\": [\"old\"]}', 3, 'customAddOn', 1, 0, 0, $created, 0, '')";
                // CreatedDate is in Unix seconds, two hours back; the test expects this row
                // deleted by the start.
                cmd.Parameters.AddWithValue("$created", DateTimeOffset.Now.AddHours(-2).ToUnixTimeSeconds());
                cmd.ExecuteNonQuery();
            }

            // The host's build folder is found by replacing the tests/Iot.Tests segment of this
            // test's output path with example/Host.
            string hostDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "Iot.Tests"), Path.Combine("example", "Host")), "Host.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{hostDll}\" host.json") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var host = Process.Start(start);
            // Standard error is read in the background before anything is written, so the child
            // cannot stall on a full pipe.
            var log = host.StandardError.ReadToEndAsync();
            host.StandardInput.Write("wait 2\nevent PassiveNotificationAgentEvent\nreported\nquit\n");
            // Closing input after the script means the host sees end of input once its commands
            // are read.
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result;
            Assert.True(host.WaitForExit(10000));

            Assert.Contains("IOT connection initialized: True", log.Result);
            // Zero handlers shows the Consumer start registered nothing for this event.
            Assert.Contains("RaiseEvent PassiveNotificationAgentEvent: 0 handler(s)", log.Result);
            Assert.EndsWith("{}", output.Trim());
            using var check = new SqliteConnection(db);
            check.Open();
            using var count = check.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM IotCommand";
            // The seeded row is gone, so start removed it.
            Assert.Equal(0L, (long)count.ExecuteScalar());
            Directory.Delete(dir, true);
        }
    }
}
