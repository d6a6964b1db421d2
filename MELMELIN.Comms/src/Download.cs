using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace MELMELIN.Comms
{
	// Events        
	public delegate void DownloadStateEventHandler(object sender, DownloadStateEventArgs e);
	public delegate void DownloadBlockEventHandler(object sender, DownloadBlockEventArgs e);

	/// <summary>
	/// Helper class that is used to pass the Download State as an event argument
	/// </summary>
	public class DownloadStateEventArgs : EventArgs
	{
		/// <summary>
		/// Returns the Download State that has been sent via the event
		/// </summary>
		public DownloadState State { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="state">the default Download State</param>
		internal DownloadStateEventArgs(DownloadState state) => State = state;
	}

	/// <summary>
	/// Helper class that is used to pass a Download Block number as an event argument
	/// </summary>
	public class DownloadBlockEventArgs : EventArgs
	{
		/// <summary>
		/// Returns the download block number that has been sent via the event
		/// </summary>
		public uint Block { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="block">the default download block number</param>
		internal DownloadBlockEventArgs(uint block) => Block = block;
	}
	
	/// <summary>
	/// Represents the state of a product firmware download
	/// </summary>
	public enum DownloadState {
		IDLE = 0, READY_FOR_DOWNLOAD, RAM_FILE_UPDATE, FILE_IO_ERROR, NOT_MELMELIN_FILE, COMS_FAIL, PROGRAM_COMMAND_FAIL,
		HEADER_FAIL, RAM_CHECKSUM_FAIL, RAM_CHECKSUM_TIMEOUT, WAIT_FOR_RAM_START,	UPDATE_CODE_TIMEOUT,
		UPDATE_CODE_RETURN_FAIL, UPDATE_HEADER_TIMEOUT, UPDATE_HEADER_FAIL, UPDATING, UPDATE_SECTION_TIMEOUT,
		UPDATE_SECTION_CHECKSUM_FAIL, COMPLETE
	};

	/// <summary>
	/// Represents the status of a product firmware download
	/// </summary>
	public class DownloadStatus {

		/// <summary>
		/// Represents the state of the download
		/// </summary>
		public DownloadState State {get; internal set;}
		/// <summary>
		/// The current RAM block number (used for packet transfer)
		/// </summary>
		public uint CurrentRamBlock {get; internal set;}
		/// <summary>
		/// The total RAM blocks in the download file (used for packet transfer)
		/// </summary>
		public uint TotalRamBlocks {get; internal set;}
		/// <summary>
		/// The current Firmware block number (used for packet transfer)
		/// </summary>
		public uint CurrentDownloadBlock {get; internal set;}
		/// <summary>
		/// The total Firmware blocks in the download file (used for packet transfer)
		/// </summary>
		public uint TotalDownloadBlocks {get; internal set;}

		/// <summary>
		/// Constructor for the DownloadStatus class
		/// </summary>
		public DownloadStatus() {
			State = DownloadState.IDLE;
			CurrentRamBlock = 0;
			TotalRamBlocks = 0;
			CurrentDownloadBlock = 0;
			TotalDownloadBlocks = 0;
		}
	}
	
	// Download process class
	internal class Download
	{
		private const byte SSP_CMD_RESET = 0x01;
		private const byte SSP_CMD_SYNC = 0x11;
		private const byte SSP_CMD_START_PROGRAMMING = 0x0b;
		private const byte SSP_CMD_TRANSMIT_UPDATE_DATA = 0x74;
		private const byte PROG_RAM = 0x03;
		private const byte PROG_RAM_PACKET = 0x07;

		private readonly string portName;
		private readonly SSP ssp;
		private readonly SSPDevice sspDev;
		private readonly byte[] downloadFileArray;
		private readonly bool enablePacketDownload;
		private readonly bool encryptedDownload;
		private readonly int baudRate;
		private readonly uint tmpTimeout;
		private readonly byte tmpRetryLevel;
		private readonly int tmpBaudrate;
		
		public event DownloadStateEventHandler DownloadStateEvent;
		public event DownloadBlockEventHandler DownloadBlockEvent;

		internal Download(string portName, SSP ssp, SSPDevice sspDev, byte[] downloadFileArray,
			bool enablePacketDownload, bool encryptedDownload, int baudRate,
			DownloadStateEventHandler stateEventHandler, DownloadBlockEventHandler blockEventHandler)
		{
			this.portName = portName;
			this.ssp = ssp;
			this.sspDev = sspDev;
			this.downloadFileArray = downloadFileArray;
			this.enablePacketDownload = enablePacketDownload;
			this.encryptedDownload = encryptedDownload;
			this.baudRate = baudRate;
			this.tmpTimeout = sspDev.Timeout;
			this.tmpRetryLevel = sspDev.RetryLevel;
			// With no port object yet, tmpBaudrate stays 0 and the exit paths skip restoring the
			// baud rate.
			if (ssp.comPort != null) {
				this.tmpBaudrate = ssp.comPort.BaudRate;
			}
			if (stateEventHandler != null) {
				DownloadStateEvent += stateEventHandler;
			}
			if (blockEventHandler != null) {
				DownloadBlockEvent += blockEventHandler;
			}
		}
		
		// Send the next part of ram/firmware download (part of packet download)
		private bool SendPacketUpdateData(uint block, byte line, byte[] data, int offset, byte length)
		{
			// Each packet waits up to 2 s because the device programs the line before replying.
			sspDev.Timeout = 2000;			// wait up to 2s for block to be programmed
			sspDev.CommandData[0] = SSP_CMD_TRANSMIT_UPDATE_DATA;
			sspDev.CommandData[1] = (byte) ((block >> 24)  & 0xff);	//block index MSB
			sspDev.CommandData[2] = (byte) ((block >> 16) & 0xff);
			sspDev.CommandData[3] = (byte) ((block >> 8)  & 0xff);
			sspDev.CommandData[4] = (byte) (block  & 0xff);	//block index LSB
			sspDev.CommandData[5] = line;							//block line
			Buffer.BlockCopy(data, offset, sspDev.CommandData, 6, length);		//data to go in the line
			sspDev.CommandDataLength = (byte) (length + 6);						//data plus 6 bytes in front (cmd+block+line)

			if ((SendCommand(sspDev) == true) && (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)) {
				return true;
			}
			return false;
		}

		// Initialise packet download (copy file data to Ram)
		private bool InitPacketDownload()
		{
			sspDev.Timeout = 1000;
			sspDev.CommandData[0] = SSP_CMD_START_PROGRAMMING;
			sspDev.CommandData[1] = PROG_RAM_PACKET;
			sspDev.CommandDataLength = 2;

			if ((SendCommand(sspDev) == true) && (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK)) {
				// Block 0xffffffff marks the 128-byte file header rather than a data line, so the
				// device receives the header right after accepting packet mode.
				return SendPacketUpdateData(0xffffffff, 0, downloadFileArray, 0, 128);
			}
			
			return false;
		}

		// Returns true if the attached device is an SCS that replied to the queries;
		// twinMode is set when it reports TWIN motors
		private bool IsSCSTwin(ref bool twinMode) {
			twinMode = false;	// Set default
			sspDev.Timeout = 500;

			sspDev.CommandData[0] = 0x30;	// GET_SERIAL
			sspDev.CommandData[1] = 0x00;	// LOCAL_PRPDU
			sspDev.CommandData[2] = 0x39;	// COM_COMMAND
			sspDev.CommandDataLength = 3;

			if (SendCommand(sspDev) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
				return false;							// Error - could be a prop SSP device
			}

			if (sspDev.ResponseData[1] != 0x27) {		// SCS_PRDU
				return false;							// Is not a SCS serial number
			}

			// Send SSP_CMD_GET_DATASET_VERSION command
			sspDev.CommandData[0] = 0x30; // GET_SERIAL
			sspDev.CommandData[1] = 0x00; // LOCAL_PRPDU
			sspDev.CommandData[2] = 0x88; // COM_DATASET_VERSION
			sspDev.CommandDataLength = 3;

			if (SendCommand(sspDev) == false) {
				return false;
			}

			// For SSP compliant devices
			if (sspDev.ResponseData[0] == SSP.SSP_RESPONSE_OK) {
				// Any dataset version other than 0 or 2 is treated as a twin unit, which later
				// adds a 25 s wait for RAM checksums.
				if (sspDev.ResponseData[1] != 0 && sspDev.ResponseData[1] != 2) {	// Check for TWIN SCS or TWIN SCRS
					twinMode = true;
				}
			}

			return true;
		}
		
		// Download Thread - runs concurrently
		internal void DownloadThread()
		{
			uint ramFileLen, fileSize;
			int i, j;
			ushort firmwareBlockSize;
			byte checksum;
			byte[] sendBytes = new byte[16];
			byte[] updateHeaderBytes = new byte[128];
			bool twinMode = false;
			bool directUSB = false;

			ramFileLen = 0;
			for (j = 0; j < 4; j++) {
				// Bytes 7..10 of the file hold the RAM file length, most significant byte first;
				// e.g. 00 00 12 34 gives 0x1234.
				ramFileLen += ((uint)downloadFileArray[j + 7]) << 8 * (3 - j);
			}
			fileSize = 0;
			for (j = 0; j < 4; j++) {
				// Bytes 17..20 hold the firmware section length in the same big-endian order;
				// firmware data starts at 128 + ramFileLen.
				fileSize += ((uint)downloadFileArray[j + 17]) << 8 * (3 - j);	
			}

			// Copy intended baud rate into the file - used to inform device next boot baud rate
			for (j = 0; j < 4; j++) {
				// This writes into the caller's array, so the header later sent to the device
				// (both updateHeaderBytes and the raw resends at offset 0) carries the new baud
				// rate.
				downloadFileArray[j + 68] = (byte)((baudRate >> (8 * (3 - j))) & 0xff);
			}

			// Copy first 128 bytes of file from pointer to updateHeander
			Buffer.BlockCopy(downloadFileArray, 0, updateHeaderBytes, 0, 128);

			// Open the port at 9600 baud
			if (ssp.OpenComPort(portName, false, 9600) == false)
			{
				// Failed to open port
				sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
				DownloadExit();
				return;
			}

			// If encrypted do key exchange
			if (encryptedDownload) {
				ssp.LogWrite("START ENCRYPTED DOWNLOAD");
				
				sspDev.Timeout = 500;
				if (! ssp.NegotiateKeys(sspDev)) {
					sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
					DownloadExit();
					return;
				}
				sspDev.EncryptionStatus = true;
			}
			else {	// Device not yet encrypted - ensure it is to detect failure
				// Send SYNC command - expect to get F0 response
				sspDev.Timeout = 500;
				sspDev.RetryLevel = 3;
				sspDev.CommandData[0] = SSP_CMD_SYNC;
				sspDev.CommandDataLength = 1;
				
				// Always begin in plaintext
				sspDev.EncryptionStatus = false;

				ssp.LogWrite("START DOWNLOAD - SENDING SYNC COMMAND");
				if (SendCommand(sspDev) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
					sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
					DownloadExit();
					return;
				}
			}

			// Detect TWIN SCS
			if (downloadFileArray[5] == 0x27 && // query machine for RAM/FW - if definitivley NOT an SCS, skip this
				IsSCSTwin(ref twinMode) == false)
			{
				sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
				DownloadExit();
				return;
			}
			
			// If packet mode is refused, the code falls through to the legacy path on the same
			// open port rather than failing.
			if (enablePacketDownload && InitPacketDownload()) {
				// Packet download
				ssp.CloseComPort(false);	// Close port so host can open

				Thread.Sleep(100);			// Short delay required before re-open (allow chip to get ready)
				if (ssp.OpenComPort(portName, false, baudRate) == false) {	// Re-open the port at new baud rate
					sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
					DownloadExit();
					return;
				}

				Thread.Sleep(50);			// Additional delay to allow slave to become ready (stop Io errors)

				ssp.LogWrite("BEGIN RAM FILE DOWNLOAD");
				uint blockNum = 0;
				uint offset;
				for (offset = 0; offset < ramFileLen;) {
					int length = (int)ramFileLen - (int)offset;
					if (length > 128) {
						length = 128;
					}
					
					// The running line counter is split into a block index (upper bits) and a line
					// byte (low 8 bits); e.g. line 300 goes out as block 1, line 44.
					if (SendPacketUpdateData(blockNum >> 8, (byte) (blockNum & 0xff), downloadFileArray, 128 + (int) offset, (byte) length) == false) {
						ssp.LogWrite("RAM_CHECKSUM_TIMEOUT (1)");
						sspDev.DownloadStatus.State = DownloadState.RAM_CHECKSUM_TIMEOUT;
						DownloadExit();
						return;
					}
					offset += (uint) length;
					blockNum++;
					// Progress counts whole RAM blocks of 32 lines, so it only advances every 32
					// packets; e.g. 40 lines sent reports block 1.
					sspDev.DownloadStatus.CurrentRamBlock = blockNum / 32;	// There are 32 lines in each RAM block
					SendDownloadBlockEvent(sspDev.DownloadStatus.CurrentRamBlock);
				}
				
				sspDev.DownloadStatus.State = DownloadState.WAIT_FOR_RAM_START;
				SendDownloadStateEvent(sspDev.DownloadStatus.State);
				// Wait 25 seconds for TWIN SCS to complete RAM checksums
				if (twinMode == true) {
					Thread.Sleep(25000);			
				}
				else {
					Thread.Sleep(3000);
				}
				
				sspDev.DownloadStatus.State = DownloadState.UPDATING;
				SendDownloadStateEvent(sspDev.DownloadStatus.State);

				// If encrypted do key negotiation
				if (encryptedDownload) {
					sspDev.Timeout = 500;
					if (! ssp.NegotiateKeys(sspDev)) {
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return;
					}
					sspDev.EncryptionStatus = true;
				}
				else {	// Device not yet encrypted but new ram may support AES
					// Send SYNC command - expect to get F0 response
					sspDev.Timeout = 500;
					sspDev.RetryLevel = 3;
					sspDev.CommandData[0] = SSP_CMD_SYNC;
					sspDev.CommandDataLength = 1;
				
					// Always begin in plaintext
					sspDev.EncryptionStatus = false;

					if (SendCommand(sspDev) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return;
					}
				}

				// The header is sent again after the new RAM code starts, since the restarted
				// device needs it before firmware lines.
				if (SendPacketUpdateData(0xffffffff, 0, downloadFileArray, 0, 128) == false) {
					sspDev.DownloadStatus.State = DownloadState.UPDATE_HEADER_FAIL;
					DownloadExit();
					return;
				}

				uint block = 0;
				byte line = 0;
				for (offset = 0; offset < fileSize;) {
					int length = (int)fileSize - (int)offset;
					if (length > 128) {
						length = 128;
					}

					// Firmware data sits after the 128-byte header and the RAM file, so its offset
					// is 128 + ramFileLen + offset.
					if (SendPacketUpdateData(block, line, downloadFileArray, 128 + (int)(ramFileLen + offset), (byte) length) == false) {
						ssp.LogWrite("Download Error - UPDATE_SECTION_TIMEOUT(1) - block " + 
						             block + ", line " + line);
						sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_TIMEOUT;
						DownloadExit();
						return;
					}
					offset += (uint) length;
					line++;
					// Unlike the RAM loop, this keeps block and line as separate counters; after
					// 32 lines the block index advances and line wraps to 0.
					if (line >= 32) {	// There are 32 lines per block
						line = 0;
						block++;
					}
					sspDev.DownloadStatus.CurrentDownloadBlock = block;
					SendDownloadBlockEvent(sspDev.DownloadStatus.CurrentDownloadBlock);
				}

				// Reset the device to complete the update
				sspDev.Timeout = 1000;		
				sspDev.CommandData[0] = SSP_CMD_RESET;
				sspDev.CommandDataLength = 1;

				// A failed reset reply is reported as a section checksum failure, as the device
				// checks the written firmware at this point.
				if (SendCommand(sspDev) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
					sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_CHECKSUM_FAIL;
					DownloadExit();
					return;
				}

			}
			else {
				// Legacy download
				ssp.LogWrite("BEGIN LEGACY DOWNLOAD");

				// If encrypted do key exchange
				if (encryptedDownload) {
					sspDev.Timeout = 500;
					if (! ssp.NegotiateKeys(sspDev)) {
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return;
					}
					sspDev.EncryptionStatus = true;
				}

				// Send programming request
				ssp.LogWrite("SEND START DOWNLOAD COMMAND");
				sspDev.Timeout = 1000;
				sspDev.CommandData[0] = SSP_CMD_START_PROGRAMMING;
				sspDev.CommandData[1] = PROG_RAM;
				sspDev.CommandDataLength = 2;
				
				if (SendCommand(sspDev) == false || sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
					sspDev.DownloadStatus.State = DownloadState.PROGRAM_COMMAND_FAIL;
					DownloadExit();
					return;
				}
				// The reply gives the legacy firmware block size little-endian in bytes 1..2; e.g.
				// 00 01 gives 256.
				firmwareBlockSize = (ushort) ((sspDev.ResponseData[2] << 8) + sspDev.ResponseData[1]);
				
				// Transfer first 128 bytes
				ssp.LogWrite("BEGIN HEADER DOWNLOAD");
				sspDev.CommandDataLength = 128;
				Buffer.BlockCopy(updateHeaderBytes, 0, sspDev.CommandData, 0, 128);

				// Set this so proper delay occurs
				ssp.headerData = true;
				if (SendCommand(sspDev) == false) {
					ssp.headerData = false;
					sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
					DownloadExit();
					return;
				}
				if (sspDev.ResponseData[0] != SSP.SSP_RESPONSE_OK) {
					ssp.headerData = false;
					sspDev.DownloadStatus.State = DownloadState.HEADER_FAIL;
					DownloadExit();
					return;
				}
				
				// Clear header delay on transmit process
				ssp.headerData = false;
				ssp.LogWrite("END HEADER DOWNLOAD");
				
				ssp.packetDownload = false;
				
				// Transfer update file over com port, but first close it and reopen with correct baud rate
				sspDev.DownloadStatus.State = DownloadState.RAM_FILE_UPDATE;
				SendDownloadStateEvent(sspDev.DownloadStatus.State);

				// Precheck if Windows and Direct USB
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
					directUSB = IsDirectUSB(portName);
				}

				// A direct USB port keeps its open handle; other ports are reopened at the target
				// baud rate.
				if (directUSB == false) {
					ssp.CloseComPort(false);	// Close port so host can open

					Thread.Sleep(100);			// Short delay required before re-open (allow chip to get ready)
					if (ssp.OpenComPort(portName, false, baudRate) == false) {		// Re-open on the proper baud rate			
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return;
					}

				}
				Thread.Sleep(50);			// Additional delay to allow slave to become ready (stop Io errors)
				
				// Calc checksum to compare with response after RAM file is sent
				checksum = 0;
				// Expected RAM checksum is the XOR of every RAM file byte after the header; e.g.
				// bytes 0x12 and 0x34 give 0x26.
				for (i = 0; i < (int)ramFileLen; i++) {
					checksum ^= downloadFileArray[128 + i];
				}
				
				// Reset and flag must be set before writing, so a reply arriving during the
				// transfer is caught and not an earlier one.
				ssp.replyReceivedEvent.Reset();	// We are about to wait on this event - so reset it beforehand
				ssp.receivingReply = true; 		// We are about to wait on a reply
				
				ssp.LogWrite("BEGIN RAM FILE DOWNLOAD");

				// Transfer ram update file up to 4096 bytes at a time
				for (i = 0; i < (int)ramFileLen;) {
					int length = (int)ramFileLen - i;
					if (length > 4096) {
						length = 4096;
					}
					
					if (WritePort(downloadFileArray, (128 + i), length) == false) {
						ssp.receivingReply = false;
						ssp.LogWrite("RAM_CHECKSUM_TIMEOUT (2)");
						sspDev.DownloadStatus.State = DownloadState.RAM_CHECKSUM_TIMEOUT;
						DownloadExit();
						return;
					}
					i += length;
					sspDev.DownloadStatus.CurrentRamBlock++;
					SendDownloadBlockEvent(sspDev.DownloadStatus.CurrentRamBlock);
				}

				ssp.LogWrite("END RAM FILE DOWNLOAD");

				// Wait for single byte with RAM Checksum
				if (ssp.replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds((10000))) == false) {
					ssp.receivingReply = false;
					ssp.LogWrite("RAM_CHECKSUM_TIMEOUT (3)");
					sspDev.DownloadStatus.State = DownloadState.RAM_CHECKSUM_TIMEOUT;
					DownloadExit();
					return;
				}
				
				// Check RAM checksum - it is the XOR of all the file bytes (excluding the header)
				if ((ssp.downloadChecksum) != checksum) {
					sspDev.DownloadStatus.State = DownloadState.RAM_CHECKSUM_FAIL;
					DownloadExit();
					return;
				}
				ssp.CloseComPort(false);		// Close port now and wait for reset

				// If its a TWIN SCs the bootloader takes up to 25 seconds to perform ram checksums 
				if (twinMode == true) {
					Thread.Sleep(25000);
				
					ssp.LogWrite("TWIN SCS detected, setting baud rate to 38400");

					if (ssp.OpenComPort(portName, false, 38400) == false) {		// open it again at 38400
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return; 
					}
				}
				// Else non-TWIN
				else {
					Thread.Sleep(3000);
					if (ssp.OpenComPort(portName, false, baudRate) == false) {		// open it again on firmware baud rate
						sspDev.DownloadStatus.State = DownloadState.COMS_FAIL;
						DownloadExit();
						return;
					}
				}

				sspDev.DownloadStatus.State = DownloadState.WAIT_FOR_RAM_START;
				SendDownloadStateEvent(sspDev.DownloadStatus.State);

				ssp.replyReceivedEvent.Reset();	// We are about to wait on this event - so reset it beforehand
				ssp.receivingReply = true;		// We are about to wait on a reply
	
				// Byte 6 of the file is sent alone as a single-byte request; the device must
				// answer 0x32 to show the RAM code is running.
				if (WritePort(downloadFileArray, 6, 1) == false) {
					ssp.receivingReply = false;
					ssp.LogWrite("UPDATE_CODE_RETURN_FAIL (1)");
					sspDev.DownloadStatus.State = DownloadState.UPDATE_CODE_RETURN_FAIL;
					DownloadExit();
					return;
				}
				
				// Wait for single byte with RAM start
				if (ssp.replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds((3000))) == false) {
					ssp.receivingReply = false;
					ssp.LogWrite("UPDATE_CODE_TIMEOUT");
					sspDev.DownloadStatus.State = DownloadState.UPDATE_CODE_TIMEOUT;
					DownloadExit();
					return;
				}
				if ((ssp.downloadChecksum) != 0x32) {
					ssp.LogWrite("UPDATE_CODE_RETURN_FAIL (2)");
					sspDev.DownloadStatus.State = DownloadState.UPDATE_CODE_RETURN_FAIL;
					DownloadExit();
					return;
				}
				
				// Write the update header again
				ssp.replyReceivedEvent.Reset();	// We are about to wait on this event - so reset it beforehand
				ssp.receivingReply = true;		// We are about to wait on a reply

				if (WritePort(downloadFileArray, 0, 128) == false) {
					ssp.receivingReply = false;
					sspDev.DownloadStatus.State = DownloadState.UPDATE_HEADER_TIMEOUT;
					DownloadExit();
					return;
				}

				if (ssp.replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds((1000))) == false) {
					ssp.receivingReply = false;
					sspDev.DownloadStatus.State = DownloadState.UPDATE_HEADER_TIMEOUT;
					DownloadExit();
					return;
				}
				
				if ((ssp.downloadChecksum) != 0x32) {
					sspDev.DownloadStatus.State = DownloadState.UPDATE_HEADER_FAIL;
					DownloadExit();
					return;
				}

				// Now ready to send update
				sspDev.DownloadStatus.State = DownloadState.UPDATING;
				SendDownloadStateEvent(sspDev.DownloadStatus.State);
				SendDownloadBlockEvent(sspDev.DownloadStatus.CurrentDownloadBlock);
				
				// Transfer update file over com port
				ssp.LogWrite("BEGIN FW FILE DOWNLOAD");
				for (i = 0; i < (int)fileSize;) {
					checksum = 0;
					// Each checksum covers a full firmwareBlockSize, so fileSize is expected to be
					// a whole multiple of that size to stay inside the array.
					for (j = 0; j < firmwareBlockSize; j++) {
						checksum ^= downloadFileArray[128 + (int)ramFileLen + i + j];
					}
					
					ssp.replyReceivedEvent.Reset();	// We are about to wait on this event - so reset it beforehand
					ssp.receivingReply = true;		// We are about to wait on a reply

					// Now send the block of data
					if (WritePort(downloadFileArray, (128 + (int)ramFileLen + i), firmwareBlockSize) == false) {
						ssp.LogWrite("Download Error - UPDATE_SECTION_TIMEOUT(2)");
						ssp.receivingReply = false;
						sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_TIMEOUT;
						DownloadExit();
						return;
					}

					// Send the checksum - the unit will attempt to overwrite and reboot the processor
					sendBytes[0] = checksum;
					if (WritePort(sendBytes, 0, 1) == false) {
						ssp.LogWrite("Download Error - UPDATE_SECTION_TIMEOUT(3)");
						ssp.receivingReply = false;
						sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_TIMEOUT;
						DownloadExit();
						return;
					}
                    		
					// Now wait for the reply
					if (ssp.replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds(5000)) == false) {
						ssp.LogWrite("Download Error - UPDATE_SECTION_TIMEOUT(4)");
						ssp.receivingReply = false;
						sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_TIMEOUT;
						DownloadExit();
						return;
					}
					
					// A single byte will be waiting with a checksum of bytes sent
					if ((ssp.downloadChecksum) != checksum) {
						sspDev.DownloadStatus.State = DownloadState.UPDATE_SECTION_CHECKSUM_FAIL;
						DownloadExit();
						return;
					}
					i += firmwareBlockSize;
					sspDev.DownloadStatus.CurrentDownloadBlock++;
					SendDownloadBlockEvent(sspDev.DownloadStatus.CurrentDownloadBlock);
				}
			}
			// The success path repeats the DownloadExit steps inline but sets COMPLETE first, so
			// the final event reports COMPLETE.
			sspDev.DownloadStatus.State = DownloadState.COMPLETE;
			ssp.CloseComPort(false);

			ssp.LogWrite("Download Exit - " + sspDev.DownloadStatus.State.ToString());
			sspDev.Timeout = tmpTimeout;
			sspDev.RetryLevel = tmpRetryLevel;
			if (ssp.comPort != null && tmpBaudrate != 0) {
				ssp.comPort.BaudRate = tmpBaudrate;
			}

			// The flag is cleared before the event is raised, so a handler can start new commands
			// or key negotiation.
			ssp.firmwareDownloadInProgress = false;
			SendDownloadStateEvent(sspDev.DownloadStatus.State);
		}

		// Close the port, restore the device settings and report the final state
		private void DownloadExit()
		{
			ssp.CloseComPort(false);
			ssp.LogWrite("Download Exit - " + sspDev.DownloadStatus.State.ToString());
			sspDev.Timeout = tmpTimeout;
			sspDev.RetryLevel = tmpRetryLevel;
			if (ssp.comPort != null && tmpBaudrate != 0) {
				ssp.comPort.BaudRate = tmpBaudrate;
			}

			ssp.firmwareDownloadInProgress = false;
			SendDownloadStateEvent(sspDev.DownloadStatus.State);
		}

		private void SendDownloadStateEvent(DownloadState downloadState)
		{
			// Send event to host application
			if (DownloadStateEvent != null) {
				DownloadStateEvent(this, new DownloadStateEventArgs(downloadState));
			}
		}

		private void SendDownloadBlockEvent(uint downloadBlock)
		{
			// Send event to host application
			if (DownloadBlockEvent != null) {
				DownloadBlockEvent(this, new DownloadBlockEventArgs(downloadBlock));
			}
		}

		// Send the command - add the checks for the download (overrides the tests done in the main package)
		private static bool SendCommand(SSPDevice sspDev)
		{
			// false skips the download-in-progress check, which would otherwise block the
			// download's own commands.
			if (sspDev.SendCommand(false) != SendCommandResult.REPLY_OK) {
				return false;
			}

			// If encrypted comms is on - check the packet was decrypted okay
			if (sspDev.EncryptionStatus) {
				// With encryption on, a reply that did not decrypt counts as failure even when the
				// transport reported REPLY_OK.
				if (sspDev.PacketDecrypted == false) {
					return false;
				}
			}
			
			return true;
		}

		// Write direct to the serial port
		private bool WritePort(byte[] buffer, int offset, int count)
		{
			// A closed port returns false without throwing; write exceptions are logged and also
			// turned into false.
			if (ssp.comPort.IsOpen) {
				try {
					ssp.comPort.Write(buffer, offset, count);
				} catch (Exception e) {
					ssp.log.Write("Download - ComPort write Failed - " + e.Message);
					return false;
				}
				return true;
			}
			return false;
		}

		// Windows ONLY - USB with VID of 191C is the firmware direct USB flag
		[SupportedOSPlatform("windows")]
		private bool IsDirectUSB(string portName) {
			// Any WMI failure counts as not direct USB, so the port is closed and reopened as
			// normal.
			try {
				using ManagementObjectSearcher moSearch = new ManagementObjectSearcher("root\\CIMV2", "Select * from Win32_PnPEntity");
				using ManagementObjectCollection results = moSearch.Get();
		
				foreach (ManagementObject mo in results) {		
					using (mo)
					if (mo.Properties["Name"].Value != null) {
						// Port names are matched in the form "(COMx)" inside the device name,
						// which avoids COM1 matching COM10.
						if (mo.Properties["Name"].Value.ToString().Contains("(" + portName + ")")) {	// Make sure it is the right port
							if ((mo.ToString()).Contains("VID_191C")) {								// Actually test for VID 191C
								return true;
							}
						}
					}
				}
				return false;

			} catch {
				return false;
			}
		}
	}
}
