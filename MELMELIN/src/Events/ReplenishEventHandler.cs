namespace MELMELIN.Events;

/// <summary>
/// Replenish event from the refill of a replenishment cassette.
/// </summary>
public delegate void ReplenishEventHandler(object sender, ReplenishEventArgs e);
