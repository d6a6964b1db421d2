namespace MELMELIN.Events;

/// <summary>
/// DispenserTransaction event handler.
/// </summary>
public delegate void DispenserTransactionEventHandler(object sender, DispenserTransactionArgs e);
