namespace MELMELIN.Events;
using MELMELIN;

/// <summary>
/// Fires once a second while a device(D) is detected to send the status report.
/// </summary>
public delegate void SmartCurrencyStatusEventHandler(object sender, SmartCurrencyStatus e);
