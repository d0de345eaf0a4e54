/*
 * Checks that FlushDatabase clears only the task database and leaves a key in database 0, that
 * FlushAllDatabases removes that key too, and that GZip.Zip followed by Unzip returns non-ASCII
 * text unchanged.
 */
using SELRIVEX.Redis;
using System;
using Xunit;

namespace SELRIVEX.Tests
{
	public class RedisTests
	{
		[Fact]
		public void FlushesEmptyTheTaskDatabaseThenAll()
		{
			DLMTaskManager.Initialize();
			var id = Guid.NewGuid();
			DLMTaskManager.EnlistTask(id, "acme", "import");
			var other = Redis.Redis.Multiplexer.GetDatabase(0);
			other.StringSet("other", "kept");

			Redis.Redis.FlushDatabase(Redis.Redis.Databases.Task);
			Assert.Null(DLMTaskManager.getTask(id));
			Assert.Equal("kept", (string)other.StringGet("other"));

			Redis.Redis.FlushAllDatabases();
			Assert.False(other.KeyExists("other"));
		}

		[Fact]
		public void GZipRoundTripsText()
		{
			const string text = "Größe – 東京 ✓";
			Assert.Equal(text, GZip.Unzip(GZip.Zip(text)));
		}
	}
}
