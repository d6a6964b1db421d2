namespace MELMELIN.Events;
using MELMELIN;

/// <summary>
/// Called when the Download State changes.
/// </summary>
public delegate void DownloadStateEventHandler(object sender, DownloadStateEventArgs e);
