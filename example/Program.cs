/*
 * Subscribes to the task manager's channel before Initialize and any task call, so the handler
 * prints each notification that the later enlist, progress and complete steps publish. The task is
 * then read back alone and through its account's listing, and finally deleted.
 */
using SELRIVEX.Redis;
using SELRIVEX.Utilities;
using StackExchange.Redis;
using System;
using System.Threading;

// Geocodes an address, then runs one task through DLMTaskManager and prints its notifications.
var place = Geo.GetLatLng("9336 Civic Center Dr", "Beverly Hills", "CA", "90210");
Console.WriteLine($"Geo.GetLatLng: {place?.Item1}, {place?.Item2}");

Redis.PubSub().Subscribe(RedisChannel.Literal(DLMTaskManager.Channel), (channel, message) => Console.WriteLine($"notification: {message}"));
DLMTaskManager.Initialize();

var id = Guid.NewGuid();
Console.WriteLine($"EnlistTaskWithStatus: {DLMTaskManager.EnlistTaskWithStatus(id, "acme", "import", data: "rows.csv")}");
DLMTaskManager.TaskProgress(id, 50, 100, "half way");
DLMTaskManager.CompleteTask(id, "done", data: "100 rows imported");

var task = DLMTaskManager.getTask(id);
Console.WriteLine($"getTask: {task.name} {task.state} {task.current}/{task.length} {task.message} data={task.data}");
// The name "*" lists every task under the account "acme", whatever its name.
foreach (var t in DLMTaskManager.getTasks("acme", "*"))
{
	Console.WriteLine($"getTasks: {t.id} {t.name} {t.state}");
}

DLMTaskManager.DeleteTask(id);
Thread.Sleep(500); // let the last notifications arrive
