/*
 * Lists the states a firmware download can report, from IDLE to COMPLETE, including failure and
 * timeout outcomes.
 */
namespace MELMELIN;

/// <summary>
/// Available states for FirmwareDownload().
/// </summary>
public enum DownloadState
{
    /// <summary>
    /// Values are implicit, so IDLE is 0 and COMPLETE is 18; inserting a member renumbers every
    /// later one.
    /// </summary>
    IDLE,
    READY_FOR_DOWNLOAD,
    RAM_FILE_UPDATE,
    FILE_IO_ERROR,
    NOT_MELMELIN_FILE,
    COMS_FAIL,
    PROGRAM_COMMAND_FAIL,
    HEADER_FAIL,
    RAM_CHECKSUM_FAIL,
    RAM_CHECKSUM_TIMEOUT,
    WAIT_FOR_RAM_START,
    UPDATE_CODE_TIMEOUT,
    UPDATE_CODE_RETURN_FAIL,
    UPDATE_HEADER_TIMEOUT,
    UPDATE_HEADER_FAIL,
    UPDATING,
    UPDATE_SECTION_TIMEOUT,
    UPDATE_SECTION_CHECKSUM_FAIL,
    COMPLETE
}
