namespace MELMELIN.Events;
using MELMELIN;

/// <summary>
/// DeviceStateChanged event handler.
/// </summary>
public delegate void DeviceStateEventHandler(object sender, DeviceStateEventArgs e);
