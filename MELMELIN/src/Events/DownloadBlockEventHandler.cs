namespace MELMELIN.Events;
using MELMELIN;

/// <summary>
/// Called by the logic to indicate the next data should be loaded and returned via a call to CashDevice.SendDownloadBlock().
/// This is always the first event and indicates the upload process is starting.
/// </summary>
public delegate void DownloadBlockEventHandler(object sender, DownloadBlockEventArgs e);
