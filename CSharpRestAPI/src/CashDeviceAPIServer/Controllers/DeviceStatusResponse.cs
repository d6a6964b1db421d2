/*
 * Defines the event objects the controller queues per device and returns from GetDeviceStatus, and
 * how they round-trip through System.Text.Json. Each class implements IEventResponse and reports a
 * fixed "type" string. EventResponseConverter writes any event using its concrete class and reads
 * one back by switching on that string. Enum members are hidden from JSON and exposed through
 * read-only string properties instead.
 */
using MELMELIN;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CashDeviceAPIServer.Controllers
{
    public partial class CashDeviceController
    {
        /// <summary>
        /// Interface for event responses.
        /// </summary>
        [JsonConverter(typeof(EventResponseConverter))]
        public interface IEventResponse
        {
            /// <summary>
            /// The discriminator that EventResponseConverter.Read switches on; every class returns
            /// its own class name here. These attributes apply to System.Text.Json only, so the
            /// controller's Newtonsoft logging ignores them.
            /// </summary>
            [JsonPropertyName("type")]
            string Type { get; }
        }

        /// <summary>
        /// Represents a device status response.
        /// </summary>
        public class DeviceStatusResponse : IEventResponse
        {
            /// <summary>
            /// Get-only, so deserialization never sets it; the converter has already used the JSON
            /// value to pick this class.
            /// </summary>
            [JsonPropertyName("type")]
            public string Type => "DeviceStatusResponse";

            /// <summary>
            /// Gets or sets the current state of the device.
            /// </summary>
            [JsonIgnore]
            public DeviceState State { get; set; }

            /// <summary>
            /// Gets the state as a string.
            /// </summary>
            public string StateAsString => State.ToString();

            public override string ToString()
            {
                return $"State: {StateAsString}";
            }
        }

        /// <summary>
        /// Represents a cash event response.
        /// </summary>
        public class CashEventResponse : IEventResponse
        {
            [JsonPropertyName("type")]
            public string Type => "CashEventResponse";

            /// <summary>
            /// Gets or sets the type of the cash event.
            /// </summary>
            [JsonIgnore]
            public CashEvent EventType { get; set; }

            /// <summary>
            /// Gets the event type as a string.
            /// </summary>
            public string EventTypeAsString => EventType.ToString();

            /// <summary>
            /// Gets or sets the value of the cash event.
            /// </summary>
            public uint Value { get; set; }

            /// <summary>
            /// Gets or sets the country code of the cash event.
            /// </summary>
            public string CountryCode { get; set; } = string.Empty;

            public override string ToString()
            {
                return $"EventType: {EventTypeAsString}, Value: {Value}, CountryCode: {CountryCode}";
            }
        }

        /// <summary>
        /// Represents a replenish event response.
        /// </summary>
        public class ReplenishEventResponse : IEventResponse
        {
            [JsonPropertyName("type")]
            public string Type => "ReplenishEventResponse";

            /// <summary>
            /// The enum is left out of JSON and sent only as EventTypeAsString. That property has
            /// no setter, so reading it back does not restore this value.
            /// </summary>
            [JsonIgnore]
            public ReplenishEvent EventType { get; set; }
            public string EventTypeAsString => EventType.ToString();
            public byte StoredChannel { get; set; }

            public override string ToString()
            {
                return $"EventType: {EventTypeAsString}, StoredChannel: {StoredChannel}";
            }
        }

        /// <summary>
        /// Represents a dispenser transaction event response.
        /// </summary>
        public class DispenserTransactionEventResponse : IEventResponse
        {
            /// <summary>
            /// This class does not override Equals. The Except call in
            /// WaitForNewDispenserTransaction therefore compares instances by reference, so it
            /// treats an item as new only if it is a different object from those captured before
            /// the payout.
            /// </summary>
            [JsonPropertyName("type")]
            public string Type => "DispenserTransactionEventResponse";

            [JsonIgnore]
            public DispenserTransactionState State { get; set; }
            public string StateAsString => State.ToString();

            /// <summary>
            /// Left out of JSON, but HandlePayoutOperation reads it from the queued object to
            /// report ErrorReason.
            /// </summary>
            [JsonIgnore]
            public DispenserTransactionData Data { get; set; }
            public bool DisplayPayoutData { get; set; }
            public bool DisplayReplenishData { get; set; }
            public override string ToString()
            {
                return $"State: {StateAsString}, DisplayPayoutData: {DisplayPayoutData}, DisplayReplenishData: {DisplayReplenishData}";
            }
        }

        /// <summary>
        /// Represents the response when setting denomination route is finished.
        /// </summary>
        public class SetDenominationRouteFinishedEventResponse : IEventResponse
        {
            [JsonPropertyName("type")]
            public string Type => "SetDenominationRouteFinishedEventResponse";

            public bool Result { get; set; }
            public override string ToString()
            {
                return $"Set Denomination Route Result: {(Result ? "SUCCEED" : "FAILED")}";
            }
        }

        /// <summary>
        /// Registered on IEventResponse, so it runs wherever an interface-typed value or collection
        /// is serialized or deserialized by System.Text.Json.
        /// </summary>
        public class EventResponseConverter : JsonConverter<IEventResponse>
        {
            public override IEventResponse Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Buffering the whole object lets "type" appear at any position among the
                // properties before the concrete class is chosen.
                using (var doc = JsonDocument.ParseValue(ref reader))
                {
                    var root = doc.RootElement;
                    // The property name must match exactly, since TryGetProperty is
                    // case-sensitive.
                    if (root.TryGetProperty("type", out var typeProperty))
                    {
                        switch (typeProperty.GetString())
                        {
                            case "DeviceStatusResponse":
                                // The concrete classes carry no converter attribute, so
                                // deserializing to them does not re-enter this method.
                                return JsonSerializer.Deserialize<DeviceStatusResponse>(root.GetRawText(), options);
                            case "CashEventResponse":
                                return JsonSerializer.Deserialize<CashEventResponse>(root.GetRawText(), options);
                            case "ReplenishEventResponse":
                                return JsonSerializer.Deserialize<ReplenishEventResponse>(root.GetRawText(), options);
                            case "DispenserTransactionEventResponse":
                                return JsonSerializer.Deserialize<DispenserTransactionEventResponse>(root.GetRawText(), options);
                            case "SetDenominationRouteFinishedEventResponse":
                                return JsonSerializer.Deserialize<SetDenominationRouteFinishedEventResponse>(root.GetRawText(), options);
                            default:
                                throw new JsonException("Unknown type");
                        }
                    }
                    // An object with no "type" property fails the same way as an unrecognised
                    // value.
                    throw new JsonException("Unknown type");
                }
            }

            public override void Write(Utf8JsonWriter writer, IEventResponse value, JsonSerializerOptions options)
            {
                // Serializing as the runtime type writes that class's own properties, such as
                // Value and CountryCode, not just Type. It also avoids recursing into this
                // converter.
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }
        }
    }
}
