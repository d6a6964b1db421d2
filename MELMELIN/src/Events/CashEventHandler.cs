namespace MELMELIN.Events;
using MELMELIN;

/// <summary>
/// CashEvent event handler.
/// </summary>
public delegate void CashEventHandler(object sender, CashEventArgs e);
