/*
 * Exercises DLMTaskManager against a live Redis task database: enlisting, progress, completion,
 * termination, failure, listing, deletion and pub/sub notifications. Each test makes fresh Guid
 * ids, and the listing test uses Guid account names, so tasks left under "acme" by other tests
 * cannot upset its exact matches. The constructor calls Initialize again for each test, because
 * xUnit builds a new instance for every test.
 */
using Newtonsoft.Json.Linq;
using SELRIVEX.Redis;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static SELRIVEX.Redis.taskProcess;

// The classes share one static connection and flush the server: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELRIVEX.Tests
{
	public class TaskManagerTests
	{
		/// <summary>
		/// Raw handle on the task database. It is used to read key lifetimes and to write filler
		/// keys that the manager does not own.
		/// </summary>
		readonly IDatabase db = Redis.Redis.Database(Redis.Redis.Databases.Task);

		public TaskManagerTests()
		{
			DLMTaskManager.Initialize();
		}

		[Fact]
		public void EnlistStoresTheTaskOnceAndHonoursItsLifeSpan()
		{
			var id = Guid.NewGuid();
			var enlisted = DLMTaskManager.EnlistTaskWithStatus(id, "acme", "import", data: "données ✓");
			Assert.Equal(DLMTaskManager.enlistResult.OK, enlisted.Item1);

			var t = DLMTaskManager.getTask(id);
			Assert.Equal(taskState.running, t.state);
			Assert.Equal("données ✓", t.data);
			Assert.Equal(DLMTaskManager.enlistResult.idExists, DLMTaskManager.EnlistTask(id, "acme", "import"));

			var shortLived = Guid.NewGuid();
			Assert.Equal(DLMTaskManager.enlistResult.OK, DLMTaskManager.EnlistTask(shortLived, "acme", "import", 1));
			// Enlisting with a life span of 1 must give the task key a positive TTL under one
			// minute. The next assertion expects the account key to get such a TTL as well.
			Assert.InRange(db.KeyTimeToLive($"DLMTaskManager::Keys::{shortLived}").Value, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
			Assert.InRange(db.KeyTimeToLive("DLMTaskManager::Account::acme").Value, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(1));
		}

		[Fact]
		public void ProgressIsStoredAndCanQueueTheTask()
		{
			var id = Guid.NewGuid();
			DLMTaskManager.EnlistTask(id, "acme", "import");

			DLMTaskManager.TaskProgress(id, 50, 200, "half way");
			var t = DLMTaskManager.getTask(id);
			Assert.Equal((50L, 200L, "half way"), (t.current, t.length, t.message));
			// Progress alone keeps the task out of the queue. IsQueued only turns true once state
			// queued is passed.
			Assert.False(DLMTaskManager.IsQueued(id));

			DLMTaskManager.TaskProgress(id, 0, 200, "waiting", state: taskState.queued);
			Assert.True(DLMTaskManager.IsQueued(id));
		}

		[Fact]
		public void TasksEndCompletedTerminatedOrFailed()
		{
			var done = Guid.NewGuid();
			DLMTaskManager.EnlistTask(done, "acme", "import");
			DLMTaskManager.CompleteTask(done, "done", data: "résultat");
			// With onlyWhenNotCompleted set, this second completion is ignored, so the first
			// message and data remain.
			DLMTaskManager.CompleteTask(done, "again", data: "other", onlyWhenNotCompleted: true);
			var t = DLMTaskManager.getTask(done);
			Assert.Equal((taskState.completed, "done", "résultat"), (t.state, t.message, t.data));
			Assert.NotNull(t.endTS);

			var stopped = Guid.NewGuid();
			DLMTaskManager.EnlistTask(stopped, "acme", "import");
			Assert.False(DLMTaskManager.IsTerminated(stopped));
			DLMTaskManager.TerminateTask(stopped, "stop");
			Assert.True(DLMTaskManager.IsTerminated(stopped));

			var broken = Guid.NewGuid();
			DLMTaskManager.EnlistTask(broken, "acme", "import");
			DLMTaskManager.TaskFailed(broken, "boom");
			Assert.Equal(taskState.failed, DLMTaskManager.getTask(broken).state);
		}

		[Fact]
		public void TasksAreListedByAccountAndName()
		{
			string account = Guid.NewGuid().ToString(), other = Guid.NewGuid().ToString();
			Guid import = Guid.NewGuid(), export = Guid.NewGuid(), elsewhere = Guid.NewGuid();
			DLMTaskManager.EnlistTask(import, account, "import");
			DLMTaskManager.EnlistTask(export, account, "export");
			DLMTaskManager.EnlistTask(elsewhere, other, "import");

			Assert.Equal(new[] { import }, DLMTaskManager.getTasks(account, "import").Select(t => t.id));
			Assert.Equal(new[] { export, import }.OrderBy(g => g), DLMTaskManager.getTasks(account, "*").Select(t => t.id).OrderBy(g => g));
			// An account with no tasks gives null, not an empty sequence.
			Assert.Null(DLMTaskManager.getTasks(Guid.NewGuid().ToString(), "*"));

			// More keys than one SCAN batch covers: every account is still listed.
			var filler = Enumerable.Range(0, 50000).Select(i => new KeyValuePair<RedisKey, RedisValue>($"filler::{i}", i)).ToArray();
			// Filler keys in the same database spread the task keys over many SCAN batches. They
			// are deleted before the assertions run, so a failing assertion cannot leave them
			// behind.
			db.StringSet(filler);
			var many = Enumerable.Range(0, 20).Select(_ => Guid.NewGuid()).ToList();
			many.ForEach(id => DLMTaskManager.EnlistTask(id, id.ToString(), "import"));
			// Each of the 20 tasks sits under its own account, so this checks that getAllTasks
			// reaches every account.
			var all = DLMTaskManager.getAllTasks().Select(t => t.id).ToList();
			db.KeyDelete(filler.Select(f => f.Key).ToArray());
			Assert.Contains(import, all);
			Assert.Contains(elsewhere, all);
			Assert.Empty(many.Except(all));
		}

		[Fact]
		public void DeletedTaskIsGone()
		{
			var id = Guid.NewGuid();
			DLMTaskManager.EnlistTask(id, "acme", "import");
			DLMTaskManager.DeleteTask(id);
			Assert.Null(DLMTaskManager.getTask(id));
		}

		[Fact]
		public void SubscribersHearEachStepWithoutTheData()
		{
			var heard = new ConcurrentQueue<JObject>();
			var channel = RedisChannel.Literal(DLMTaskManager.Channel);
			Action<RedisChannel, RedisValue> handler = (c, m) => heard.Enqueue(JObject.Parse(m));
			Redis.Redis.PubSub().Subscribe(channel, handler);
			try
			{
				var id = Guid.NewGuid();
				DLMTaskManager.EnlistTaskWithStatus(id, "acme", "import", data: "secret");
				DLMTaskManager.TaskProgress(id, 1, 2, "step");
				DLMTaskManager.Chat(id, "hello");
				DLMTaskManager.NotifyError(id, "oops");
				DLMTaskManager.CompleteTask(id, "done", data: "secret");

				// Handlers run asynchronously. The test waits up to five seconds for all five
				// messages and lets the assertions report any that are missing.
				SpinWait.SpinUntil(() => heard.Count >= 5, TimeSpan.FromSeconds(5));
				// The commands are sorted because delivery order is not checked. Each call must
				// yield exactly one message.
				Assert.Equal(new[] { "chat", "completed", "error", "progress", "started" }, heard.Select(j => (string)j["command"]).OrderBy(c => c));
				Assert.All(heard, j =>
				{
					Assert.Equal(id, (Guid)j["data"]["id"]);
					// Every notification carries the task id but leaves out the data payload, even
					// though enlist and completion both passed "secret".
					Assert.Null(j["data"]["data"]);
				});
			}
			finally
			{
				// Removing only this handler stops it from collecting messages from later tests
				// that share the static connection.
				Redis.Redis.PubSub().Unsubscribe(channel, handler);
			}
		}
	}
}
