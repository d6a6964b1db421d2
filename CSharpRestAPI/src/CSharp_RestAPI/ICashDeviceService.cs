/*
 * Declares the operations for keeping cash devices by device ID: fetching one or all, adding,
 * removing, checking existence and setting or reading a per-device auto-accept flag.
 */
using CashDeviceAPIServer.Controllers;
using MELMELIN;

namespace CSharp_RestAPI
{
    public interface ICashDeviceService
    {
        CashDevice GetCashDevice(string deviceId);
        IEnumerable<CashDevice> GetAllCashDevices();
        void InitialiseDevice(string deviceId, CashDevice cashDevice);
        void RemoveCashDevice(string deviceId);
        bool DeviceExists(string deviceId);
        void SetAutoAccept(string deviceId, bool enable);
        bool GetAutoAccept(string deviceId);
    }
}
