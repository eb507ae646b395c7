/*
 * Tests the Hangfire setup that AddSqliteHangfire registers: one runs a job through a server
 * against a SQLite file and checks what it wrote, and the other checks that a blank connection
 * string leaves no current storage. Configure resolves IGlobalConfiguration from the provider and
 * discards it.
 */
using System;
using System.IO;
using System.Threading;
using Hangfire;
using Hangfire.Console;
using Hangfire.PerformContextAccessor;
using Microsoft.Extensions.DependencyInjection;
using SQLite;
using Xunit;

namespace NET.Extensions.Hangfire.Sqlite.Tests
{
    public class HangfireOption
    {
        public string ConnectionString { get; set; }
    }

    public static class Jobs
    {
        /// <summary>
        /// The accessor holds a context only while a job is being performed.
        /// </summary>
        public static void Write(string text) => PerformContextAccessor.PerformContext.WriteLine(text);
    }

    public class ServiceCollectionExtensionTests
    {
        private static void Configure(string connectionString)
        {
            new ServiceCollection()
                .Configure<HangfireOption>(o => o.ConnectionString = connectionString)
                .AddSqliteHangfire<HangfireOption>(o => o.ConnectionString)
                .BuildServiceProvider()
                .GetRequiredService<IGlobalConfiguration>();
        }

        [Fact]
        public void EnqueuedJobRunsAndStoresItsConsoleLine()
        {
            // A fresh temporary file keeps each run on its own database.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            Configure(path);
            var id = BackgroundJob.Enqueue(() => Jobs.Write("written by the job"));
            using var server = new BackgroundJobServer();
            using var connection = JobStorage.Current.GetConnection();
            // Polls for up to 30 seconds; the null check covers the time before the job has any
            // state.
            Assert.True(SpinWait.SpinUntil(() => connection.GetStateData(id)?.Name == "Succeeded", 30000));
            using var db = new SQLiteConnection(path);
            // The console line must appear in exactly one row of the Set table.
            Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM [Set] WHERE Value LIKE ?", "%written by the job%"));
        }

        [Fact]
        public void BlankConnectionStringSetsNoStorage()
        {
            // Clears storage left by another test, so the throw shows that Configure set none.
            JobStorage.Current = null;
            Configure(" ");
            Assert.Throws<InvalidOperationException>(() => JobStorage.Current);
        }
    }
}
