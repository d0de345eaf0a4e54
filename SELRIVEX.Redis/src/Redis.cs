using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SELRIVEX.Redis
{
	public static class Redis
	{
		#region access redis by db number
		public enum Databases
		{
			Task = 2,
		}
		#endregion

		#region Object creation

		/// <summary>
		/// Connects once, on first use of Multiplexer; a failure in the config is cached by Lazy and
		/// rethrown on each later access, while an unreachable server is retried in the background.
		/// </summary>
		private static Lazy<ConnectionMultiplexer> lazyConnection = new Lazy<ConnectionMultiplexer>(() =>
		{
			return ConnectionMultiplexer.Connect(
				new Func<String>(() =>
			{

				JObject config = Communication.DefaultConfig.Load();
				
				// Configuration comes from the "redis" section of the config.json file: host, then
				// port, password and ssl.
				if (config == null) throw new ApplicationException("Missing 'config.json' file.");

				if (!(config["redis"] is JObject)) throw new FieldAccessException("'redis' section is not defined in the 'config.json' file.");

				StringBuilder sb = new StringBuilder();
				if (!string.IsNullOrWhiteSpace((string)config["redis"]["host"]))
				{
					sb.Append((string)config["redis"]["host"]);
				}

				// Port, password and ssl are appended only after a host is present; without a host
				// the string is only ",syncTimeout=10000,abortConnect=false".
				if ((sb.Length > 0) && !string.IsNullOrWhiteSpace((string)config["redis"]["port"]))
				{
					sb.Append(":");
					sb.Append((string)config["redis"]["port"]);
				}

				if (sb.Length > 0)
				{
					// allowAdmin is needed for the server flush commands below.
					sb.Append(",allowAdmin=true");
				}

				if ((sb.Length > 0) && !string.IsNullOrWhiteSpace((string)config["redis"]["password"]))
				{
					sb.Append(",password=");
					sb.Append((string)config["redis"]["password"]);
				}

				if ((sb.Length > 0) && !string.IsNullOrWhiteSpace((string)config["redis"]["ssl"]))
				{
					sb.Append(",ssl=");
					// The ssl value is lowercased so that values such as "True" parse as a
					// boolean.
					sb.Append(((string)config["redis"]["ssl"]).ToLower());
				}

				// The 10-second synchronous timeout applies to all blocking calls, including those
				// in the retry loop.
				sb.Append(",syncTimeout=10000");
				// Connect returns even when the server can't be reached yet, and keeps reconnecting.
				sb.Append(",abortConnect=false");
				return sb.ToString();

			})());

		});


		public static ConnectionMultiplexer Multiplexer
		{
			get
			{
				return lazyConnection.Value;
			}
		}
		#endregion

		public static ISubscriber PubSub()
		{
			var connection = Multiplexer;
			if (connection == null)
			{
				throw new ConfigurationErrorsException();
			}
			return connection.GetSubscriber();
		}

		/// <summary>
		/// Clears every database on every endpoint, not only the task database.
		/// </summary>
		public static void FlushAllDatabases()
		{
			var connection = Multiplexer;
			if (connection == null)
			{
				throw new ConfigurationErrorsException();
			}

			var endpoints = connection.GetEndPoints();
			foreach (var endpoint in endpoints)
			{
				try
				{
					var server = connection.GetServer(endpoint);
					if (server != null)
					{
						server.FlushAllDatabases();
					}
				}catch
				{
					throw;
				}
			}
		}

		public static void FlushDatabase(Databases db)
		{
			var connection = Multiplexer;
			if (connection == null)
			{
				throw new ConfigurationErrorsException();
			}

			var endpoints = connection.GetEndPoints();
			foreach (var endpoint in endpoints)
			{
				try
				{
					var server = connection.GetServer(endpoint);
					if (server != null)
					{
						server.FlushDatabase((int)db);
					}
				}
				catch
				{
					throw;
				}
			}
		}

		public static IDatabase Database(Databases db)
		{
			var connection = Multiplexer;
			if (connection == null)
			{
				throw new ConfigurationErrorsException();
			}
			return connection.GetDatabase((int)db);

		}
	}//Redis
}
