/*
 * Checks that both a "-W true" warm-up-only run and a default run with EnableCIServerWarmup=true
 * in the registry send exactly one GET /warmup to each index server that answers, log the
 * unreachable one, and prune the old orphan only in the default run.
 */
using System.IO;
using Xunit;

namespace PruneDM2Cache.Tests
{
    [Collection("sql")]
    public class WarmupTests
    {
        readonly SqlServer sql;

        public WarmupTests(SqlServer sql) => this.sql = sql;

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Warmup_SendsEachRunningIndexServerItsRequest_LogsTheOneDown_AndPrunesOnlyWhenEnabledBySetting(bool warmUpOnly)
        {
            using var instance = new Instance(sql.Port, warmUpOnly ? "" : "EnableCIServerWarmup=true");
            using var first = new IndexServer();
            using var second = new IndexServer();
            string down = $"http://127.0.0.1:{Instance.FreePort()}/";
            // The unreachable server sits between the two live ones, so its failure must not stop
            // the later server from being warmed up.
            instance.Sql($"INSERT INTO indexServer VALUES ('{first.Url}'), ('{down}'), ('{second.Url}')");
            string orphan = instance.CacheFile("job1/orphan", hoursOld: 500);

            instance.Run(warmUpOnly ? new[] { "-W", "true" } : new string[0]);

            Assert.Equal("GET /warmup ", Assert.Single(first.Requests));
            Assert.Equal("GET /warmup ", Assert.Single(second.Requests));
            Assert.Contains($"Warm-up of index server [{down}] failed", instance.LogText);
            Assert.Contains($"Index server [{second.Url}] answered the warm-up with [200]", instance.LogText);
            Assert.Equal(warmUpOnly, File.Exists(orphan));
        }
    }
}
