namespace MELMELIN.Events;

/// <summary>
/// Indicates that the device changes settings to the listed ones.
/// </summary>
public delegate void SetDenominationRouteFinishedEventHandler(object sender, SetDenominationRouteFinishedArgs e);
