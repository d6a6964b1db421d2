namespace MELMELIN.Events;

/// <summary>
/// DeviceModuleStateChanged event handler.
/// </summary>
public delegate void DeviceModuleStateEventHandler(object sender);
