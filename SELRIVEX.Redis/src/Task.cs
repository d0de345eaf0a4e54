/*
 * Tracks long-running tasks in a Redis database and announces their changes over pub/sub. Each
 * task is kept twice: a string key per id holding "account|name", and a JSON taskProcess stored as
 * a field, named by the id, in a hash shared by every task of the same account.
 * EnlistTaskWithStatus creates both under a distributed lock. The update and query methods first
 * read the id key to find the hash, then read, change and write back the JSON, refreshing expiry.
 * Initialize must run first, and notify publishes each change as JSON on Channel.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Redlock.CSharp;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;


namespace SELRIVEX.Redis
{
	/// <summary>
	/// State of one task as stored in the account hash; current and length hold the values passed
	/// to TaskProgress, and data is Base64 of gzip output when compressedData is true.
	/// </summary>
	public class taskProcess
	{
		public enum taskState { running, completed, failed, terminated, queued, dequeued, created }

		public Guid id { get; set; }
		public string name { get; set; }
		public string account { get; set; }
		public taskState state { get; set; }
		public long current { get; set; }
		public long length { get; set; }

		public string message { get; set; }
		public string data { get; set; }
		public bool compressedData { get; set; }

		public DateTime? startTS { get; set; }
		public DateTime? endTS { get; set; }

	}

	public static class DLMTaskManager
	{

		/// <summary>
		/// Sets the lock and Task-database handles from the shared Redis connection; they stay null
		/// until this runs, so call it before any method that reads or writes tasks.
		/// </summary>
		public static void Initialize()
		{
			redLock = new Redlock.CSharp.Redlock(Redis.Multiplexer);
			db = Redis.Database(Redis.Databases.Task);
		}


		#region private keys
		//key prefixes

		static string keyKey = "DLMTaskManager::Keys";
		/// <summary>
		/// Prefix of the per-account hash keys, also used as the SCAN pattern in getAllTasks.
		/// </summary>
		static string accountKey = "DLMTaskManager::Account";
		
		#endregion

		/* Redis Used Keys
		 * 
		 * id hash to key name/account/id
		 * key name/account/id
		 * 
		*/
		//generate redis key from guid
		static Func<Guid, RedisValue> idhash = (Guid id) => id.ToString();
		/// <summary>
		/// The key is built from the account alone, so every task of one account, whatever its
		/// name, lands in the same hash.
		/// </summary>
		static Func<string, string, string> getNameAccountKey = (account, name) => $"{accountKey}::{account}";
		static Func<Guid, string> getIdKey = (Guid id) => $"{keyKey}::{id.ToString()}";
		static Func<string, string, string> composeNameAccountValue = (account, name) => $"{account}|{name}";
		/// <summary>
		/// "acct|job" decodes to ("acct","job"); null or a value without '|' gives null, which
		/// callers treat as an unknown id; extra parts are dropped, so "a|b|c" gives ("a","b").
		/// </summary>
		static Func<string, Tuple<string,string>> decodeNameAccountValue = (string value) =>
		{
			if (value == null) return null;
			string[] items = value.Split('|');
			if (items.Length < 2) return null;
			return new Tuple<string, string>(items[0], items[1]);
		};
		private static Redlock.CSharp.Redlock redLock;
		private static IDatabase db;
		/// <summary>
		/// Also used as seconds for the enlist lock.
		/// </summary>
		const int keyLifeSpan = 10; // set life span for redis keys, in minutes

		/// <summary>
		/// Runs the action up to MAX_RETRY (3) times, sleeping 100 ms after each of the first two
		/// failures and rethrowing the third; the whole action is repeated, so writes or
		/// notifications it made before failing run again.
		/// </summary>
		static void executeRedis(Action a)
		{
			const int MAX_RETRY = 3;


			for (var x = 0; x < MAX_RETRY; x++)
			{
				try
				{
					a();
				}
				catch
				{
					if (x < MAX_RETRY-1) Thread.Sleep(100);
					else throw;
					continue;
				}//catch
				break;
			}//for retries

		}//executeRedis



		public enum enlistResult { dlmError, OK, idExists, activeTaskExists};
		/// <summary>
		/// Enlists with notification and default data settings, returning only the result code.
		/// </summary>
		public static enlistResult EnlistTask(Guid id, string account, string name, int redisLifeSpanOverride = keyLifeSpan)
		{

			return EnlistTaskWithStatus(id, account, name, redisLifeSpanOverride, true).Item1;

		}


		/// <summary>
		/// Registers a new task under one lock on keyKey shared by every enlistment, so the
		/// duplicate check and the writes can't interleave with another enlistment. Returns
		/// dlmError with a message when locking or Redis fails, idExists when the id key is still
		/// present, otherwise OK.
		/// </summary>
		public static Tuple<enlistResult, string> EnlistTaskWithStatus(
			Guid id,
			string account,
			string name,
			int redisLifeSpanOverride = keyLifeSpan,
			bool flagNotify = true,
			String data = null,
			bool compressData = true,
			taskProcess.taskState state = taskProcess.taskState.running)
		{


			// The lock lasts keyLifeSpan seconds (10 s), while the stored keys live
			// redisLifeSpanOverride minutes.
			var success = redLock.Lock(keyKey, new TimeSpan(0, 0, keyLifeSpan), out Redlock.CSharp.Lock myLock);
			if (!success)
			{
				return new Tuple<enlistResult, string>(enlistResult.dlmError, "Redis Lock Error");
			}

			try
			{
				bool keyexists = false;

				executeRedis(()=> keyexists = db.KeyExists(getIdKey(id)));
				if (keyexists)
				{
					return new Tuple<enlistResult, string>(enlistResult.idExists, "Duplicate Task Key Exists.");
				}

				// compressedData records compressData even when data is null, and CompleteTask
				// later uses that flag to decide whether to compress its own data.
				if (data != null && compressData)
				{
					data = Convert.ToBase64String(GZip.Zip(data));
				}

				taskProcess t = new taskProcess() {
					account = account,
					name = name,
					id = id,
					state = state,
					startTS = DateTime.UtcNow,
					data = data,
					compressedData = compressData,
				};

				executeRedis(() =>
				{
					// KeyExpire resets the TTL of the whole account hash, so enlisting one task
					// also extends the life of every other task of that account.
					db.StringSet(getIdKey(id), composeNameAccountValue(account, name), TimeSpan.FromMinutes(redisLifeSpanOverride));
					db.HashSet(getNameAccountKey(account, name), idhash(id), JsonConvert.SerializeObject(t));
					db.KeyExpire(getNameAccountKey(account,name), TimeSpan.FromMinutes(redisLifeSpanOverride));
				});
				if (flagNotify)
				{
					notify(cmdStarted, null, t);
				}
				return new Tuple<enlistResult, string>(enlistResult.OK, "Success");
			}
			catch (Exception ex)
			{
				return new Tuple<enlistResult, string>(enlistResult.dlmError, ex.Message);
			}
			finally
			{
				// Runs on every path through the try, including the early idExists return, so the
				// lock is always released once taken.
				redLock.Unlock(myLock);
			}
		}

		//Remove the task from manager.  This should be the last call to the manager for this id.  No notifications, its completed or failed!
		public static void DeleteTask(Guid id)
		{
			// Removes the task's field from its account hash, then its id key; if the id key has
			// expired or was never set, nothing is removed, and the hash itself remains for other
			// tasks.
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				db.HashDelete(getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2), idhash(id));
				db.KeyDelete(getIdKey(id));
				
			});
		}

		//close the task out with success!
		public static void CompleteTask(Guid id, string message = null, bool flagNotify = true, String data = null, Boolean onlyWhenNotCompleted = false)
		{
			// Does nothing when the id key or hash field is missing. The given data replaces the
			// stored data, so passing null clears it, and it is compressed only if the task was
			// enlisted with compression. The notification goes out before the JSON is written
			// back.
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var t = JsonConvert.DeserializeObject<taskProcess>(v);

					// abort complete on a task already completed?
					if ((onlyWhenNotCompleted) && t.state == taskProcess.taskState.completed) return;

					if (data != null && t.compressedData)
					{
						data = Convert.ToBase64String(GZip.Zip(data));
					}

					t.endTS = DateTime.UtcNow;
					t.message = message;
					t.data = data;
					t.state = taskProcess.taskState.completed;
					if (flagNotify)
					{
						notify(cmdCompleted, message, t);
					}
					db.HashSet(key, idhash(id), JsonConvert.SerializeObject(t));
					db.KeyExpire(key, TimeSpan.FromMinutes(keyLifeSpan));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(keyLifeSpan));
				}
			});
			
		}

		//close the task out with termination!
		public static void TerminateTask(Guid id, string message = null)
		{
			// Unlike CompleteTask this always notifies and keeps the stored data.
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var t = JsonConvert.DeserializeObject<taskProcess>(v);
					t.endTS = DateTime.UtcNow;
					t.message = message;
					t.state = taskProcess.taskState.terminated;
					notify(cmdTerminated, message, t);
					db.HashSet(key, idhash(id), JsonConvert.SerializeObject(t));
					db.KeyExpire(key, TimeSpan.FromMinutes(keyLifeSpan));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(keyLifeSpan));
				}
			});
			
		}

		public static bool IsQueued(Guid id)
		{
			bool t = false;
			executeRedis(()=>
			{

				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);
				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var tp = JsonConvert.DeserializeObject<taskProcess>(v);
					t = tp.state == taskProcess.taskState.queued;
					// Reading the state sets both keys to 30 minutes, longer than the keyLifeSpan
					// used elsewhere; any later update sets them back to 10.
					db.KeyExpire(key, TimeSpan.FromMinutes(30));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(30));
				}

			});
			return t;

		}
		public static bool IsTerminated(Guid id)
		{
			// Returns false for an unknown or expired id as well as for any state other than
			// terminated.
			bool t = false;
			executeRedis(()=>
			{

				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);
				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var tp =JsonConvert.DeserializeObject<taskProcess>(v);
					t = tp.state == taskProcess.taskState.terminated;
					db.KeyExpire(key, TimeSpan.FromMinutes(keyLifeSpan));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(keyLifeSpan));
				}

			});
			return t;

		}

		//close the task out with failure
		public static void TaskFailed(Guid id, string message = null)
		{
			// Same steps as TerminateTask, marking the task failed and publishing cmdFailed.
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var t = JsonConvert.DeserializeObject<taskProcess>(v);
					t.endTS = DateTime.UtcNow;
					t.message = message;
					t.state = taskProcess.taskState.failed;
					notify(cmdFailed, message, t);
					db.HashSet(key, idhash(id), JsonConvert.SerializeObject(t));
					db.KeyExpire(key, TimeSpan.FromMinutes(keyLifeSpan));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(keyLifeSpan));
				}
			});
			
		}

		/// <summary>
		/// Stores position, length and message, and replaces the state only when one is given.
		/// </summary>
		public static void TaskProgress(Guid id, long position, long length, string message, bool flagNotify = true, taskProcess.taskState? state = null)
		{
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var t = JsonConvert.DeserializeObject<taskProcess>(v);
					t.message = message;
					t.current = position;
					t.length = length;
					if (state.HasValue)
					{
						t.state = state.Value;
					}

					// Notifies only when the state is running or was passed in: a task stored as
					// completed and updated with state null is saved silently, while passing state
					// queued announces it.
					if (t.state == taskProcess.taskState.running || state.HasValue)
					{
						if (flagNotify)
						{
							notify(cmdProgress, message, t);
						}
					}
					db.HashSet(key, idhash(id), JsonConvert.SerializeObject(t));
					db.KeyExpire(key, TimeSpan.FromMinutes(keyLifeSpan));
					db.KeyExpire(getIdKey(id), TimeSpan.FromMinutes(keyLifeSpan));
				}
			});
			
		}

		/// <summary>
		/// Returns null for an unknown or expired id; otherwise data comes back decompressed.
		/// </summary>
		public static taskProcess getTask(Guid id)
		{
			taskProcess t = null;
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					t = JsonConvert.DeserializeObject<taskProcess>(v);

					// If the stored data isn't valid Base64 gzip, the exception is swallowed and
					// data stays as stored.
					try
					{
						if (!string.IsNullOrEmpty(t.data) && t.compressedData)
						{
							t.data = GZip.Unzip(Convert.FromBase64String(t.data));
						}
					} catch (Exception) {
						//supress
					}
				}
			});
			
			return t;
		}

		/// <summary>
		/// Returns every task in one hash with data dropped, or null when the hash holds no
		/// non-empty values.
		/// </summary>
		static taskProcess[] _getTasks(string hashkey)
		{
			taskProcess[] taskProcesses = null;

			executeRedis(()=>
			{
				var allValues = db.HashGetAll(hashkey);
				if (allValues == null || !allValues.Any()) return;

				List<taskProcess> tasks = new List<taskProcess>();

				foreach (var entry in allValues)
				{
					if (!string.IsNullOrEmpty(entry.Value))
					{
						var t = JsonConvert.DeserializeObject<taskProcess>(entry.Value);
						t.data = null; // take data out of this one, otherwise list gets big!
						tasks.Add(t);
					}
				}

				taskProcesses = tasks.Any() ? tasks.ToArray() : null;
			});
			return taskProcesses;
		}


		/// <summary>
		/// Keeps tasks whose name matches, or all of them when name is "*"; unlike _getTasks, data
		/// is returned as stored, still Base64 gzip when compressedData is set.
		/// </summary>
		public static taskProcess[] getTasks(string account, string name)
		{
			taskProcess[] taskProcesses = null;

			executeRedis(()=>
			{
				var key = getNameAccountKey(account, name);
				var allValues = db.HashGetAll(key);
				if (allValues == null || !allValues.Any()) return;

				List<taskProcess> tasks = new List<taskProcess>();

				foreach (var entry in allValues)
				{
					if (!string.IsNullOrEmpty(entry.Value))
					{
						var t = JsonConvert.DeserializeObject<taskProcess>(entry.Value);
						if ("*".Equals(name) || t.name == name) tasks.Add(t);
					}
				}

				taskProcesses = tasks.Any() ? tasks.ToArray() : null;
			});
			return taskProcesses;

		}

		/// <summary>
		/// Publishes a command and message with the task's current state without changing what is
		/// stored; does nothing for an unknown id.
		/// </summary>
		static void _chat(Guid id, string command, string message)
		{
			executeRedis(()=>
			{
				var nameaccountValue = decodeNameAccountValue((string)db.StringGet(getIdKey(id)));
				if (nameaccountValue == null) return;

				var key = getNameAccountKey(nameaccountValue.Item1, nameaccountValue.Item2);

				RedisValue v = db.HashGet(key, idhash(id));
				if (!string.IsNullOrEmpty(v))
				{
					var t = JsonConvert.DeserializeObject<taskProcess>(v);
					notify(command, message, t);
				}
			});
			
		}

		public static void Chat(Guid id, string message)
		{
			_chat(id, "chat", message);
		}
		public static void NotifyError(Guid id, string message)
		{
			_chat(id, cmdError, message);
		}

		/// <summary>
		/// The message holds command, message and the task JSON with its data field removed;
		/// FireAndForget means Publish doesn't wait for the server's reply.
		/// </summary>
		static void notify(string commandword, string message, taskProcess tp)
		{
			JObject jobj = new JObject();
			jobj["command"] = commandword;
			jobj["message"] = message;
			if (tp != null)
			{
				var jtask = JObject.FromObject(tp);
				jtask.Remove("data");
				jobj["data"] = jtask;
			}
			Redis.PubSub().Publish(Channel, jobj.ToString(), CommandFlags.FireAndForget);
		}

		public const string Channel = "DLMTaskManager.Channel";
		public const string cmdFailed = "failed";
		public const string cmdStarted = "started";
		public const string cmdError = "error";
		public const string cmdTerminated = "terminated";
		public const string cmdCompleted = "completed";
		public const string cmdProgress = "progress";

		// all tasks!
		public static taskProcess[] getAllTasks()
		{
			try
			{
				taskProcess[] taskProcesses = null;

				// SCAN walks keys matching the account prefix and each hash is read by _getTasks
				// on its own thread-pool task, collecting into a ConcurrentBag since those tasks
				// add concurrently. The bag and task list are created inside the retried action,
				// so a retry starts empty. The result is null when no task is found.
				executeRedis(()=>
				{
					ConcurrentBag<taskProcess> bag = new ConcurrentBag<taskProcess>();
					List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();

					// Follows the SCAN cursor from 0 until it comes back to 0; COUNT 20000 is only
					// a hint for the size of each batch.
					string cursor = "0";
					do
					{
						RedisResult r = db.Execute("scan", new string[] { cursor, "MATCH", $"{accountKey}::*", "COUNT", "20000" });
						// A null reply or one lacking cursor and keys ends the action without
						// waiting for tasks already started, leaving the result null.
						if (r == null) return;

						RedisResult[] cursorAndKeys = (RedisResult[])r;
						if (cursorAndKeys.Length < 2) return;

						cursor = (string)cursorAndKeys[0];
						foreach (var key in (RedisKey[])cursorAndKeys[1])
						{
							tasks.Add(System.Threading.Tasks.Task.Run(()=>
							{
								var tps = _getTasks(key);
								if (tps == null) return;
								foreach (var tp in tps) bag.Add(tp);
							}));

						}
					} while (cursor != "0");
					// A failure in any per-hash read surfaces here as an AggregateException, which
					// executeRedis retries from a fresh scan.
					System.Threading.Tasks.Task.WaitAll(tasks.ToArray());
					taskProcesses = bag.Any() ? bag.ToArray() : null;
				});

				return taskProcesses;
			}
			catch
			{
				throw;
			}
		}
		
	}//DLMTaskManager


}//namespace
