/*
 * Declares per-device queues of CashDeviceController event responses, keyed by device ID, with
 * enqueue, a dequeue attempt reporting success through its bool result, listing and clearing.
 */
using CashDeviceAPIServer.Controllers;

namespace CSharp_RestAPI
{
    public interface IDeviceStatusQueueService
    {
        void Enqueue(string deviceId, CashDeviceController.IEventResponse response);
        bool TryDequeue(string deviceId, out CashDeviceController.IEventResponse response);
        IEnumerable<CashDeviceController.IEventResponse> GetAllItems(string deviceId);
        void ClearQueue(string deviceId);
    }
}
