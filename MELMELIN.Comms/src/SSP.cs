/*
 * Drives a framed, CRC-checked serial protocol over one port for any number of SSPDevice objects,
 * and logs the exchanges. SendCommand builds a frame from a device's CommandData, optionally
 * AES-encrypts it, adds a CRC16 and STX stuffing, writes it, then blocks on replyReceivedEvent. A
 * self-rearming asynchronous read feeds bytes to SSPDataByteReceived, which unstuffs them into
 * ssp_data and sets the event once a frame with the expected address and a valid CRC is complete.
 * The reply is decrypted if needed, copied into ResponseData, and the sequence bit is toggled.
 * Transactions, key exchange and the download start share ssp_data and tempBuffer under lockSSP.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Ports;

namespace MELMELIN.Comms 
{
	/// <summary>
	/// One instance owns the port, the receive state machine and the log. Each SSPDevice made by
	/// AddDevice points back here, so every device on the port goes through the same ssp_data,
	/// tempBuffer and log-copy buffers, one transaction at a time.
	/// </summary>
	public class SSP : IDisposable
	{
		#region Constants

		/// <summary>
		/// A SYNC command forces the device's sequence bit to SSP_SYNC_BIT before framing. SYNC is
		/// also one of the four commands that SendCommand does not save into the unencrypted
		/// backup.
		/// </summary>
		private const byte SSP_CMD_SYNC = 0x11;

		// Generic response codes (first byte of ResponseData)
		public const byte SSP_RESPONSE_OK = 0xF0;
		public const byte SSP_RESPONSE_PARAMETER_OUT_OF_RANGE = 0xF4;
		public const byte SSP_RESPONSE_COMMAND_NOT_PROCESSED = 0xF5;

		/// <summary>
		/// These three key-exchange commands and SYNC are skipped when the plain command is backed
		/// up, so a resend after them repeats the last other command.
		/// </summary>
		private const byte SSP_CMD_SET_GENERATOR = 0x4A;
		private const byte SSP_CMD_SET_MODULUS = 0x4B;
		private const byte SSP_CMD_REQUEST_KEY_EXCHANGE = 0x4C;
		/// <summary>
		/// A command with this first byte is logged as a download data packet unless bytes 1 to 4
		/// are all 0xFF. Its log lines are held back and written only on a write failure, a timeout
		/// or a reply whose first byte is not SSP_RESPONSE_OK.
		/// </summary>
		private const byte SSP_CMD_TRANSMIT_UPDATE_DATA =0x74;

		/// <summary>
		/// Either poll command sets pollRequest, which is the only case where the reply log decodes
		/// the event bytes that follow the response code.
		/// </summary>
		private const byte SSP_CMD_POLL = 0x07;
		private const byte SSP_CMD_POLL_WITH_ACK = 0x56;

		/// <summary>
		/// STX opens every frame. Any later STX inside the frame is sent twice and collapses back
		/// to one on receive. STEX as the first data byte marks an encrypted payload.
		/// </summary>
		private const byte SSP_STX = 0x7F;
		private const byte SSP_STEX = 0x7E;
		/// <summary>
		/// SSP_SYNC_BIT is ORed with the address in frame byte 1 and flips between 0x80 and 0x00
		/// after each good reply. The receiver masks it off with 0x7F before comparing addresses.
		/// </summary>
		private const byte SSP_SYNC_BIT = 0x80;
		private const byte MAX_SSP_ADDRESS_ID = 0x7D;

		/// <summary>
		/// CRC parameters used by CalculateCrc16: the register starts at 0xFFFF and uses polynomial
		/// 0x8005, processed MSB first. The result is stored low byte then high byte.
		/// </summary>
		private const UInt16 CRC_SSP_SEED = 0xFFFF;
		private const UInt16 CRC_SSP_POLY = 0x8005;

		/// <summary>
		/// portRxBuffer is handed whole to each BeginRead. The read timeout is applied inside the
		/// read callback, and the write timeout is set when the port is opened.
		/// </summary>
		private const uint PORT_RX_BUFFER_LENGTH = 256;
		private const int PORT_READ_TIMEOUT = 10000;
		private const int PORT_WRITE_TIMEOUT = 2000;

		#endregion

		/// <summary>
		/// comPort stays null until the first OpenComPort. receivingReply is volatile because
		/// SendCommand sets it on the caller's thread, while the read callback tests and clears it
		/// on a pool thread.
		/// </summary>
		internal SerialPort? comPort = null;
		internal volatile bool receivingReply = false;

		/// <summary>
		/// Holds the poll state of the most recent SendCommand or ResendCommand.
		/// convertResponseDataToString returns an empty string while it is false.
		/// </summary>
		private bool pollRequest = true;

		#region Package Data

		// Receive Buffer
		private readonly byte[] portRxBuffer = new byte[PORT_RX_BUFFER_LENGTH];

		// Transmit and Receive Structure
		private readonly SSP_TX_RX_PACKET ssp_data = new();

		/// <summary>
		/// Supplies the random AES padding bytes, plus the primes and the secret exponent used by
		/// the key exchange.
		/// </summary>
		internal RandomNumber rand = new();
		/// <summary>
		/// Read and written only by encryptPacket, which encrypts these class-level buffers rather
		/// than a device's own CommandData.
		/// </summary>
		private readonly byte[] CommandData = new byte[255];
		private byte CommandDataLength;

		/// <summary>
		/// Shared scratch buffer for byte stuffing, for building the plain block before encryption,
		/// and for rebuilding a decrypted reply frame. Callers must hold lockSSP, since these uses
		/// overwrite each other.
		/// </summary>
		private byte[] tempBuffer = new byte[512];

		#endregion

		#region Log Data

		/// <summary>
		/// These buffers exist only for log lines. packetCopyTx holds the plain command data, and
		/// the _Raw copies hold the full frame before stuffing, encrypted when encryption is on.
		/// The unencrypted copies hold the frame built before encryption.
		/// </summary>
		private readonly byte[] packetCopyTx = new byte[512];
		private readonly byte[] packetCopyTx_Raw = new byte[512];
		private readonly byte[] packetCopyRx_Raw = new byte[512];

		private readonly byte[] unencryptedPacketCopyTx_Raw = new byte[512];
		private readonly byte[] unencryptedPacketCopyRx_Raw = new byte[512];

		/// <summary>
		/// Plain command bytes captured before encryption. A failed write in SendCommand copies
		/// them back into the device, and ResendCommand starts from them. The array is reallocated
		/// to the exact command length each time.
		/// </summary>
		private byte[] unencryptedPacketCopyTx_Raw_Backup = new byte[255];
		private readonly byte[] packetCopyRx = new byte[512];

		private UInt16 packetCopyLengthTx;
		private UInt16 packetCopyLengthTx_Raw;
		private UInt16 packetCopyLengthRx_Raw;
		private UInt16 unencryptedPacketCopyLengthTx_Raw;
		private UInt16 unencryptedPacketCopyLengthRx_Raw;
		private UInt16 unencryptedPacketCopyLengthTx_Raw_Backup;

		#endregion

		#region Identical Packet Repeat Log Data

		/// <summary>
		/// State for condensing repeated exchanges. IdenticalPacketsLogLast prints the two
		/// lastPackets slots according to identicalPacketCount, and then clears these lengths.
		/// </summary>
		private readonly byte[] packetCopyCmdPrevious = new byte[512];
		private UInt16 packetCopyLengthCmdPrevious;

		private UInt16 packetCopyLengthResponsePrevious;
		/// <summary>
		/// A pending transmit line, which IdenticalPacketsLogLast writes after any repeat summary
		/// and then sets back to null.
		/// </summary>
		private string? interimTxPacketLog;
		private UInt32 identicalPacketCount;
		private readonly LastPacket[] lastPackets;

		#endregion

		#region Thread Data

		// Event to check that characters received (i.e. device replied)
		internal ManualResetEvent replyReceivedEvent = new(false);

		/// <summary>
		/// While firmwareDownloadInProgress is true, Open, Close and SendCommand refuse unless the
		/// caller passes false for the download check. If packetDownload is false during a
		/// download, the read callback takes the first received byte as downloadChecksum instead of
		/// parsing a frame.
		/// </summary>
		internal bool firmwareDownloadInProgress;
		internal bool packetDownload;
		internal byte downloadChecksum;

		#endregion

		#region Lock Data

		/// <summary>
		/// lockSSP covers a whole transaction, while lockLog covers a single log write. Log writes
		/// happen inside lockSSP, so the nesting order is always lockSSP then lockLog. Monitor
		/// locks are reentrant, which lets LogWrite call IdenticalPacketsLogLast while it holds
		/// lockLog.
		/// </summary>
		private readonly Object lockSSP = new();
		private readonly Object lockLog = new();

		#endregion

		/// <summary>
		/// Only changes the name logged for command byte 0x49.
		/// </summary>
		internal bool headerData {get; set;}
		public Log log {get; private set;}
		public bool SSPlogCondensed {get; set;}
		public bool SSPlogRawPackets {get; set;}
		/// <summary>
		/// Set by a failed read or a failed BeginRead. It is cleared only by a later read callback
		/// that returns at least one byte while a reply is awaited.
		/// </summary>
		public bool comPortReadError {get; private set;}

		/// <summary>
		/// Uses a fixed file name in a subfolder of the user's temp path.
		/// </summary>
		public SSP() : this(Path.GetTempPath() + @"MELMELIN_SSP_logs\MELMELIN_SSP.log")
		{
		}

		public SSP(String logFilePath)
		{
			// For a null or empty path, the file name is built from the current year, month and
			// day, zero-padded to 4, 2 and 2 digits, inside the same temp subfolder.
			DateTime dateTime = DateTime.Now;
			if (string.IsNullOrEmpty(logFilePath))
			{
				string logFolder = Path.GetTempPath() + @"MELMELIN_SSP_logs";
				logFilePath = $@"{logFolder}\MELMELIN_SSP_{dateTime.Year.ToString("0000")}_{dateTime.Month.ToString("00")}_{dateTime.Day.ToString("00")}.log";
				log = new Log(logFilePath);
			}
			else
			{
				log = new Log(logFilePath);
			}

			SSPlogCondensed = false;
			SSPlogRawPackets = false;
			// Two repeat-log slots. IdenticalPacketsLogLast prints slot 1 before slot 0.
			lastPackets = new LastPacket[2];
			lastPackets[0] = new LastPacket();
			lastPackets[1] = new LastPacket();

			interimTxPacketLog = null;

		}

		/// <summary>
		/// Deletes subfolders whose last 10 characters parse as dd-MM-yyyy and are more than 31
		/// days old. The try wraps the whole loop, so the first folder whose name fails to parse,
		/// or whose delete fails, silently ends the scan for all remaining folders.
		/// </summary>
		private void CleanupLogs(string logFolder)
		{
			try
			{
				foreach (string folder in Directory.GetDirectories(logFolder))
				{
					DateTime folderDate = DateTime.ParseExact(folder.Substring(folder.Length - 10), "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
					if ((DateTime.Now - folderDate).TotalDays > 31)
					{
						Directory.Delete(folder, true);
					}
				}
			}
			catch (Exception) {}

		}

		#region Public Methods

		/// <summary>
		/// Closes the port if it is still open, then flushes and closes the log.
		/// </summary>
		public void Dispose()
		{
			// A port still open is closed, which also ends its read loop
			if (IsOpen)
			{
				// Passing false skips the download check, so Dispose closes the port even during a
				// firmware download.
				CloseComPort(false);
			}
			// Writes any pending repeat summary before the log is closed, since it cannot be
			// written afterwards.
			IdenticalPacketsLogLast();
			log.Flush();
			log.Close();
		}

		/// <summary>
		/// Returns true if the COM port is open, false if closed or no assigned yet.
		/// </summary>
		public bool IsOpen { get { return (comPort != null) ? comPort.IsOpen : false;  } }

		/// <summary>
		/// Opens the port with the specified baud rate.
		/// </summary>
		/// <param name="portName">The port string. E.g "COM1"</param>
		/// <param name="baudRate">The baud rate to whch the port should be set.</param>
		/// <returns>Returns true on success.</returns>
		public bool OpenComPort(string portName, int baudRate = 9600)
		{
			// Public callers always get the firmware-download check.
			return OpenComPort(portName, true, baudRate);
		}

		internal bool OpenComPort(string portName, bool checkFirmwareDownloadInProgress, int baudRate = 9600)
		{
			lock (lockSSP)
			{
				// Download code opens the port itself by passing false. Other callers are refused
				// while a download runs.
				if (checkFirmwareDownloadInProgress && firmwareDownloadInProgress)
				{
					Console.WriteLine("FW Download in progress");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - firmware download in progress");
					return false;
				}

				// An already open port returns true without applying the new portName or baudRate.
				if (IsOpen)
				{
					Console.WriteLine("IsOpen is TRUE");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) - port is already open");
					return true;
				}

				try
				{
					// A fresh SerialPort is created on each open, set to 8 data bits, no parity
					// and 2 stop bits, with the write timeout set before Open.
					comPort = new SerialPort();
					comPort.PortName = portName;
					comPort.BaudRate = baudRate;
					comPort.Parity = Parity.None;
					comPort.StopBits = StopBits.Two;
					comPort.DataBits = 8;
					comPort.WriteTimeout = PORT_WRITE_TIMEOUT;
					comPort.Open();

					// lockSSP is held during this 300 ms pause, so a SendCommand from another
					// thread waits until the read loop has started.
					Thread.Sleep(300);

					// Must come after Open, because ComPortReadAsync does nothing on a closed
					// port.
					ComPortReadAsync();
				}
				catch (UnauthorizedAccessException)
				{
					Console.WriteLine("UnauthorizedAccessException");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - UnauthorizedAccessException - port is probably already open by another task");
					return false;
				}
				catch (ArgumentOutOfRangeException)
				{
					// ArgumentOutOfRangeException derives from ArgumentException, so this handler
					// has to stay before the ArgumentException one or it would never run.
					Console.WriteLine("ArgumentOutOfRangeException");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - ArgumentOutOfRangeException - probably invalid baud rate");
					return false;
				}
				catch (ArgumentException)
				{
					Console.WriteLine("ArgumentException");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - ArgumentException - probably invalid port name");
					return false;
				}
				catch (IOException)
				{
					Console.WriteLine("IOException");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - IOException - port is in invalid state");
					return false;
				}
				catch (InvalidOperationException)
				{
					Console.WriteLine("InvalidOperationException");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - InvalidOperationException - port is already open");
					return false;
				}
				catch (Exception e)
				{
					Console.WriteLine($"Exception e : {e.Message}");
					IdenticalPacketsLogLast();
					AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) Failed - {e.Message.Replace("\n","").Replace("\r","")}");
					return false;
				}

				IdenticalPacketsLogLast();
				AddToLogFile($"OpenComPort (Port: {portName}, Baud rate: {baudRate}) OK");
				// Clears the repeat counter so that packets from the new session do not continue
				// the previous summary.
				identicalPacketCount = 0;
			}
			return true;

		}

		/// <summary>
		/// Closes the port.
		/// </summary>
		/// <returns>Returns true on success</returns>
		public bool CloseComPort()
		{
			return CloseComPort(true);
		}
		/// <summary>
		/// Closing the port ends the read loop: the pending callback finds IsOpen false, and its
		/// re-arming call returns without issuing a new BeginRead.
		/// </summary>
		internal bool CloseComPort(bool checkFirmwareDownloadInProgress)
		{
			lock (lockSSP)
			{
				if (checkFirmwareDownloadInProgress && firmwareDownloadInProgress)
				{
					IdenticalPacketsLogLast();
					AddToLogFile("CloseComPort Failed - firmware download in progress");
					return false;
				}

				try
				{
					// A null comPort throws NullReferenceException here, which is caught below and
					// reported as a port that has not been set up yet.
					comPort.Close();
					Thread.Sleep(300);
				}
				catch (InvalidOperationException)
				{
					IdenticalPacketsLogLast();
					AddToLogFile("CloseComPort Failed - InvalidOperationException - probably not open");
					return false;
				}
				catch (NullReferenceException)
				{
					IdenticalPacketsLogLast();
					AddToLogFile("CloseComPort Failed - NullReferenceException - port not set up yet");
					return false;
				}
				catch (IOException)
				{
					IdenticalPacketsLogLast();
					AddToLogFile("CloseComPort Failed - IOException");
					return false;
				}
				catch (Exception e)
				{
					IdenticalPacketsLogLast();
					AddToLogFile($"CloseComPort Failed - {e.Message.Replace("\n","").Replace("\r","")}");
					return false;
				}

				IdenticalPacketsLogLast();
				AddToLogFile("CloseComPort OK");
				log.Flush();
			}
			return true;

		}

		/// <summary>
		/// Create a new device
		/// </summary>
		/// <returns></returns>
		public SSPDevice AddDevice()
		{
			// Links the new device to this instance so that its commands are framed and sent
			// through this port.
			return new SSPDevice() { ssp = this };
		}

		#endregion

		#region SSP Command Transactions

		/// <summary>
		/// Sends one command from sspDev and stores the outcome in sspDev.ResponseStatus. If the
		/// command is refused because of a download or invalid length, it returns the previous
		/// ResponseStatus unchanged. On success, ResponseData and ResponseDataLength hold the plain
		/// reply data, starting with the generic response code.
		/// </summary>
		internal SendCommandResult SendCommand(SSPDevice sspDev, bool checkFirmwareDownloadInProgress = true)
		{
			int i;
			byte retry = 0;
			// Computed before the lock and before any length check, so bytes 1 to 4 are read from
			// whatever CommandData holds, even for a one-byte command.
			bool downloadDataPacket = ((sspDev.CommandData[0] == SSP_CMD_TRANSMIT_UPDATE_DATA) && ((sspDev.CommandData[1] != 0xFF) || (sspDev.CommandData[2] != 0xFF) || (sspDev.CommandData[3] != 0xFF) || (sspDev.CommandData[4] != 0xFF)));
			string downloadDataPacketLog = "";

			lock (lockSSP)
			{
				if (checkFirmwareDownloadInProgress && firmwareDownloadInProgress)
				{
					AddToLogFile("SendCommand Failed - firmware download in progress");
					return sspDev.ResponseStatus;
				}

				// After SYNC the next frame carries 0x80. The toggle after a good reply then sets
				// the bit to 0x00 for the following command.
				if (sspDev.CommandData[0] == SSP_CMD_SYNC)
				{
					sspDev.sspSeq = SSP_SYNC_BIT;
				}

				// A zero-length command is rejected. With encryption on, lengths above 247 are
				// also rejected before anything is framed.
				if ((sspDev.CommandDataLength == 0) ||
					(sspDev.EncryptionStatus && (sspDev.CommandDataLength > 247)))
				{
					AddToLogFile("SendCommand Failed - invalid input data");
					return sspDev.ResponseStatus;
				}

				if ((sspDev.CommandData[0] == SSP_CMD_POLL) || (sspDev.CommandData[0] == SSP_CMD_POLL_WITH_ACK))
				{
					pollRequest = true;
				}
				else
				{
					pollRequest = false;
				}

				// Frame layout is [STX][address|seq][len][data][crc lo][crc hi], which is len+5
				// bytes. The CRC covers txBufferLength-3 bytes from offset 1, that is the address,
				// length and data but not STX. Example: a one-byte POLL at address 0 with seq 0x80
				// gives a 6-byte frame with the CRC over 80 01 07.
				ssp_data.txBufferLength = (ushort)(sspDev.CommandDataLength + 5);
				ssp_data.txData[0] = SSP_STX;
				ssp_data.txData[1] = (byte)(sspDev.SSPAddress | sspDev.sspSeq);
				ssp_data.txData[2] = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, ssp_data.txData, 3, sspDev.CommandDataLength);

				UInt16 crc = CalculateCrc16((UInt16)(ssp_data.txBufferLength - 3), 1, ref ssp_data.txData);
				ssp_data.txData[3 + sspDev.CommandDataLength] = (byte)(crc & 0xFF); // LSB
				ssp_data.txData[4 + sspDev.CommandDataLength] = (byte)((crc >> 8) & 0xFF); // MSB

				#region Create SSP Packet Info With NO ENCRYPTION - For Unencrypted Logging If Needed

				// This first framing is kept only for the unencrypted log line. The frame is
				// rebuilt below from the possibly encrypted CommandData.
				unencryptedPacketCopyLengthTx_Raw = ssp_data.txBufferLength;

				Buffer.BlockCopy(ssp_data.txData, 0, unencryptedPacketCopyTx_Raw, 0, unencryptedPacketCopyLengthTx_Raw);

				packetCopyLengthTx = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, packetCopyTx, 0, packetCopyLengthTx);

				#endregion

				#region Check / Create Encryptor If Needed

				// If the encryptor doesn't exist for this sspDev object, re-create the encryptor
				if ((sspDev.aesEncryptor == null) || (sspDev.aesDecryptor == null))
				{
					// The 16-byte AES key is FixedKey in bytes 0 to 7 and VariableKey in bytes 8
					// to 15, each least significant byte first. For example, FixedKey
					// 0x0102030405060708 gives key bytes 08 07 06 05 04 03 02 01. ECB with no
					// padding means each TransformBlock must receive whole 16-byte blocks.
					Aes myAes = Aes.Create();
					byte[] KeyData = new byte[16];
					for (i = 0; i < 8; i++) // LSB-First
					{
						KeyData[i] = (byte)((sspDev.Key.FixedKey >> (8 * i)) & 0xFF); // Shift in 8-bit steps
						KeyData[i + 8] = (byte)((sspDev.Key.VariableKey >> (8 * i)) & 0xFF); // Shift in 8-bit steps
					}

					myAes.BlockSize = 128;
					myAes.KeySize = 128;
					myAes.Key = KeyData;
					myAes.Mode = CipherMode.ECB;
					myAes.Padding = PaddingMode.None;

					sspDev.aesEncryptor = myAes.CreateEncryptor(); 
					sspDev.aesDecryptor = myAes.CreateDecryptor(); 
				}

				#endregion

				#region Backup Unencrypted Data For (Possible) Encrypted Packet Logging
				// Data is stored unencrypted for packet log
				if ((sspDev.CommandData[0] != SSP_CMD_SYNC) &&
					(sspDev.CommandData[0] != SSP_CMD_SET_GENERATOR) &&
					(sspDev.CommandData[0] != SSP_CMD_SET_MODULUS) &&
					(sspDev.CommandData[0] != SSP_CMD_REQUEST_KEY_EXCHANGE))
				{
					// Taken before encryption, because encryptPacketSspDev overwrites
					// sspDev.CommandData and CommandDataLength in place.
					unencryptedPacketCopyTx_Raw_Backup = new byte[sspDev.CommandDataLength];
					unencryptedPacketCopyLengthTx_Raw_Backup = sspDev.CommandDataLength;
					try
					{
						Buffer.BlockCopy(sspDev.CommandData, 0, unencryptedPacketCopyTx_Raw_Backup, 0, sspDev.CommandDataLength);
					}
					catch
					{
						sspDev.ResponseStatus = SendCommandResult.PACKET_ERROR;
						return sspDev.ResponseStatus;
					}
				}
				#endregion

				#region Check / Encrypt Packet If Needed
				// Replaces the command with STEX followed by ciphertext, and increments
				// encPktCount once per SendCommand call. Retries below resend the same encrypted
				// bytes with the same count.
				if (sspDev.EncryptionStatus)
				{
					// Carry out 128 AES ECB encryption
					encryptPacketSspDev(sspDev, out i, out crc);
				}
				#endregion

				// SSPAddress is recorded here so that SSPDataByteReceived accepts only replies
				// carrying this address, and CheckStuff is cleared so the receiver starts without
				// a pending STX.
				ssp_data.CheckStuff = 0;
				ssp_data.SSPAddress = sspDev.SSPAddress;
				ssp_data.txBufferLength = (ushort)(sspDev.CommandDataLength + 5);
				ssp_data.txData[0] = SSP_STX;
				ssp_data.txData[1] = (byte)(sspDev.SSPAddress | sspDev.sspSeq);
				ssp_data.txData[2] = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, ssp_data.txData, 3, sspDev.CommandDataLength);

				crc = CalculateCrc16((UInt16)(ssp_data.txBufferLength - 3), 1, ref ssp_data.txData);
				ssp_data.txData[3 + sspDev.CommandDataLength] = (byte)(crc & 0xFF); // LSB
				ssp_data.txData[4 + sspDev.CommandDataLength] = (byte)((crc >> 8) & 0xFF); // MSB

				#region Keep Packet Copy Before Byte Stuffing

				// The unstuffed frame is kept for the raw log line, because stuffing below changes
				// both its bytes and its length.
				packetCopyLengthTx_Raw = ssp_data.txBufferLength;

				Buffer.BlockCopy(ssp_data.txData, 0, packetCopyTx_Raw, 0, packetCopyLengthTx_Raw);

				#endregion

				#region  Add Byte Stuffing

				// Byte 0 is copied once, and every later STX is written twice. Example: 7F 80 02
				// 7F 11 becomes 7F 80 02 7F 7F 11, and txBufferLength grows from 5 to 6.
				UInt16 tempStuffedPacketLength = 0;

				// Scan for STX
				tempBuffer[tempStuffedPacketLength++] = ssp_data.txData[0];

				for (i = 1; i < ssp_data.txBufferLength; i++)
				{
					tempBuffer[tempStuffedPacketLength] = ssp_data.txData[i];
					if (ssp_data.txData[i] == SSP_STX)
					{
						tempBuffer[++tempStuffedPacketLength] = SSP_STX;
					}
					tempStuffedPacketLength++;
				}

				Buffer.BlockCopy(tempBuffer, 0, ssp_data.txData, 0, tempStuffedPacketLength);

				ssp_data.txBufferLength = tempStuffedPacketLength;
				#endregion

				// Up to RetryLevel attempts are made. Receive state is cleared before each write
				// so that a partial frame from an earlier attempt is not joined to the new reply.
				for (; retry < sspDev.RetryLevel; retry++) 
				{
					replyReceivedEvent.Reset();

					ssp_data.rxPtr = 0; // clear rx packet reading
					Array.Clear(ssp_data.rxData, 0, ssp_data.rxData.Length);
					ssp_data.rxBufferLength = 0;

					string txPacketLog = CreatePacketLog(DateTime.Now, true, 
						 								     packetCopyTx, packetCopyLengthTx,
															 packetCopyTx_Raw, packetCopyLengthTx_Raw, 
														     sspDev.EncryptionStatus,
															 retry,
															 unencryptedPacketCopyTx_Raw, unencryptedPacketCopyLengthTx_Raw);

					if (downloadDataPacket)
					{
						downloadDataPacketLog += txPacketLog + "\r\n";

					}
					else
					{
						AddToLogFileNoTimeStamp(txPacketLog);
					}
					
					// Must be set before the write. The read callback discards every byte that
					// arrives while it is false.
					receivingReply = true;
					sspDev.ResponseStatus = SendCommandResult.REPLY_OK;

					// On a write failure, the plain command is put back so that sspDev.CommandData
					// is not left holding ciphertext.
					if (!WritePort())
					{
						receivingReply = false;
						AddToLogFile(((downloadDataPacket) ? downloadDataPacketLog : "") + "SendCommand Failed - write to port failed");
						// restore cmd
						sspDev.ResponseStatus = SendCommandResult.PORT_ERROR;
						sspDev.CommandDataLength = (byte)unencryptedPacketCopyLengthTx_Raw_Backup;
						Buffer.BlockCopy(unencryptedPacketCopyTx_Raw_Backup, 0, sspDev.CommandData, 0, unencryptedPacketCopyTx_Raw_Backup.Length);
						return sspDev.ResponseStatus;
					}

					// Wait for response
					if (replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds(sspDev.Timeout)) && sspDev.ResponseStatus == SendCommandResult.REPLY_OK)
					{
						break;
					}
					else
					{
						AddToLogFile(((downloadDataPacket) ? downloadDataPacketLog : "") + "<- Timeout");
						sspDev.ResponseStatus = SendCommandResult.TIMEOUT;
					}
				}
				receivingReply = false;

				if (sspDev.ResponseStatus != SendCommandResult.REPLY_OK)
				{
					return sspDev.ResponseStatus;
				}

				#region Record ssp_data.rxData SSP Packet
				// For logging purposes, store copy of what was received including encryption and CRC
				// This is saved before the encryption and CRC might be changed making it different from the raw information received
				packetCopyLengthRx_Raw = (byte)(ssp_data.rxData[2] + 5);
				Buffer.BlockCopy(ssp_data.rxData, 0, packetCopyRx_Raw, 0, packetCopyLengthRx_Raw);
				#endregion

				#region Decrypt Packet If Needed
				sspDev.PacketDecrypted = false;
				// rxData[3] is the first data byte. STEX there means the payload must be
				// decrypted, and rxData is rebuilt as a plain frame before decoding.
				if (ssp_data.rxData[3] == SSP_STEX)
				{
					sspDev.ResponseStatus = decryptPacket(sspDev);
					if (sspDev.ResponseStatus != SendCommandResult.REPLY_OK)
					{
						return sspDev.ResponseStatus;
					}
				}
				#endregion

				#region Decode Response
				// Build up data for response
				sspDev.ResponseDataLength = ssp_data.rxData[2];
				Buffer.BlockCopy(ssp_data.rxData, 3, sspDev.ResponseData, 0, sspDev.ResponseDataLength);

				#region Record ssp_data.rxData SSP Packet (Unencrypted)
				unencryptedPacketCopyLengthRx_Raw = ssp_data.rxBufferLength;
				Buffer.BlockCopy(ssp_data.rxData, 0, unencryptedPacketCopyRx_Raw, 0, unencryptedPacketCopyLengthRx_Raw);
				#endregion

				#endregion

				// toggle SSP sequence ready for the next command
				if (sspDev.sspSeq == SSP_SYNC_BIT)
				{
					sspDev.sspSeq = 0x00;
				}
				else
				{
					sspDev.sspSeq = SSP_SYNC_BIT;
				}
	
				string rxPacketLog = CreatePacketLog(DateTime.Now, false, 
												    sspDev.ResponseData, sspDev.ResponseDataLength,
													packetCopyRx_Raw, packetCopyLengthRx_Raw,
													sspDev.EncryptionStatus,
													retry,
													unencryptedPacketCopyRx_Raw, unencryptedPacketCopyLengthRx_Raw);
				if (downloadDataPacket)
				{
					downloadDataPacketLog += rxPacketLog + "\r\n";
				}
				else
				{
					AddToLogFileNoTimeStamp(rxPacketLog);
				}

				// Held-back download packet logs are written only when the device did not answer
				// OK, so successful data packets leave no log lines.
				if (downloadDataPacket && (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
				{
					AddToLogFile(downloadDataPacketLog);
				}

				sspDev.ResponseStatus = SendCommandResult.REPLY_OK;
				return sspDev.ResponseStatus;

			}

		}

		/// <summary>
		/// Same transaction as SendCommand, but it first reloads the last backed-up plain command,
		/// shared by all devices on this instance, before taking lockSSP. It does not take a new
		/// backup, and a write failure leaves the encrypted command in place.
		/// </summary>
		internal SendCommandResult ResendCommand(SSPDevice sspDev, bool checkFirmwareDownloadInProgress = true)
		{

			// Only the old CommandDataLength bytes are cleared. The backup is then copied over
			// them at its own length.
			Array.Clear(sspDev.CommandData, 0, sspDev.CommandDataLength);
			sspDev.CommandDataLength = (byte)unencryptedPacketCopyLengthTx_Raw_Backup;
			Buffer.BlockCopy(unencryptedPacketCopyTx_Raw_Backup, 0, sspDev.CommandData, 0, unencryptedPacketCopyTx_Raw_Backup.Length);

			int i;
			byte retry = 0;
			bool downloadDataPacket = ((sspDev.CommandData[0] == SSP_CMD_TRANSMIT_UPDATE_DATA) && ((sspDev.CommandData[1] != 0xFF) || (sspDev.CommandData[2] != 0xFF) || (sspDev.CommandData[3] != 0xFF) || (sspDev.CommandData[4] != 0xFF)));
			string downloadDataPacketLog = "";

			lock (lockSSP)
			{
				if (checkFirmwareDownloadInProgress && firmwareDownloadInProgress)
				{
					AddToLogFile("SendCommand Failed - firmware download in progress");
					return sspDev.ResponseStatus;
				}

				if (sspDev.CommandData[0] == SSP_CMD_SYNC)
				{
					sspDev.sspSeq = SSP_SYNC_BIT;
				}

				if ((sspDev.CommandDataLength == 0) ||
					(sspDev.EncryptionStatus && (sspDev.CommandDataLength > 247)))
				{
					AddToLogFile("SendCommand Failed - invalid input data");
					return sspDev.ResponseStatus;
				}

				if ((sspDev.CommandData[0] == SSP_CMD_POLL) || (sspDev.CommandData[0] == SSP_CMD_POLL_WITH_ACK))
				{
					pollRequest = true;
				}
				else
				{
					pollRequest = false;
				}

				ssp_data.txBufferLength = (ushort)(sspDev.CommandDataLength + 5);
				ssp_data.txData[0] = SSP_STX;
				ssp_data.txData[1] = (byte)(sspDev.SSPAddress | sspDev.sspSeq);
				ssp_data.txData[2] = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, ssp_data.txData, 3, sspDev.CommandDataLength);

				UInt16 crc = CalculateCrc16((UInt16)(ssp_data.txBufferLength - 3), 1, ref ssp_data.txData);
				ssp_data.txData[3 + sspDev.CommandDataLength] = (byte)(crc & 0xFF); // LSB
				ssp_data.txData[4 + sspDev.CommandDataLength] = (byte)((crc >> 8) & 0xFF); // MSB

				#region Create SSP Packet Info With NO ENCRYPTION - For Unencrypted Logging If Needed

				unencryptedPacketCopyLengthTx_Raw = ssp_data.txBufferLength;

				Buffer.BlockCopy(ssp_data.txData, 0, unencryptedPacketCopyTx_Raw, 0, unencryptedPacketCopyLengthTx_Raw);

				packetCopyLengthTx = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, packetCopyTx, 0, packetCopyLengthTx);

				#endregion

				#region Check / Create Encryptor If Needed

				// If the encryptor doesn't exist for this sspDev object, re-create the encryptor
				if ((sspDev.aesEncryptor == null) || (sspDev.aesDecryptor == null))
				{
					Aes myAes = Aes.Create();
					byte[] KeyData = new byte[16];
					for (i = 0; i < 8; i++) // LSB-First
					{
						KeyData[i] = (byte)((sspDev.Key.FixedKey >> (8 * i)) & 0xFF); // Shift in 8-bit steps
						KeyData[i + 8] = (byte)((sspDev.Key.VariableKey >> (8 * i)) & 0xFF); // Shift in 8-bit steps
					}

					myAes.BlockSize = 128;
					myAes.KeySize = 128;
					myAes.Key = KeyData;
					myAes.Mode = CipherMode.ECB;
					myAes.Padding = PaddingMode.None;

					sspDev.aesEncryptor = myAes.CreateEncryptor(); 
					sspDev.aesDecryptor = myAes.CreateDecryptor(); 
				}

				#endregion

				#region Check / Encrypt Packet If Needed
				// Encrypting again consumes a new encPktCount, so the resent frame carries a
				// different count from the first attempt.
				if (sspDev.EncryptionStatus)
				{
					// Carry out 128 AES ECB encryption
					encryptPacketSspDev(sspDev, out i, out crc);
				}
				#endregion

				ssp_data.CheckStuff = 0;
				ssp_data.SSPAddress = sspDev.SSPAddress;
				ssp_data.txBufferLength = (ushort)(sspDev.CommandDataLength + 5);
				ssp_data.txData[0] = SSP_STX;
				ssp_data.txData[1] = (byte)(sspDev.SSPAddress | sspDev.sspSeq);
				ssp_data.txData[2] = sspDev.CommandDataLength;

				Buffer.BlockCopy(sspDev.CommandData, 0, ssp_data.txData, 3, sspDev.CommandDataLength);

				crc = CalculateCrc16((UInt16)(ssp_data.txBufferLength - 3), 1, ref ssp_data.txData);
				ssp_data.txData[3 + sspDev.CommandDataLength] = (byte)(crc & 0xFF); // LSB
				ssp_data.txData[4 + sspDev.CommandDataLength] = (byte)((crc >> 8) & 0xFF); // MSB

				#region Keep Packet Copy Before Byte Stuffing

				packetCopyLengthTx_Raw = ssp_data.txBufferLength;

				Buffer.BlockCopy(ssp_data.txData, 0, packetCopyTx_Raw, 0, packetCopyLengthTx_Raw);

				#endregion

				#region  Add Byte Stuffing

				UInt16 tempStuffedPacketLength = 0;

				// Scan for STX
				tempBuffer[tempStuffedPacketLength++] = ssp_data.txData[0];

				for (i = 1; i < ssp_data.txBufferLength; i++)
				{
					tempBuffer[tempStuffedPacketLength] = ssp_data.txData[i];
					if (ssp_data.txData[i] == SSP_STX)
					{
						tempBuffer[++tempStuffedPacketLength] = SSP_STX;
					}
					tempStuffedPacketLength++;
				}

				Buffer.BlockCopy(tempBuffer, 0, ssp_data.txData, 0, tempStuffedPacketLength);

				ssp_data.txBufferLength = tempStuffedPacketLength;
				#endregion

				for (; retry < sspDev.RetryLevel; retry++) 
				{
					replyReceivedEvent.Reset();

					ssp_data.rxPtr = 0; // clear rx packet reading
					Array.Clear(ssp_data.rxData, 0, ssp_data.rxData.Length);
					ssp_data.rxBufferLength = 0;

					string txPacketLog = CreatePacketLog(DateTime.Now, true, 
													     packetCopyTx, packetCopyLengthTx,
														 packetCopyTx_Raw, packetCopyLengthTx_Raw, 
													     sspDev.EncryptionStatus,
														 retry,
														 unencryptedPacketCopyTx_Raw, unencryptedPacketCopyLengthTx_Raw);

					if (downloadDataPacket)
					{
						downloadDataPacketLog += txPacketLog + "\r\n";

					}
					else
					{
						AddToLogFileNoTimeStamp(txPacketLog);
					}
					
					receivingReply = true;
					sspDev.ResponseStatus = SendCommandResult.REPLY_OK;

					if (!WritePort())
					{
						receivingReply = false;
						AddToLogFile(((downloadDataPacket) ? downloadDataPacketLog : "") + "SendCommand Failed - write to port failed");
						sspDev.ResponseStatus = SendCommandResult.PORT_ERROR;
						return sspDev.ResponseStatus;
					}

					// Wait for response
					if (replyReceivedEvent.WaitOne(TimeSpan.FromMilliseconds(sspDev.Timeout)) && sspDev.ResponseStatus == SendCommandResult.REPLY_OK)
					{
						break;
					}
					else
					{
						AddToLogFile(((downloadDataPacket) ? downloadDataPacketLog : "") + "<- Timeout");
						sspDev.ResponseStatus = SendCommandResult.TIMEOUT;
					}
				}
				receivingReply = false;

				if (sspDev.ResponseStatus != SendCommandResult.REPLY_OK)
				{
					return sspDev.ResponseStatus;
				}

				#region Record ssp_data.rxData SSP Packet
				// For logging purposes, store copy of what was received including encryption and CRC
				// This is saved before the encryption and CRC might be changed making it different from the raw information received
				packetCopyLengthRx_Raw = (byte)(ssp_data.rxData[2] + 5);
				Buffer.BlockCopy(ssp_data.rxData, 0, packetCopyRx_Raw, 0, packetCopyLengthRx_Raw);
				#endregion

				#region Decrypt Packet If Needed
				sspDev.PacketDecrypted = false;
				if (ssp_data.rxData[3] == SSP_STEX)
				{
					sspDev.ResponseStatus = decryptPacket(sspDev);
					if (sspDev.ResponseStatus != SendCommandResult.REPLY_OK)
					{
						return sspDev.ResponseStatus;
					}
				}
				#endregion

				#region Decode Response
				// Build up data for response
				sspDev.ResponseDataLength = ssp_data.rxData[2];
				Buffer.BlockCopy(ssp_data.rxData, 3, sspDev.ResponseData, 0, sspDev.ResponseDataLength);

				#region Record ssp_data.rxData SSP Packet (Unencrypted)
				unencryptedPacketCopyLengthRx_Raw = ssp_data.rxBufferLength;
				Buffer.BlockCopy(ssp_data.rxData, 0, unencryptedPacketCopyRx_Raw, 0, unencryptedPacketCopyLengthRx_Raw);
				#endregion

				#endregion

				// toggle SSP sequence ready for the next command
				if (sspDev.sspSeq == SSP_SYNC_BIT)
				{
					sspDev.sspSeq = 0x00;
				}
				else
				{
					sspDev.sspSeq = SSP_SYNC_BIT;
				}
	
				string rxPacketLog = CreatePacketLog(DateTime.Now, false, 
												    sspDev.ResponseData, sspDev.ResponseDataLength,
													packetCopyRx_Raw, packetCopyLengthRx_Raw,
													sspDev.EncryptionStatus,
													retry,
													unencryptedPacketCopyRx_Raw, unencryptedPacketCopyLengthRx_Raw);
				if (downloadDataPacket)
				{
					downloadDataPacketLog += rxPacketLog + "\r\n";
				}
				else
				{
					AddToLogFileNoTimeStamp(rxPacketLog);
				}

				if (downloadDataPacket && (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
				{
					AddToLogFile(downloadDataPacketLog);
				}

				sspDev.ResponseStatus = SendCommandResult.REPLY_OK;
				return sspDev.ResponseStatus;

			}

		}

		#endregion

		#region SSP Packet Handling

		/// <summary>
		/// Does the same STX doubling as the inline code in SendCommand, working in place on
		/// ssp_data.txData through tempBuffer.
		/// </summary>
		private void addByteStuffing()
		{
			int i;
			ushort tempStuffedPacketLength = 0;

			// Scan for STX
			tempBuffer[tempStuffedPacketLength++] = ssp_data.txData[0];

			for (i = 1; i < ssp_data.txBufferLength; i++)
			{
				tempBuffer[tempStuffedPacketLength] = ssp_data.txData[i];
				if (ssp_data.txData[i] == SSP_STX)
				{
					tempBuffer[++tempStuffedPacketLength] = SSP_STX;
				}
				tempStuffedPacketLength++;
			}

			Buffer.BlockCopy(tempBuffer, 0, ssp_data.txData, 0, tempStuffedPacketLength);

			ssp_data.txBufferLength = tempStuffedPacketLength;

		}

		/// <summary>
		/// Decrypts a reply laid out as [STX][addr][len][STEX][ciphertext][crc] in place. The
		/// ciphertext is len-1 bytes starting at index 4. The plain block is [innerLen][count 4
		/// bytes LE][data][padding][crc 2 bytes]. After the inner CRC and count checks, the
		/// function rewrites rxData as an ordinary plain frame with a freshly computed outer CRC.
		/// </summary>
		private SendCommandResult decryptPacket(SSPDevice sspDev)
		{
			int i = 0;
			UInt16 crc = 0;
			UInt32 receivedPacketCount = 0;

			// Mark the packet as decrypted for logging purposes
			sspDev.PacketDecrypted = true;

			// Example: len 0x11 (17) gives 16 ciphertext bytes, which is one AES block. A len of
			// 0x12 leaves 17, which is rejected below.
			i = (byte)(ssp_data.rxData[2] - 1);

			// Should always be a multiple of 16 (block cipher)
			if ((i % 16) > 0)
			{
				IdenticalPacketsLogLast();
				AddToLogFile("<- Packet error - encrypted data not a multiple of 16");
				return SendCommandResult.PACKET_ERROR;
			}

			// transform block
			sspDev.aesDecryptor.TransformBlock(ssp_data.rxData, 4, i, ssp_data.rxData, 4);

			// Check CRC - minus 2 for crc
			crc = this.CalculateCrc16((ushort)(i - 2), 4, ref ssp_data.rxData);
			// The inner CRC sits in the last two decrypted bytes, at index 4+i-2, which equals
			// len+1 and len+2.
			if (((byte)(crc & 0xff) != ssp_data.rxData[ssp_data.rxData[2] + 1]) ||
				(((byte)(crc >> 8) & 0xFF) != ssp_data.rxData[ssp_data.rxData[2] + 2]))
			{
				IdenticalPacketsLogLast();
				AddToLogFile("<- Packet error - encrypted data checksum fail");
				return SendCommandResult.PACKET_ERROR;
			}

			// Check packet count
			receivedPacketCount = 0;
			// The count is read least significant byte first from rxData[5..8]. It is compared
			// with encPktCount, which was already incremented when the command was encrypted, so
			// the reply must carry the command's count plus one.
			for (int j = 0; j < 4; j++)
			{
				receivedPacketCount += (uint)ssp_data.rxData[5 + j] << (j * 8);
			}

			// check PKT
			if (receivedPacketCount != sspDev.encPktCount)
			{
				IdenticalPacketsLogLast();
				AddToLogFile("<- Packet error - encrypted packet count mismatch");
				return SendCommandResult.PACKET_ERROR;
			}

			// Parse the packet
			ssp_data.rxBufferLength = (byte)(ssp_data.rxData[4] + 5);
			tempBuffer[0] = ssp_data.rxData[0];
			tempBuffer[1] = ssp_data.rxData[1];
			tempBuffer[2] = ssp_data.rxData[4];
			Buffer.BlockCopy(ssp_data.rxData, 9, tempBuffer, 3, ssp_data.rxData[4]);
			crc = this.CalculateCrc16((ushort)(ssp_data.rxBufferLength - 3), 1, ref tempBuffer);
			tempBuffer[0x03 + ssp_data.rxData[4]] = (byte)(crc & 0xFF);
			tempBuffer[0x04 + ssp_data.rxData[4]] = (byte)((crc >> 8) & 0xFF);

			Buffer.BlockCopy(tempBuffer, 0, ssp_data.rxData, 0, ssp_data.rxBufferLength);

			return SendCommandResult.REPLY_OK;
		}

		/// <summary>
		/// Builds the plain block [len][encPktCount 4 bytes LE][data][random pad][crc], sized len+7
		/// and rounded up to a multiple of 16. It encrypts the block and stores STEX plus
		/// ciphertext back in the class-level CommandData. Example: len 1 gives 8 bytes, padded by
		/// 8 to 16, and the new length is 17. A len of 9 needs no padding.
		/// </summary>
		private void encryptPacket(SSPDevice sspDev, out int i, out ushort crc)
		{
			byte length;
			byte AesPad = 0;
			// Length(1) EncCnt(4) Data CRC16(2), padded up to a multiple of 16
			length = (byte)(CommandDataLength + 7);

			if ((length % 16) != 0)
			{
				AesPad = (byte)(16 - (length % 16));
			}

			length += AesPad;

			tempBuffer[0] = CommandDataLength;
			for (i = 0; i < 4; i++)
			{
				tempBuffer[1 + i] = (byte)((sspDev.encPktCount >> (8 * i)) & 0xFF);
			}

			Buffer.BlockCopy(CommandData, 0, tempBuffer, 5, CommandDataLength);

			for (i = 0; i < AesPad; i++) // Random Padding
			{
				tempBuffer[5 + CommandDataLength + i] = rand.GetRNDbyte();
			}

			// The inner CRC starts at offset 0 and covers the length byte, the count, the data and
			// the padding.
			crc = CalculateCrc16((ushort)(length - 2), 0, ref tempBuffer);
			tempBuffer[length - 2] = (byte)(crc & 0xFF);
			tempBuffer[length - 1] = (byte)((crc >> 8) & 0xFF);

			sspDev.aesEncryptor.TransformBlock(tempBuffer, 0, length, tempBuffer, 0);

			length++;
			CommandDataLength = length;
			CommandData[0] = SSP_STEX;
			Buffer.BlockCopy(tempBuffer, 0, CommandData, 1, length - 1);

			sspDev.encPktCount++;
		}

		/// <summary>
		/// Same steps as encryptPacket, but it reads and overwrites sspDev.CommandData and
		/// CommandDataLength. SendCommand and ResendCommand use this version.
		/// </summary>
		private void encryptPacketSspDev(SSPDevice sspDev, out int i, out ushort crc)
		{
			byte length;
			byte AesPad = 0;
			// Length(1) EncCnt(4) Data CRC16(2), padded up to a multiple of 16
			length = (byte)(sspDev.CommandDataLength + 7);

			if ((length % 16) != 0)
			{
				AesPad = (byte)(16 - (length % 16));
			}

			length += AesPad;

			tempBuffer[0] = sspDev.CommandDataLength;
			for (i = 0; i < 4; i++)
			{
				tempBuffer[1 + i] = (byte)((sspDev.encPktCount >> (8 * i)) & 0xFF);
			}

			Buffer.BlockCopy(sspDev.CommandData, 0, tempBuffer, 5, sspDev.CommandDataLength);

			for (i = 0; i < AesPad; i++) // Random Padding
			{
				tempBuffer[5 + sspDev.CommandDataLength + i] = rand.GetRNDbyte();
			}

			crc = CalculateCrc16((ushort)(length - 2), 0, ref tempBuffer);
			tempBuffer[length - 2] = (byte)(crc & 0xFF);
			tempBuffer[length - 1] = (byte)((crc >> 8) & 0xFF);

			sspDev.aesEncryptor.TransformBlock(tempBuffer, 0, length, tempBuffer, 0);

			length++;
			sspDev.CommandDataLength = length;
			sspDev.CommandData[0] = SSP_STEX;
			Buffer.BlockCopy(tempBuffer, 0, sspDev.CommandData, 1, length - 1);

			sspDev.encPktCount++;
		}

		/// <summary>
		/// Maps a first byte to a name for log lines. The table mixes command codes with event and
		/// response codes, so a logged transmit line shows a name for either. Byte 0x49 depends on
		/// headerData, and unknown bytes print as hex.
		/// </summary>
		private string convertCommandByteToString(byte commandByte)
		{
			switch (commandByte)
			{
				case 0x01:
					return "RESET";
				case 0x02:
					return "SET_CHANNEL_INHIBITS";
				case 0x03:
					return "DISPLAY_ON";
				case 0x04:
					return "DISPLAY_OFF";
				case 0x05:
					return "SETUP_REQUEST";
				case 0x06:
					return "HOST_PROTOCOL_VERSION";
				case 0x07:
					return "POLL";
				case 0x08:
					return "REJECT_BANKNOTE";
				case 0x09:
					return "DISABLE";
				case 0x0a:
					return "ENABLE";
				case 0x0b:
					return "PROGRAM";
				case 0x0c:
					return "GET_SERIAL_NUMBER";
				case 0x0d:
					return "UNIT_DATA";
				case 0x0e:
					return "CHANNEL_VALUE_REQUEST";
				case 0x0f:
					return "CHANNEL_SECURITY_DATA";
				case 0x10:
					return "CHANNEL_RE_TEACH_DATA";
				case 0x11:
					return "SYNC";
				case 0x17:
					return "LAST_REJECT_CODE";
				case 0x18:
					return "HOLD";
				case 0x1A:
					return "SET_CURRENCY_INHIBIT";
				case 0x1C:
					return "SET_CURRENCY_DENOMINATION_INHIBIT";
				case 0x20:
					return "GET_FIRMWARE_VERSION";
				case 0x21:
					return "GET_DATASET_VERSION";
				case 0x22:
					return "GET_ALL_LEVELS";
				case 0x23:
					return "GET_BAR_CODE_READER_CONFIG";
				case 0x24:
					return "SET_BAR_CODE_CONFIGURATION";
				case 0x25:
					return "GET_BAR_CODE_INHIBIT_STATUS";
				case 0x26:
					return "SET_BAR_CODE_INHIBIT_STATUS";
				case 0x27:
					return "GET_BAR_CODE_DATA";
				case 0x30:
					return "EXPANSION_COMMAND";
				case 0x33:
					return "PAYOUT_AMOUNT";
				case 0x34:
					return "SET_DENOMINATION_LEVEL";
				case 0x35:
					return "GET_DENOMINATION_LEVEL";
				case 0x37:
					return "COMMUNICATION_PASS_THROUGH";
				case 0x38:
					return "HALT_PAYOUT";
				case 0x3B:
					return "SET_DENOMINATION_ROUTE";
				case 0x3C:
					return "GET_DENOMINATION_ROUTE";
				case 0x3D:
					return "FLOAT_AMOUNT";
				case 0x3E:
					return "GET_MINIMUM_PAYOUT";
				case 0x3F:
					return "EMPTY_ALL";
				case 0x40:
					return "SET_COIN_MECH_INHIBITS";
				case 0x41:
					return "GET_NOTE_POSITIONS";
				case 0x42:
					return "PAYOUT_NOTE";
				case 0x43:
					return "STACK_NOTE";
				case 0x44:
					return "FLOAT_BY_DENOMINATION";
				case 0x45:
					return "SET_VALUE_REPORTING_TYPE";
				case 0x46:
					return "PAYOUT_BY_DENOMINATION";
				case 0x4A:
					return "SET_GENERATOR";
				case 0x4B:
					return "SET_MODULUS";
				case 0x4C:
					return "REQUEST_KEY_EXCHANGE";
				case 0x4D:
					return "SET_BAUD_RATE";
				case 0x4E:
					return "SET_CASHBOX_PAYOUT_LIMIT";
				case 0x4F:
					return "GET_BUILD_REVISION";
				case 0x50:
					return "SET_HOPPER_OPTIONS";
				case 0x51:
					return "GET_HOPPER_OPTIONS";
				case 0x52:
					return "SMART_EMPTY";
				case 0x53:
					return "CASHBOX_PAYOUT_OPERATION_DATA";
				case 0x54:
					return "CONFIGURE_BEZEL";
				case 0x56:
					return "POLL_WITH_ACK";
				case 0x57:
					return "EVENT_ACK";
				case 0x58:
					return "GET_COUNTERS";
				case 0x59:
					return "RESET_COUNTERS";
				case 0x5A:
					return "COIN_MECH_OPTIONS";
				case 0x5B:
					return "DISABLE_PAYOUT_DEVICE";
				case 0x5C:
					return "ENABLE_PAYOUT_DEVICE";
				case 0x5D:
					return "COIN_STIR";
				case 0x5E:
					return "COUNTRY_DATA";
				case 0x60:
					return "SET_FIXED_ENCRYPTION_KEY";
				case 0x61:
					return "RESET_FIXED_ENCRYPTION_KEY";
				case 0x63:
					return "GET_REAl_TIME_CLOCK";
				case 0x64:
					return "SET_REAl_TIME_CLOCK";
				case 0x65:
					return "REQUEST_TEBS_BARCODE";
				case 0x66:
					return "REQUEST_TEBS_LOG";
				case 0x67:
					return "TEBS_UNLOCK_ENABLE";
				case 0x68:
					return "TEBS_UNLOCK_DISABLE";
				case 0x6A:
					return "GET_COINS_EXIT";
				case 0x6B:
					return "GET_COIN_ACCEPTANCE";
				case 0x6C:
					return "SERVICE_INFORMATION";
				case 0x73:
					return "MODULE_INFORMATION";
				case 0x74:
					return "SSP_DOWNLOAD_DATA_PACKET";
				case 0x7E:
					return "ENCRYPTED_DATA";
				case 0x80:
					return "REPLENISH";
				case 0x82:
					return "PURGE";
				case 0x90:
					return "TEBS_CASHBOX_OUT_OF_SERVICE";
				case 0x91:
					return "TEBS_CASHBOX_TAMPER";
				case 0x92:
					return "TEBS_CASHBOX_IN_SERVICE";
				case 0x93:
					return "TEBS_CASHBOX_UNLOCK_ENABLED";
				case 0x9B:
					return "LIFTER_EVENT";
				case 0xB0:
					return "JAM_RECOVERY";
				case 0xB1:
					return "ERROR_DURING_PAYOUT";
				case 0xB3:
					return "SMART_EMPTYING";
				case 0xB4:
					return "SMART_EMPTIED";
				case 0xB5:
					return "CHANNEL_DISABLE";
				case 0xB6:
					return "INITIALISING";
				case 0xB7:
					return "COIN_MECH_ERROR";
				case 0xC2:
					return "EMPTYING";
				case 0xC3:
					return "EMPTIED";
				case 0xC4:
					return "COIN_MECH_JAMMED";
				case 0xC5:
					return "COIN_MECH_RETURN_PRESSED";
				case 0xC6:
					return "PAYOUT_OUT_OF_SERVICE";
				case 0xC7:
					return "NOTE_FLOAT_REMOVED";
				case 0xC8:
					return "NOTE_FLOAT_ATTACHED";
				case 0xC9:
					return "NOTE_TRANSFERED_TO_STACKER";
				case 0xCA:
					return "NOTE_TRANSFERED_TO_STACKER_AT_POWER_UP";
				case 0xCB:
					return "NOTE_PAID_INTO_STORE_AT_POWER_UP";
				case 0xCC:
					return "NOTE_STACKING";
				case 0xCD:
					return "NOTE_DISPENSED_AT_POWER_UP";
				case 0xCE:
					return "NOTE_HELD_IN_BEZEL";
				case 0xCF:
					return "DEVICE_FULL";
				case 0xD1:
					return "BAR_CODE_TICKET_ACKNOWLEDGE";
				case 0xD2:
					return "DISPENSED";
				case 0xD5:
					return "JAMMED";
				case 0xD6:
					return "HALTED";
				case 0xD7:
					return "FLOATING";
				case 0xD8:
					return "FLOATED";
				case 0xD9:
					return "TIME_OUT";
				case 0xDB:
					return "NOTE_STORED_IN_PAYOUT";
				case 0xDC:
					return "INCOMPLETE_PAYOUT";
				case 0xDD:
					return "INCOMPLETE_FLOAT";
				case 0xDE:
					return "CASHBOX_PAID";
				case 0xDF:
					return "COIN_CREDIT";
				case 0xE0:
					return "NOTE_PATH_OPEN";
				case 0xE1:
					return "NOTE_CLEARED_FROM_FRONT";
				case 0xE2:
					return "NOTE_CLEARED_TO_CASHBOX";
				case 0xE3:
					return "CASHBOX_REMOVED";
				case 0xE4:
					return "CASHBOX_REPLACED";
				case 0xE5:
					return "BAR_CODE_TICKET_VALIDATED";
				case 0xE6:
					return "FRAUD_ATTEMPT";
				case 0xE7:
					return "STACKER_FULL";
				case 0xE8:
					return "DISABLED";
				case 0xE9:
					return "UNSAFE_NOTE_JAM";
				case 0xEA:
					return "SAFE_NOTE_JAM";
				case 0xEB:
					return "NOTE_STACKED";
				case 0xEC:
					return "NOTE_REJECTED";
				case 0xED:
					return "NOTE_REJECTING";
				case 0xEE:
					return "CREDIT_NOTE";
				case 0xEF:
					return "READ_NOTE";
				case 0xF1:
					return "RESET";
				case 0xF0:
					return "RESPONSE_OK";
				case 0xF2:
					return "RESPONSE_COMMAND_NOT_KNOWN";
				case 0xF3:
					return "RESPONSE_WRONG_NO_PARAMETERS";
				case 0xF4:
					return "RESPONSE_PARAMETER_OUT_OF_RANGE";
				case 0xF5:
					return "RESPONSE_COMMAND_CANNOT_BE_PROCESSED";
				case 0xF6:
					return "RESPONSE_SOFTWARE_ERROR";
				case 0xF7:
					return "RESPONSE_CHECKSUM_ERROR";
				case 0xF8:
					return "RESPONSE_FAIL";
				case 0xF9:
					return "RESPONSE_HEADER_FAIL";
				case 0xFA:
					return "RESPONSE_KEY_NOT_SET";
				case 0x49:
					if (headerData)
					{
						return "*** Header Data, not an actual command ***";
					}
					return "SET_COIN_MECH_GLOBAL_INHIBIT";
				default:
					return $"UNHANDLED COMMAND : 0x{commandByte:X2}";
			}
		}

		/// <summary>
		/// Names the generic response code that forms the first byte of every decoded reply.
		/// </summary>
		private string convertCommandResponseToString(byte responseByte)
		{
			switch (responseByte)
			{
				case 0xF0:
					return "RESPONSE_OK";
				case 0xF2:
					return "RESPONSE_COMMAND_NOT_KNOWN";
				case 0xF3:
					return "RESPONSE_WRONG_NO_PARAMETERS";
				case 0xF4:
					return "RESPONSE_PARAMETER_OUT_OF_RANGE";
				case 0xF5:
					return "RESPONSE_COMMAND_CANNOT_BE_PROCESSED";
				case 0xF6:
					return "RESPONSE_SOFTWARE_ERROR";
				case 0xF7:
					return "RESPONSE_CHECKSUM_ERROR";
				case 0xF8:
					return "RESPONSE_FAIL";
				case 0xF9:
					return "RESPONSE_HEADER_FAIL";
				case 0xFA:
					return "RESPONSE_KEY_NOT_SET";
				default:
					return $"UNHANDLED RESPONSE : 0x{responseByte:X2}";
			}
		}

		/// <summary>
		/// Turns poll reply data into readable event text for the log. Decoding starts at index 1,
		/// after the response code, and j counts bytes consumed. Each case advances j past its own
		/// payload, and the loop's j++ moves to the next event byte. Each event is followed by " |
		/// ".
		/// </summary>
		private string convertResponseDataToString(byte[] packetData, ushort packetDataLength)
		{
			if (pollRequest == false)
			{
				return "";
			}

			byte responseByte = 0x00;
			byte startLoop = 1;
			bool unhandledResult = false;
			int noOfCurrencies = 0;
			int c = 0;
			string currency = "";
			StringBuilder stringBuilder = new StringBuilder();

			string payinPayout = "";
			string type = "";
			string eventName = "";

			// j is a byte, and the loop stops at packetDataLength-1 or at the first unknown event
			// byte, since the payload size of an unknown event is not known.
			for (byte j = 0; ((j < packetDataLength - 1) && (!unhandledResult)); j++)
			{
				responseByte = packetData[startLoop + j];
				switch (responseByte)
				{
					case 0x11: // PROCESS_EVENT
					case 0x12: // PROCESS_EVENT_END
					case 0x70: // REPLENISHING
					case 0x71: // REPLENISHED
					case 0x73: // REPLENISHMENT_CASSETTE_TRAY_FULL
					case 0x74: // REPLENISH_NOTE_SENT_TO_RC_TRAY
					case 0x75: // REPLENISHMENT_CASSETTE_REMOVED
					case 0x76: // REPLENISHMENT_CASSETTE_REPLACED
					case 0x8C: // PURGING
					case 0x8D: // PURGED
					case 0x90: // TEBS_CASHBOX_OUT_OF_SERVICE
					case 0x91: // TEBS_CASHBOX_TAMPER
					case 0x92: // TEBS_CASHBOX_IN_SERVICE
					case 0x93: // TEBS_CASHBOX_UNLOCK_ENABLED
					case 0xB0: // JAM_RECOVERY
					case 0xB5: // CHANNEL_DISABLE
					case 0xB6: // INITIALISING
					case 0xB7: // COIN_MECH_ERROR
					case 0xBD: // ATTACHED_COIN_MECH_DISABLED
					case 0xBE: // ATTACHED_COIN_MECH_ENABLED
					case 0xC1: // PAY_IN_ACTIVE
					case 0xC2: // EMPTYING
					case 0xC3: // EMPTIED
					case 0xC4: // COIN_MECH_JAMMED
					case 0xC5: // COIN_MECH_RETURN_PRESSED
					case 0xC6: // PAYOUT_OUT_OF_SERVICE
					case 0xC7: // NOTE_FLOAT_REMOVED
					case 0xC8: // NOTE_FLOAT_ATTACHED
					case 0xCC: // NOTE_STACKING
					case 0xCF: // DEVICE_FULL
					case 0xD1: // BAR_CODE_TICKET_ACKNOWLEDGE
					case 0xDB: // NOTE_STORED_IN_PAYOUT
					case 0xE0: // NOTE_PATH_OPEN
					case 0xE3: // CASHBOX_REMOVED
					case 0xE4: // CASHBOX_REPLACED
					case 0xE5: // BAR_CODE_TICKET_VALIDATED
					case 0xE7: // STACKER_FULL
					case 0xE8: // DISABLED
					case 0xE9: // UNSAFE_NOTE_JAM
					case 0xEA: // SAFE_NOTE_JAM
					case 0xEB: // NOTE_STACKED
					case 0xEC: // NOTE_REJECTED
					case 0xED: // NOTE_REJECTING
					case 0xF1: // RESET
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						break;

					case 0x6F: // SMART_CURRENCY_STATUS
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						// SMART_CURRENCY_STATUS carries one extra byte, which is printed as a
						// number.
						stringBuilder.Append($" - {packetData[startLoop + j + 1]}");
						j++;
						break;

					case 0x72: // REPLENISH_STORED
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						try
						{
							j++;
							int n = packetData[startLoop + j];
							stringBuilder.Append($" Channel: {n}");
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}
						break;

					case 0x83: // CALIBRATION_FAILED
					case 0xB3: // SMART_EMPTYING
					case 0xB4: // SMART_EMPTIED
					case 0xBF: // VALUE_ADDED
					case 0xCD: // NOTE_DISPENSED_AT_POWER_UP
					case 0xD2: // DISPENSED
					case 0xD5: // JAMMED
					case 0xD6: // HALTED
					case 0xD7: // FLOATING
					case 0xD8: // FLOATED
					case 0xD9: // TIME_OUT
					case 0xDA: // DISPENSING
					case 0xDE: // CASHBOX_PAID
					case 0xE6: // FRAUD_ATTEMPT
						// These events carry a count byte, then per currency a 4-byte
						// little-endian value and 3 text bytes, 7 bytes in all. This is why j gets
						// j++ plus j+=6. Example: D2 01 E8 03 00 00 followed by 3 currency bytes
						// prints DISPENSED 1000 and the currency text.
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						try
						{
							j++;
							noOfCurrencies = packetData[startLoop + j];
							for (c = 0; c < noOfCurrencies; c++)
							{
								j++;
								int value = packetData[startLoop + j];

								value += packetData[startLoop + j + 1] << 8;
								value += packetData[startLoop + j + 2] << 16;
								value += packetData[startLoop + j + 3] << 24;

								currency = Encoding.UTF8.GetString(packetData, (startLoop + j + 4), 3);

								stringBuilder.Append(" " + value.ToString() + " " + currency);
								j += 6;
							}
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}
						break;

					// A lifter event has three payload bytes in order: source type, SSP address,
					// then event code. Each is printed as a name, or as N/A when the code is not
					// recognised.
					case 0x9B: // LIFTER_EVENT
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						j++;

						stringBuilder.Append($" Type: "); 
						switch (packetData[startLoop + j])
						{
							case 0x10: // Lifter event from lifter
							{
								stringBuilder.Append(" Lifter"); 
							}break;
							case 0x11: // Lifter event from bezel
							{
								stringBuilder.Append(" Bezel"); 
							}break;
							default: 
							{
								stringBuilder.Append(" N/A"); 
							}break;
						}
						j++;

						stringBuilder.Append($" SSP Address: {packetData[startLoop + j]} ");
						switch (packetData[startLoop + j])
						{
							case 0x18: // Lifter device
							{
								stringBuilder.Append(" (Lifter) "); 
							}break;
							case 0x20: // Bezel device
							{
								stringBuilder.Append(" (Bezel) "); 
							}break;
							default: 
							{
								stringBuilder.Append(" N/A "); 
							}break;
						}
						j++;
						stringBuilder.Append($" Event: "); 
						switch (packetData[startLoop + j])
						{
							case 0x0: // Disconnected SSP device
							case 0x2: // Disconnected SSP device
							{
								stringBuilder.Append(" Disconnected  "); 
							}break;
							case 0x1: // Connected SSP device
							{
								stringBuilder.Append(" Connected  "); 
							}break;
							case 0x3: // Lifter tray blocked from bezel
							{
								stringBuilder.Append(" Tray blocked   "); 
							}break;
							case 0x4: // Lifter tray jammed
							{
								stringBuilder.Append(" Jam  "); 
							}break;

							default: 
							{
								stringBuilder.Append(" N/A"); 
							}break;
						}
						break;

					// Same per-currency layout as the dispense group, followed by one error-code
					// byte.
					case 0xB1: // ERROR_DURING_PAYOUT
					{
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);
						try
						{
							j++;
							noOfCurrencies = packetData[startLoop + j];
							for (c = 0; c < noOfCurrencies; c++)
							{
								j++;
								int value = packetData[startLoop + j];

								value += packetData[startLoop + j + 1] << 8;
								value += packetData[startLoop + j + 2] << 16;
								value += packetData[startLoop + j + 3] << 24;

								currency = Encoding.UTF8.GetString(packetData, (startLoop + j + 4), 3);

								stringBuilder.Append(" " + value.ToString() + " " + currency);
								j += 6;
							}

							j++;
							int errorCode = packetData[startLoop + j];

							stringBuilder.Append($" Error code: {errorCode}");
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}

					}break;

					case 0xC0: // MAINTENANCE_REQUIRED
					{
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							// The reason byte is read only when the whole reply is longer than 2
							// bytes. This tests the packet size, not the position of this event
							// within it. An unrecognised reason prints as an empty string.
							if (packetDataLength > 2)
							{
								int n = packetData[startLoop + j + 1];
								  
								string reason = "";
								switch (n)
								{
									case 1:
										reason = "No coins seen after number of payins (payin triggered several times but no coins seen).";
										break;
									case 2:
										reason = "Too many jams during payin (feeder jams several times during payin suggesting foreign object in feeder).";
										break;
									case 3:
										reason = "No coins seen - timeout during a payin (payin has continued to long without seeing any coins so times out).";
										break;
									case 4:
										reason = "Slow coins seen on track (suggesting payin coin track needs cleaning).";
										break;
									case 5:
										reason = "Hopper acceptance low.";
										break;
									case 6:
										reason = "Feeder acceptance low.";
										break;
									case 7:
										reason = "Feeder track blocked (debris on feeder coin track).";
										break;
									case 8:
										reason = "Feeder out of service.";
										break;
									case 9:
										reason = "Hopper out of service.";
										break;
								}

								stringBuilder.Append($" Reason: {reason}");
								j++;
							}

						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}

						break;
					}

					case 0xC9: // NOTE_TRANSFERED_TO_STACKER
					case 0xCA: // NOTE_TRANSFERED_TO_STACKER_AT_POWER_UP
					case 0xCB: // NOTE_PAID_INTO_STORE_AT_POWER_UP
					{
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							// The first attempt reads a single 4-byte value plus 3 currency bytes
							// through a copy of j. If that read runs past the array, j is still
							// unchanged, and the catch retries the bytes as the counted
							// multi-currency layout. Three zero currency bytes print as an empty
							// currency.
							byte i = j;
							i++;
							int channel = packetData[startLoop + i];

							channel += packetData[startLoop + i + 1] << 8;
							channel += packetData[startLoop + i + 2] << 16;
							channel += packetData[startLoop + i + 3] << 24;

							if ((packetData[startLoop + i + 4] == 0) && (packetData[startLoop + i + 5] == 0) && (packetData[startLoop + i + 6] == 0))
							{
								currency = "";
							}
							else
							{
								currency = Encoding.UTF8.GetString(packetData, (startLoop + i + 4), 3);
							}

							stringBuilder.Append(" " + channel.ToString() + " " + currency);
							j = i;
							j += 6;
						}
						catch
						{
							try
							{
								j++;
								noOfCurrencies = packetData[startLoop + j];
								for (c = 0; c < noOfCurrencies; c++)
								{
									j++;
									int channel = packetData[startLoop + j];

									channel += packetData[startLoop + j + 1] << 8;
									channel += packetData[startLoop + j + 2] << 16;
									channel += packetData[startLoop + j + 3] << 24;

									currency = Encoding.UTF8.GetString(packetData, (startLoop + j + 4), 3);

									stringBuilder.Append(" " + channel.ToString() + " " + currency);
									j += 6;
								}
							}
							catch (Exception e)
							{
								stringBuilder.Append($" {eventName} Error: {e.ToString()}");
							}
						}
					}
					break;

					case 0xCE: // NOTE_HELD_IN_BEZEL
					case 0xDF: // COIN_CREDIT
						// A single 4-byte little-endian value followed by 3 currency bytes, 7
						// bytes in all.
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							j++;
							int channel = packetData[startLoop + j];

							channel += packetData[startLoop + j + 1] << 8;
							channel += packetData[startLoop + j + 2] << 16;
							channel += packetData[startLoop + j + 3] << 24;

							currency = Encoding.UTF8.GetString(packetData, (startLoop + (j + 4)), 3);

							stringBuilder.Append(" " + channel.ToString() + " " + currency);
							j += 6;
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}
						break;

					case 0xDC: // INCOMPLETE_PAYOUT
					case 0xDD: // INCOMPLETE_FLOAT
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							j++;
							noOfCurrencies = packetData[startLoop + j];
							c = 0;
							// Each entry is an actual value (4 bytes), a requested value (4 bytes)
							// and 3 currency bytes, 11 in all, which matches j++ plus j+=10. Only
							// the wording differs between the payout and float events.
							if (responseByte == 0xDC) // INCOMPLETE_PAYOUT
							{
								payinPayout = "";
								type = "out of";
							}
							else if (responseByte == 0xDD) // INCOMPLETE_FLOAT
							{
								payinPayout = "value floated:";
								type = "value requested to remain in validator:";
							}
							for (; c < noOfCurrencies; c++)
							{
								j++;
								int actual_value = packetData[startLoop + j];

								actual_value += packetData[startLoop + j + 1] << 8;
								actual_value += packetData[startLoop + j + 2] << 16;
								actual_value += packetData[startLoop + j + 3] << 24;

								int requested_value = packetData[startLoop + j + 4];

								requested_value += packetData[startLoop + j + 5] << 8;
								requested_value += packetData[startLoop + j + 6] << 16;
								requested_value += packetData[startLoop + j + 7] << 24;

								currency = Encoding.UTF8.GetString(packetData, (startLoop + j + 8), 3);

								stringBuilder.Append($" {payinPayout} {actual_value} {currency} {type} {requested_value} {currency}");
								j += 10;
							}
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}
						break;

					case 0xE1: // NOTE_CLEARED_FROM_FRONT
					case 0xE2: // NOTE_CLEARED_TO_CASHBOX
					case 0xEE: // CREDIT_NOTE
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							// The form is chosen by total reply length. Above 8 bytes the payload
							// is 3 currency bytes then a 4-byte value. Otherwise it is a single
							// channel byte.
							if (packetDataLength > 8)
							{
								j++;
								currency = Encoding.UTF8.GetString(packetData, (startLoop + j), 3);

								int channel = packetData[startLoop + j + 3];

								channel += packetData[startLoop + j + 4] << 8;
								channel += packetData[startLoop + j + 5] << 16;
								channel += packetData[startLoop + j + 6] << 24;

								stringBuilder.Append(" " + channel.ToString() + " " + currency);
								j += 6;
							}
							else
							{
								j++;
								int channel = packetData[startLoop + j];

								stringBuilder.Append($" Channel: {channel}");
							}
						}
						catch (Exception e)
						{
							stringBuilder.Append($" {eventName} Error: {e.ToString()}");
						}
						break;

					case 0xEF: // READ_NOTE
					{
						eventName = $"{(EventName)responseByte}";
						stringBuilder.Append(eventName);

						try
						{
							// Uses the same long or short choice as above. In the short form a
							// non-zero channel byte prints ESCROW. A read error here is ignored
							// without adding any text.
							if (packetDataLength > 8)
							{
								j++;
								currency = Encoding.UTF8.GetString(packetData, (startLoop + j), 3);

								int channel = packetData[startLoop + j + 3];
								channel += packetData[startLoop + j + 4] << 8;
								channel += packetData[startLoop + j + 5] << 16;
								channel += packetData[startLoop + j + 6] << 24;

								stringBuilder.Append(" " + channel.ToString() + " " + currency);
								j += 6;
							}
							else
							{
								j++;
								if (packetData[startLoop + j] > 0)
								{
									stringBuilder.Append(" - ESCROW");
								}
							}
						}
						catch (Exception)
						{
						}

					} break;
					default:
					{
						unhandledResult = true;
						stringBuilder.Append($"UNHANDLED EVENT BYTE: 0x{responseByte:X2} ");
					} break;
				}
				stringBuilder.Append(" | ");
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Clears the counter and the stored lengths so that the next exchange cannot be taken as a
		/// repeat of an older one.
		/// </summary>
		private void IdenticalPacketCountReset()
		{
			identicalPacketCount = 0;
			lastPackets[1].packetCopyLengthCmd = 0;
			lastPackets[1].packetCopyLengthResponse = 0;
			packetCopyLengthCmdPrevious = 0;
			packetCopyLengthResponsePrevious = 0;
		}

		/// <summary>
		/// Writes any pending summary of repeated exchanges, then clears it. Example: with
		/// identicalPacketCount 5 it writes "above data repeat 2x", then the slot 1 pair, then the
		/// slot 0 pair. Every error path calls this before its own log line so that the summary
		/// stays in order.
		/// </summary>
		private void IdenticalPacketsLogLast()
		{
			if (identicalPacketCount > 3)
			{
				AddToLogFileNoTimeStamp("\r\n     ..above data repeat " + (identicalPacketCount - 3).ToString() + "x\r\n");
			}
			if (identicalPacketCount > 2)
			{
				AddToLogFileNoTimeStamp(CreatePacketLog(lastPackets[1].timeStampTx, true, lastPackets[1].packetCopyCmd, lastPackets[1].packetCopyLengthCmd, lastPackets[1].encryptedTx, 0));
				AddToLogFileNoTimeStamp(CreatePacketLog(lastPackets[1].timeStampRx, false, lastPackets[1].packetCopyResponse, lastPackets[1].packetCopyLengthResponse, lastPackets[1].encryptedRx, 0));
			}
			if (identicalPacketCount > 1)
			{
				AddToLogFileNoTimeStamp(CreatePacketLog(lastPackets[0].timeStampTx, true, lastPackets[0].packetCopyCmd, lastPackets[0].packetCopyLengthCmd, lastPackets[0].encryptedTx, 0));
				AddToLogFileNoTimeStamp(CreatePacketLog(lastPackets[0].timeStampRx, true, lastPackets[0].packetCopyResponse, lastPackets[0].packetCopyLengthResponse, lastPackets[0].encryptedRx, 0));
			}
			IdenticalPacketCountReset();
			if (interimTxPacketLog != null)
			{
				AddToLogFileNoTimeStamp(interimTxPacketLog);
				interimTxPacketLog = null;
			}
		}

		/// <summary>
		/// Short log line containing the timestamp, port name, the address of the last sent frame,
		/// an arrow, the bytes as hex pairs separated by dashes, and a description. A retry is
		/// shown 1-based from the second attempt only, so retry 1 prints [2].
		/// </summary>
		private string CreatePacketLog(DateTime timeStamp, bool dirTx, byte[] packetData, UInt16 packetDataLength, bool encrypted, byte retry)
		{
			string packetDescription = "";

			string packetLog = "\n" + log.GetTimeStamp(timeStamp);
			packetLog += " Port:" + comPort?.PortName + " ";
			packetLog += $"Address:{ssp_data.SSPAddress} ";
			packetLog += dirTx ? "=> " : "<= ";

			packetLog += BitConverter.ToString(packetData, 0, packetDataLength);
			if (encrypted)
			{
				packetLog += " (Encrypted) ";
			}

			if (dirTx)
			{
				packetDescription = convertCommandByteToString(packetData[0]);
			}
			else
			{
				packetDescription = convertCommandResponseToString(packetData[0]);
				packetDescription += " | " + convertResponseDataToString(packetData, packetDataLength);
			}

			packetLog += " |  " + packetDescription;

			if (retry > 0)
			{
				packetLog += $" [{retry + 1}]";
			}

			return packetLog;
		}

		// Adds raw and unencrypted packet info
		private string CreatePacketLog(DateTime timeStamp, bool dirTx, byte[] packetData, UInt16 packetDataLength, byte[] rawData, UInt16 rawDataLength, bool encrypted, byte retry, byte[] unencryptedRawData, UInt16 unencryptedRawDataLength)
		{
			string packetDescription = "";

			// When raw logging is off, only the plain data is logged in the short form.
			if (!SSPlogRawPackets)
			{
				return CreatePacketLog(timeStamp, dirTx, packetData, packetDataLength, encrypted, retry);
			}

			// Produces two lines sharing one timestamp and description. The first is the frame as
			// sent or received, and the second is the frame built before encryption or after
			// decryption.
			string aDateTimeStr = log.GetTimeStamp(timeStamp);

			// encrypted
			string packetLog = "\n" + aDateTimeStr;

			packetLog += " Port:" + comPort?.PortName + " ";
			packetLog += $"Address:{ssp_data.SSPAddress} ";
			string dir = dirTx ? "=> " : "<= ";
			packetLog += dir;

			packetLog += BitConverter.ToString(rawData, 0, rawDataLength);

			packetLog += " | Encrypted | ";

			if (dirTx)
			{
				packetDescription = convertCommandByteToString(packetData[0]);
			}
			else
			{
				packetDescription = convertCommandResponseToString(packetData[0]);
				packetDescription += " | " + convertResponseDataToString(packetData, packetDataLength);
			}

			packetLog += packetDescription + "\n";

			// unencrypted
			packetLog += aDateTimeStr;

			packetLog += " Port:" + comPort?.PortName + " ";
			packetLog += $"Address:{ssp_data.SSPAddress} {dir}";

			packetLog += BitConverter.ToString(unencryptedRawData, 0, unencryptedRawDataLength);

			packetLog += " | Unencrypted | ";

			packetLog += packetDescription;

			if (retry > 0)
			{
				packetLog += $" [{retry + 1}]";
			}

			return packetLog;
		}

		#endregion

		#region Key Exchange

		/// <summary>
		/// Runs SYNC, then SET_GENERATOR, SET_MODULUS and REQUEST_KEY_EXCHANGE with encryption off.
		/// Each step must give REPLY_OK and a first response byte of SSP_RESPONSE_OK, or the method
		/// returns false with the key unchanged. The three values are sent as 8 bytes in machine
		/// byte order after the command byte, making 9-byte commands.
		/// </summary>
		internal bool NegotiateKeys(SSPDevice sspDev)
		{
			InitiateHostKeys(sspDev);

			// Sync
			sspDev.CommandData[0] = SSP_CMD_SYNC;
			sspDev.CommandDataLength = 1;
			sspDev.EncryptionStatus = false;
			if ((sspDev.SendCommand(false) != SendCommandResult.REPLY_OK) || (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
			{
				return false;
			}

			// Timeout and RetryLevel are changed after SYNC and are left at 1000 ms and 3 retries
			// for the device afterwards.
			sspDev.Timeout = 1000;
			sspDev.RetryLevel = 3;

			// Generator
			sspDev.CommandData[0] = SSP_CMD_SET_GENERATOR;
			sspDev.CommandDataLength = 9;
			BitConverter.GetBytes(sspDev.Keys.Generator).CopyTo(sspDev.CommandData, 1);
			if ((sspDev.SendCommand(false) != SendCommandResult.REPLY_OK) || (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
			{
				return false;
			}

			// Modulus
			sspDev.CommandData[0] = SSP_CMD_SET_MODULUS;
			sspDev.CommandDataLength = 9;
			BitConverter.GetBytes(sspDev.Keys.Modulus).CopyTo(sspDev.CommandData, 1);
			if ((sspDev.SendCommand(false) != SendCommandResult.REPLY_OK) || (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
			{
				return false;
			}

			// Key exchange
			sspDev.CommandData[0] = SSP_CMD_REQUEST_KEY_EXCHANGE;
			sspDev.CommandDataLength = 9;
			BitConverter.GetBytes(sspDev.Keys.HostInter).CopyTo(sspDev.CommandData, 1);
			if ((sspDev.SendCommand(false) != SendCommandResult.REPLY_OK) || (sspDev.ResponseData[0] != SSP_RESPONSE_OK))
			{
				return false;
			}

			// Response bytes 1 to 8 hold the device's intermediate value, read in machine byte
			// order.
			sspDev.Keys.SlaveInterKey = BitConverter.ToUInt64(sspDev.ResponseData, 1);

			CreateHostEncryptionKey(sspDev);

			// Force the encryptor to be re-created with the new key
			sspDev.aesEncryptor = null;
			sspDev.aesDecryptor = null;
			return true;
		}

		/// <summary>
		/// Diffie-Hellman style setup. Two primes are drawn and ordered so the generator is the
		/// smaller. HostInter is generator^HostRandom mod modulus. encPktCount restarts at 0 with
		/// each negotiation.
		/// </summary>
		private void InitiateHostKeys(SSPDevice sspDev)
		{
			sspDev.Keys.Generator = rand.GeneratePrime(sspDev.keyExchangeLimit32bit);
			sspDev.Keys.Modulus = rand.GeneratePrime(sspDev.keyExchangeLimit32bit);

			// The generator must be the smaller of the two
			if (sspDev.Keys.Generator > sspDev.Keys.Modulus)
			{
				UInt64 swap = sspDev.Keys.Generator;
				sspDev.Keys.Generator = sspDev.Keys.Modulus;
				sspDev.Keys.Modulus = swap;
			}

			sspDev.Keys.HostRandom = rand.GenerateRandomNumber();
			sspDev.Keys.HostInter = rand.XpowYmodN(sspDev.Keys.Generator, sspDev.Keys.HostRandom, sspDev.Keys.Modulus);
			sspDev.encPktCount = 0;
		}

		/// <summary>
		/// The shared value SlaveInterKey^HostRandom mod Modulus becomes VariableKey, the upper
		/// half of the AES key. All intermediate values are then zeroed.
		/// </summary>
		private void CreateHostEncryptionKey(SSPDevice sspDev)
		{
			sspDev.Key.VariableKey = rand.XpowYmodN(sspDev.Keys.SlaveInterKey, sspDev.Keys.HostRandom, sspDev.Keys.Modulus);

			// Clear the intermediate values
			sspDev.Keys.Generator = 0;
			sspDev.Keys.Modulus = 0;
			sspDev.Keys.HostInter = 0;
			sspDev.Keys.HostRandom = 0;
			sspDev.Keys.SlaveInterKey = 0;
		}

		#endregion

		#region Port Handling

		// Calculates the 16-bit CRC for the given SSP packet
		private ushort CalculateCrc16(uint length, uint offset, ref byte[] data)
		{
			// Bitwise CRC with no lookup table. Each byte is XORed into the high byte, then
			// shifted 8 times, XORing in the polynomial whenever the top bit was set. Callers pass
			// a length that excludes the two CRC bytes being checked or written.
			uint i, j;
			ushort uCrc = CRC_SSP_SEED;

			for (i = 0; i < length; i++)
			{
				uCrc ^= (ushort)(data[i + offset] << 8);
				for (j = 0; j < 8; j++)
				{
					if ((uCrc & 0x8000) != 0)
					{
						uCrc = (ushort)((uCrc << 1) ^ CRC_SSP_POLY);
					}
					else
					{
						uCrc <<= 1;
					}

				}
			}
			return uCrc;
		}

		private bool WritePort()
		{
			// A null or closed port returns false without a log line. A thrown write is logged
			// before returning false.
			if (comPort != null && comPort.IsOpen)
			{
				try
				{
					comPort.Write(ssp_data.txData, 0, ssp_data.txBufferLength);
				}
				catch (Exception e)
				{
					IdenticalPacketsLogLast();
					AddToLogFile($"ComPort write Failed - {e.Message.Replace("\n","").Replace("\r","")}");
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps exactly one BeginRead pending. Its callback handles the bytes and always re-arms
		/// in finally, so the loop lasts until the port is closed. Bytes read while receivingReply
		/// is false are dropped.
		/// </summary>
		private void ComPortReadAsync()
		{
			if (comPort.IsOpen)
			{
				try
				{
					comPort.BaseStream.BeginRead(portRxBuffer, 0, portRxBuffer.Length, new AsyncCallback((ar) => 
					{ 
						try
						{
							if (comPort.IsOpen)
							{
								if (this.comPort.BaseStream.ReadTimeout != PORT_READ_TIMEOUT)
								{
									this.comPort.ReadTimeout = PORT_READ_TIMEOUT;
								}
								int numberOfBytesRead = comPort.BaseStream.EndRead(ar);

								if (receivingReply)
								{
									// In a non-packet firmware download, a reply is a single byte
									// taken as downloadChecksum, and it ends the wait with no
									// frame parsing.
									if (firmwareDownloadInProgress && (!packetDownload))
									{
										if (numberOfBytesRead > 0)
										{
											downloadChecksum = portRxBuffer[0];

											AddToLogFile($"downloadChecksum = {downloadChecksum:X}");

											receivingReply = false;
											replyReceivedEvent.Set();
										}

									}
									else
									{
										// Once set, the error flag clears on the next callback
										// that returns bytes.
										if (comPortReadError)
										{
											if (numberOfBytesRead > 0)
											{
												comPortReadError = false;
											}
											else
											{
												comPortReadError = true;
											}
										}

										for (int i = 0; i < numberOfBytesRead; i++)
										{
											SSPDataByteReceived(portRxBuffer[i]);
										}
									}
								}
							}
						}
						catch(InvalidOperationException) 
						{
							IdenticalPacketsLogLast();
							AddToLogFile($"ComPort read Failed - InvalidOperationException");	
							comPortReadError = true;
						}
						catch(Exception e)
						{
							IdenticalPacketsLogLast();
							AddToLogFile($"ComPort read Failed - {e.Message.Replace("\n","").Replace("\r","")}");	
							comPortReadError = true;
						}
						finally
						{
							ComPortReadAsync();
						}
					}), null); 
				}
				catch(Exception e)
				{
					IdenticalPacketsLogLast();
					AddToLogFile($"ComPort read Failed (BeginRead) - {e.Message.Replace("\n","").Replace("\r","")}");
					// Retried once: a BeginRead that fails again leaves reading stopped, with
					// comPortReadError set, until the port is opened again
					bool retry = !comPortReadError;
					comPortReadError = true;
					if (retry)
					{
						ComPortReadAsync();
					}
				}
			}	
		}

		/// <summary>
		/// Receive state machine, fed one byte at a time. It waits for STX at position 0. A doubled
		/// STX stores a single 0x7F, while STX followed by another byte restarts the frame with
		/// that byte as the address. At position 3 the expected length becomes len+5. Example: 7F
		/// 80 01 F0 crc crc completes at rxPtr 6.
		/// </summary>
		private void SSPDataByteReceived(byte RxChar)
		{
			// Restarts collection once 510 bytes are held, so that the write index stays inside
			// rxData.
			if (ssp_data.rxPtr >= 510)
			{
				ssp_data.rxPtr = 0;
			}

			if (ssp_data.rxPtr == 0)
			{
				if (RxChar != SSP_STX)
				{
					// do nothing, not start of packet
					return;
				}
			
				ssp_data.rxData[ssp_data.rxPtr++] = RxChar;
				return;
			}

			if (ssp_data.CheckStuff == 1)
			{
				// last byte was a SSP_STX
				if (RxChar != SSP_STX)
				{
					ssp_data.rxData[0] = SSP_STX;
					ssp_data.rxData[1] = RxChar;
					ssp_data.rxPtr = 0x02;
				}
				else
				{
					ssp_data.rxData[ssp_data.rxPtr++] = RxChar;
					if (ssp_data.rxPtr == 0x03)
					{
						ssp_data.rxBufferLength = (byte)(ssp_data.rxData[2] + 5);
					}
				}
				ssp_data.CheckStuff = 0;
			}
			
			else if (RxChar == SSP_STX)
			{
				// just received a SSP_STX byte
				ssp_data.CheckStuff = 1;
			}
			else
			{
				ssp_data.rxData[ssp_data.rxPtr++] = RxChar;
				if (ssp_data.rxPtr == 0x03)
				{
					ssp_data.rxBufferLength = (byte)(ssp_data.rxData[2] + 5);
				}
			}

			if (ssp_data.rxPtr == ssp_data.rxBufferLength)
			{
				// A complete frame with the wrong address or a bad CRC is dropped without any
				// signal, so SendCommand only sees it as a timeout.
				if ((ssp_data.rxData[1] & 0x7F) == ssp_data.SSPAddress)
				{
					UInt16 crc = CalculateCrc16((byte)(ssp_data.rxBufferLength - 3), 1, ref ssp_data.rxData);
					if ((((byte)(crc & 0xFF) == ssp_data.rxData[ssp_data.rxBufferLength - 2])) &&
						(((byte)((crc >> 8) & 0xFF) == ssp_data.rxData[ssp_data.rxBufferLength - 1])))
					{
						receivingReply = false;
						replyReceivedEvent.Set();
				   }
				}
				ssp_data.rxPtr = 0; // clear rx packet reading
				ssp_data.CheckStuff = 0;
			}

		}

		#endregion

		/// <summary>
		/// Public log entry point. It writes any pending repeat summary first so that the caller's
		/// line follows it, and it ignores write errors.
		/// </summary>
		public void LogWrite(String str)
		{
			lock(lockLog)
			{
				IdenticalPacketsLogLast();
				try
				{
					log.Write(str);
					log.Flush();
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// A thread safe way of writing to the log file.
		/// </summary>
		/// <param name="str">The string to write to file.</param>
		private void AddToLogFile(String str)
		{
			lock(lockLog) 
			{
				try
				{
					log.Write(str);
					log.Flush();
				}
				catch(Exception)
				{
				}
			}
		}

		/// <summary>
		/// Used for packet lines, which already start with their own timestamp from
		/// CreatePacketLog.
		/// </summary>
		private void AddToLogFileNoTimeStamp(String str)
		{
			lock(lockLog) 
			{
				try
				{
					log.WriteNoTimeStamp(str);
					log.Flush();
				}
				catch(Exception)
				{
				}
			}
		}


		#region Firmware download

		/// <summary>
		/// Validates the file header, then starts Download.DownloadThread on a background thread
		/// and returns true at once. Progress and outcome are reported through
		/// sspDev.DownloadStatus and the handlers. It refuses when a download is already running or
		/// the port is already open.
		/// </summary>
		public bool DownloadFirmware(String portName, SSPDevice sspDev, String downloadFile, bool ignoreDownloadFileChecksum, bool enablePacketDownload = true, int baudRate = 115200, DownloadStateEventHandler stateEventHandler = null, DownloadBlockEventHandler blockEventHandler = null)
		{
			bool encFile = false;

			Console.WriteLine($"Starting negotiations with device - COM Port : {portName}, Download File : {downloadFile} ........");

			AddToLogFile("Download firmware file - " + ((packetDownload) ? "packet - " : "") + ((encFile) ? "encrypted - " : "") + downloadFile);

			byte[] file;
			uint downloadLength;
			uint RAMfileLength;
			UInt16 RAMblocksize;
			UInt16 downloadBlocksize;


			lock (lockSSP)
			{
				if (firmwareDownloadInProgress)
				{
					AddToLogFile($"Fail: firmware download in progress");
					return false;
				}

				if (this.IsOpen)
				{
					AddToLogFile($"Fail: COM port already open");
					return false;
				}

				sspDev.DownloadStatus = new DownloadStatus();

				if ((portName == null) || (sspDev == null) || (downloadFile == null))
				{
					AddToLogFile($"Fail: null parameter(s)");
					sspDev.DownloadStatus.State = DownloadState.FILE_IO_ERROR;
					return false;
				}

				try
				{
					file = System.IO.File.ReadAllBytes(downloadFile);
				}
				catch (Exception)
				{
					AddToLogFile($"Fail: file access error");
					sspDev.DownloadStatus.State = DownloadState.FILE_IO_ERROR;
					return false;
				}

				// A valid file is at least 128 bytes long, the size of its header, and begins with
				// three fixed signature bytes.
				if ((file.Length < 128) ||
					(file[0] != 'I') ||
					(file[1] != 'T') ||
					(file[2] != 'L'))
				{
					AddToLogFile($"Fail: not a valid MELMELIN file");
					sspDev.DownloadStatus.State = DownloadState.NOT_MELMELIN_FILE;
					return false;
				}

				UInt16 uCalcChecksum;
				UInt16 uFileChecksum;

				if (ignoreDownloadFileChecksum == false)
				{
					// The CRC covers everything after the 128-byte header and is compared with
					// header bytes 27 and 28, low byte first.
					uCalcChecksum = CalculateCrc16((uint)(file.Length - 128), 128, ref file);
					uFileChecksum = (UInt16)(file[27] + (file[28] << 8));
					if (uCalcChecksum != uFileChecksum)
					{
						AddToLogFile($"Fail: file checksum error");
						sspDev.DownloadStatus.State = DownloadState.NOT_MELMELIN_FILE;
						return false;
					}
				}

				// decode length and block sizes
				RAMfileLength = 0;
				downloadLength = 0;
				// Block size is big-endian in bytes 62 and 63, with 0 meaning 4096. The RAM part
				// and download part lengths are big-endian in bytes 7 to 10 and 17 to 20.
				downloadBlocksize = (UInt16)((file[62] << 8) + file[63]);
				RAMblocksize = 4096;
				if (downloadBlocksize == 0)
				{
					downloadBlocksize = 4096; // default
				}

				int i;
				for (i = 0; i < 4; i++)
				{
					RAMfileLength += (UInt32)file[i + 7] << (8 * (3 - i));
				}
				for (i = 0; i < 4; i++)
				{
					downloadLength += (UInt32)file[i + 17] << (8 * (3 - i));
				}

				if ((128 + RAMfileLength + downloadLength) > file.Length)
				{
					AddToLogFile($"Fail: not a valid MELMELIN file");
					sspDev.DownloadStatus.State = DownloadState.NOT_MELMELIN_FILE;
					return false;
				}

				// The RAM block count rounds up. Example: 10000 bytes in 4096-byte blocks gives 3
				// blocks. The download part must divide exactly, so 8192 gives 2 blocks and 8200
				// is rejected.
				sspDev.DownloadStatus.TotalRamBlocks = RAMfileLength / RAMblocksize;
				if ((RAMfileLength % RAMblocksize) > 0)
				{
					sspDev.DownloadStatus.TotalRamBlocks += 1;
				}

				sspDev.DownloadStatus.TotalDownloadBlocks = downloadLength / downloadBlocksize;
				if ((downloadLength % downloadBlocksize) > 0)
				{
					AddToLogFile($"Fail: not a valid MELMELIN file");
					sspDev.DownloadStatus.State = DownloadState.NOT_MELMELIN_FILE;
					return false;
				}
				AddToLogFile("RAMfileLength = " + RAMfileLength);
				AddToLogFile("downloadLength = " + downloadLength);
				AddToLogFile("TotalRamBlocks = " + sspDev.DownloadStatus.TotalRamBlocks);
				AddToLogFile("TotalDownloadBlocks = " + sspDev.DownloadStatus.TotalDownloadBlocks);

				sspDev.DownloadStatus.State = DownloadState.READY_FOR_DOWNLOAD;

				// Both flags are set before the thread starts. From then on, public Open, Close
				// and SendCommand calls are refused until the download code clears the flag.
				packetDownload = true;

				firmwareDownloadInProgress = true;

				Download aDownload = new Download(portName, this, sspDev, file, enablePacketDownload, encFile, baudRate, stateEventHandler, blockEventHandler);

				Thread thd = new Thread(aDownload.DownloadThread)
				{
					Name = "DownloadThread",
					IsBackground = true
				};

				thd.Start();                    
			}

			return true;
		}

		/// <summary>
		/// Compares the first length bytes of both arrays. A length of 0 returns true.
		/// </summary>
		private static bool ByteArrayCompare(byte[] first, byte[] second, ushort length)
		{
			for (int i = 0; i < length; i++)
			{
				if (first[i] != second[i])
				{
					return false;
				}
			}
			return true;
		}
		#endregion

		/// <summary>
		/// Event names used when logging poll replies. Each event byte handled in
		/// convertResponseDataToString has a member here, so casting the byte prints its name.
		/// </summary>
		private enum EventName
		{
			PROCESS_EVENT = 0x11,
			PROCESS_EVENT_END = 0x12,
			SMART_CURRENCY_STATUS = 0x6F,
			REPLENISHING = 0x70,
			REPLENISHED = 0x71,
			REPLENISH_STORED = 0x72,
			REPLENISHMENT_CASSETTE_TRAY_FULL = 0x73,
			REPLENISH_NOTE_SENT_TO_RC_TRAY = 0x74,
			REPLENISHMENT_CASSETTE_REMOVED = 0x75,
			REPLENISHMENT_CASSETTE_REPLACED = 0x76,

			CALIBRATION_FAILED = 0x83,

			PURGING = 0x8C,
			PURGED = 0x8D,

			TEBS_CASHBOX_OUT_OF_SERVICE = 0x90,
			TEBS_CASHBOX_TAMPER = 0x91,
			TEBS_CASHBOX_IN_SERVICE = 0x92,
			TEBS_CASHBOX_UNLOCK_ENABLED = 0x93,

			LIFTER_EVENT = 0x9B,

			JAM_RECOVERY = 0xB0,
			ERROR_DURING_PAYOUT = 0xB1,
			SMART_EMPTYING = 0xB3,
			SMART_EMPTIED = 0xB4,
			CHANNEL_DISABLE = 0xB5,
			INITIALISING = 0xB6,
			COIN_MECH_ERROR = 0xB7,
			ATTACHED_COIN_MECH_DISABLED = 0xBD,
			ATTACHED_COIN_MECH_ENABLED = 0xBE,
			VALUE_ADDED = 0xBF,
			PAY_IN_ACTIVE = 0xC1,
			MAINTENANCE_REQUIRED = 0xC0,
			EMPTYING = 0xC2,
			EMPTIED = 0xC3,
			COIN_MECH_JAMMED = 0xC4,
			COIN_MECH_RETURN_PRESSED = 0xC5,
			PAYOUT_OUT_OF_SERVICE = 0xC6,

			NOTE_FLOAT_REMOVED = 0xC7,
			NOTE_FLOAT_ATTACHED = 0xC8,
			NOTE_TRANSFERED_TO_STACKER = 0xC9,
			NOTE_TRANSFERED_TO_STACKER_AT_POWER_UP = 0xCA,
			NOTE_PAID_INTO_STORE_AT_POWER_UP = 0xCB,
			NOTE_STACKING = 0xCC,
			NOTE_DISPENSED_AT_POWER_UP = 0xCD,
			NOTE_HELD_IN_BEZEL = 0xCE,
			DEVICE_FULL = 0xCF,

			BAR_CODE_TICKET_ACKNOWLEDGE = 0xD1,
			DISPENSED = 0xD2,
			JAMMED = 0xD5,
			HALTED = 0xD6,
			FLOATING = 0xD7,
			FLOATED = 0xD8,
			TIME_OUT = 0xD9,
			DISPENSING = 0xDA,
			NOTE_STORED_IN_PAYOUT = 0xDB,
			INCOMPLETE_PAYOUT = 0xDC,
			INCOMPLETE_FLOAT = 0xDD,
			CASHBOX_PAID = 0xDE,
			COIN_CREDIT = 0xDF,
			NOTE_PATH_OPEN = 0xE0,
			NOTE_CLEARED_FROM_FRONT = 0xE1,
			NOTE_CLEARED_TO_CASHBOX = 0xE2,
			CASHBOX_REMOVED = 0xE3,
			CASHBOX_REPLACED = 0xE4,
			BAR_CODE_TICKET_VALIDATED = 0xE5,
			FRAUD_ATTEMPT = 0xE6,
			STACKER_FULL = 0xE7,
			DISABLED = 0xE8,
			UNSAFE_NOTE_JAM = 0xE9,
			SAFE_NOTE_JAM = 0xEA,
			NOTE_STACKED = 0xEB,
			NOTE_REJECTED = 0xEC,
			NOTE_REJECTING = 0xED,
			CREDIT_NOTE = 0xEE,
			READ_NOTE = 0xEF,
			RESET = 0xF1
		}
	}
}
