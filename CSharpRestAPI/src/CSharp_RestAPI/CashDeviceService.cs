/*
 * Keeps a registry of cash devices keyed by id and turns each device's events into response
 * objects on a per-device status queue. InitialiseDevice wires five handlers per device, and
 * RemoveCashDevice undoes them using the same stored delegate instances. Every handler enqueues
 * onto the shared IDeviceStatusQueueService, and ESCROW cash events may also trigger an automatic
 * AcceptFromEscrow. The device map and the handler map are filled and emptied together. The
 * auto-accept flags are kept apart from them and survive a device's removal and re-initialisation.
 */
using CashDeviceAPIServer.Controllers;
using MELMELIN;
using MELMELIN.Events;
using System.Diagnostics;
using CSharp_RestAPI;

namespace CSharp_RestAPI
{
    public class CashDeviceService : ICashDeviceService
    {
        /// <summary>
        /// Shared with whatever reads device events, and every private handler below writes into it
        /// under the device id.
        /// </summary>
        private readonly IDeviceStatusQueueService _statusQueue;
        // The device threads look devices up while requests add and remove them
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CashDevice> cashDevices = new();
        /// <summary>
        /// Maps device id to handler name to the exact delegate subscribed. Unsubscribing needs
        /// that same instance, because writing the lambda again would create a new delegate that -=
        /// would not match.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Dictionary<string, Delegate>> eventHandlers = new();
        /// <summary>
        /// A plain Dictionary, so every access goes through a lock on the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, bool> autoAcceptSettings = new Dictionary<string, bool>();

        public CashDeviceService(IDeviceStatusQueueService statusQueue)
        {
            _statusQueue = statusQueue;
        }

        public void InitialiseDevice(string deviceId, CashDevice cashDevice)
        {
            // Overwrite device if already in use
            if (cashDevices.ContainsKey(deviceId))
            {
                // Disconnects the old device, detaches its handlers and drops its queued events
                // before the new device is wired under the same id.
                RemoveCashDevice(deviceId);
                Trace.WriteLine("CashDevice overwritten");
            }

            // Initialize a dictionary to store event handlers for the device
            eventHandlers[deviceId] = new Dictionary<string, Delegate>();

            // Assign event handlers
            DeviceStateEventHandler deviceStateHandler = (sender, e) => OnDeviceStateChanged(deviceId, e);
            // The lambda captures deviceId, so each event is queued for the device it was
            // registered under rather than read from the sender.
            cashDevice.DeviceStateChangedEvent += deviceStateHandler;
            // These key strings must match the ones RemoveCashDevice looks up, or removal throws
            // KeyNotFoundException.
            eventHandlers[deviceId].Add("DeviceStateChanged", deviceStateHandler);

            CashEventHandler cashHandler = (sender, e) => OnCashEvent(deviceId, e);
            cashDevice.CashEvent += cashHandler;
            eventHandlers[deviceId].Add("CashEvent", cashHandler);

            ReplenishEventHandler replenishHandler = (sender, e) => OnReplenishEvent(deviceId, e);
            cashDevice.ReplenishEvent += replenishHandler;
            eventHandlers[deviceId].Add("ReplenishEvent", replenishHandler);

            DispenserTransactionEventHandler transactionHandler = (sender, e) => OnDispenserTransactionEvent(deviceId, e);
            cashDevice.DispenserTransactionEvent += transactionHandler;
            eventHandlers[deviceId].Add("TransactionEvent", transactionHandler);

            SetDenominationRouteFinishedEventHandler routeHandler = (sender, e) => OnSetDenominationRouteFinishedEvent(deviceId, e);
            cashDevice.SetDenominationRouteFinishedEvent += routeHandler;
            eventHandlers[deviceId].Add("RouteFinished", routeHandler);

            // Stored only after every handler is registered in eventHandlers, so a registered
            // device always has all five entries for RemoveCashDevice.
            cashDevices[deviceId] = cashDevice;
        }

        /// <summary>
        /// Does nothing but log when the id is unknown. Otherwise it disconnects, detaches, clears
        /// the queue and unregisters, in that order.
        /// </summary>
        public void RemoveCashDevice(string deviceId)
        {
            if (cashDevices.TryGetValue(deviceId, out CashDevice cashDevice))
            {
                cashDevice.Disconnect();

                // Unsubscribe from events using stored delegates
                cashDevice.DeviceStateChangedEvent -= (DeviceStateEventHandler)eventHandlers[deviceId]["DeviceStateChanged"];
                // Each stored Delegate is cast back to its concrete handler type, because event -=
                // needs the declared delegate type.
                cashDevice.CashEvent -= (CashEventHandler)eventHandlers[deviceId]["CashEvent"];
                cashDevice.ReplenishEvent -= (ReplenishEventHandler)eventHandlers[deviceId]["ReplenishEvent"];
                cashDevice.DispenserTransactionEvent -= (DispenserTransactionEventHandler)eventHandlers[deviceId]["TransactionEvent"];
                cashDevice.SetDenominationRouteFinishedEvent -= (SetDenominationRouteFinishedEventHandler)eventHandlers[deviceId]["RouteFinished"];

                // Cleanup event handlers for the device
                eventHandlers.TryRemove(deviceId, out _);

                // Empties the device's queue but leaves it in the queue service's map.
                _statusQueue.ClearQueue(deviceId);
                cashDevices.TryRemove(deviceId, out _);
            }
            else
            {
                Trace.WriteLine("Device not found or could not be removed.");
            }
        }

        /// <summary>
        /// A value can be set for an id that has no device yet, and it is not cleared by
        /// RemoveCashDevice.
        /// </summary>
        public void SetAutoAccept(string deviceId, bool enable)
        {
            lock (autoAcceptSettings)
            {
                autoAcceptSettings[deviceId] = enable;
            }
        }

        public bool GetAutoAccept(string deviceId)
        {
            lock (autoAcceptSettings)
            {
                if (autoAcceptSettings.TryGetValue(deviceId, out bool autoAccept))
                {
                    return autoAccept;
                }
                return false; // Default to false if deviceId is not found
            }
        }

        /// <summary>
        /// Returns null for an unknown id; OnCashEvent checks for this because the device can be
        /// removed between the event and the lookup.
        /// </summary>
        public CashDevice GetCashDevice(string deviceId)
        {
            if (cashDevices.TryGetValue(deviceId, out var cashDevice))
            {
                return cashDevice;
            }
            return null;
        }

        public bool DeviceExists(string deviceId)
        {
            return cashDevices.ContainsKey(deviceId);
        }

        public IEnumerable<CashDevice> GetAllCashDevices()
        {
            // ConcurrentDictionary.Values returns a snapshot, so devices added or removed
            // afterwards do not change the returned collection.
            return cashDevices.Values;
        }

        // ------ Event Handlers - Private ------ 
        private void OnDeviceStateChanged(string deviceId, DeviceStateEventArgs e)
        {
            var response = new CashDeviceController.DeviceStatusResponse
            {
                State = e.State,
            };
            _statusQueue.Enqueue(deviceId, response);
        }

        private void OnCashEvent(string deviceId, CashEventArgs e)
        {
            var response = new CashDeviceController.CashEventResponse
            {
                EventType = e.EventType,
                Value = e.Value,
                CountryCode = e.CountryCode
            };
            // Queued before any auto-accept, so a reader sees the ESCROW event ahead of whatever
            // the acceptance produces.
            _statusQueue.Enqueue(deviceId, response);

            // Check for cashbox event and auto-accept flag
            if (e.EventType == CashEvent.ESCROW && GetAutoAccept(deviceId))
            {
                // Retrieve the device and call AcceptFromEscrow
                var cashDevice = GetCashDevice(deviceId);
                if (cashDevice != null)
                {
                    try
                    {
                        // A false result or an exception is only traced and never retried. The
                        // catch keeps the failure from reaching the device code that raised the
                        // event.
                        bool result = cashDevice.AcceptFromEscrow();
                        if (result)
                        {
                            Trace.WriteLine($"Auto-accepted note from escrow for device {deviceId}.");
                        }
                        else
                        {
                            Trace.WriteLine($"Failed to auto-accept note from escrow for device {deviceId}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"Error auto-accepting note from escrow for device {deviceId}: {ex.Message}");
                    }
                }
            }
        }

        private void OnReplenishEvent(string deviceId, ReplenishEventArgs e)
        {
            var response = new CashDeviceController.ReplenishEventResponse
            {
                EventType = e.EventType,
                StoredChannel = e.StoredChannel
            };
            _statusQueue.Enqueue(deviceId, response);
        }

        private void OnDispenserTransactionEvent(string deviceId, DispenserTransactionArgs e)
        {
            var response = new CashDeviceController.DispenserTransactionEventResponse
            {
                State = e.State,
                Data = e.Data,
                DisplayPayoutData = e.DisplayPayoutData,
                DisplayReplenishData = e.DisplayReplenishData
            };
            _statusQueue.Enqueue(deviceId, response);
        }

        private void OnSetDenominationRouteFinishedEvent(string deviceId, SetDenominationRouteFinishedArgs e)
        {
            var response = new CashDeviceController.SetDenominationRouteFinishedEventResponse
            {
                Result = e.Result
            };
            _statusQueue.Enqueue(deviceId, response);
        }
    }
}
