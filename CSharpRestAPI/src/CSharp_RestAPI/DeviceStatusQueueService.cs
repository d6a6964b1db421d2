/*
 * Holds one DeviceStatusQueue per device id, created lazily the first time any operation names
 * that id. ClearQueue empties a queue but never removes it, so an id keeps its queue once created.
 */
using CashDeviceAPIServer.Controllers;
using System.Text.Json;

namespace CSharp_RestAPI
{
    public class DeviceStatusQueueService : IDeviceStatusQueueService
    {
        // Device threads enqueue while requests read, so the map of queues is a concurrent one
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CashDeviceController.DeviceStatusQueue> queues = new();

        /// <summary>
        /// TryGetValue avoids building a queue on the common path. If two threads race, GetOrAdd
        /// returns the stored winner, so both threads use the same queue.
        /// </summary>
        private CashDeviceController.DeviceStatusQueue GetOrCreateQueue(string deviceId)
        {
            if (!queues.TryGetValue(deviceId, out var queue))
            {
                queue = new CashDeviceController.DeviceStatusQueue();
                queue = queues.GetOrAdd(deviceId, queue);
            }

            return queue;
        }

        public void ClearQueue(string deviceId)
        {
            if (queues.TryGetValue(deviceId, out var queue))
            {
                queue.Clear();
            }
        }

        public void Enqueue(string deviceId, CashDeviceController.IEventResponse response)
        {
            var queue = GetOrCreateQueue(deviceId);
            queue.Enqueue(response);
        }

        public bool TryDequeue(string deviceId, out CashDeviceController.IEventResponse response)
        {
            // Reading for an id that has never had events creates an empty queue for it and
            // returns false.
            var queue = GetOrCreateQueue(deviceId);
            return queue.TryDequeue(out response);
        }

        public IEnumerable<CashDeviceController.IEventResponse> GetAllItems(string deviceId)
        {
            var queue = GetOrCreateQueue(deviceId);
            return queue.GetAllItems();
        }
    }
}
