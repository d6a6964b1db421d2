using System;
using System.Security.Cryptography;

namespace MELMELIN.Comms
{
	/// <summary>
	/// Wrapper class for storing a pair of encryption keys between SSP device and host.
	/// </summary>
	public class SSP_FULL_KEY
	{
		/// <summary>The fixed encryption key</summary>
		public UInt64 FixedKey;
		/// <summary>The variable key (sometimes referred to as "diffie hellman" decryption key).</summary>
		public UInt64 VariableKey;
	}

	/// <summary>
	/// The various responses to the CommandSend() method.
	/// </summary>
	public enum SendCommandResult
	{ 
		/// <summary>Device replied</summary>
		REPLY_OK,
		/// <summary>Device not connected</summary>
		PORT_ERROR,
		/// <summary>Error reported in packet structure</summary>
		PACKET_ERROR,
		/// <summary>Reply timeout occurred</summary>
		TIMEOUT
	}
	
	// This structure contains all the data for the last packet sent and received from the SSP device (for error checking).
	class SSP_TX_RX_PACKET
	{
		/// <summary>
		/// rxPtr indexes the next free position in rxData while a reply is being assembled.
		/// </summary>
		public ushort rxPtr;
		public ushort txBufferLength;
		public ushort rxBufferLength;
		public byte SSPAddress;
		public byte CheckStuff;
		/// <summary>
		/// Buffers are 512 bytes to hold a stuffed packet, which may be longer than its 255-byte
		/// payload.
		/// </summary>
		public byte[] txData = new byte[512];
		public byte[] rxData = new byte[512];
	}

	// Used to copy the Last Packet data in a single operation (copy all the data for simplicity of code)
	class LastPacket
	{
		// Command details (stuffing done)
		internal ushort packetCopyLengthCmd;
		internal byte[] packetCopyCmd = new byte[512];
		
		// Response details (stuffing done)
		internal ushort packetCopyLengthResponse;
		internal byte[] packetCopyResponse = new byte[512];
		
		// TxRaw details (whole packet, raw)
		internal ushort packetCopyLengthTxRaw;
		internal byte[] packetCopyTxRaw = new byte[512];
		
		// RxRaw details (whole packet, Raw)
		internal ushort packetCopyLengthRxRaw;
		internal byte[] packetCopyRxRaw = new byte[512];
		
		// Packet transmission timestamps
		internal DateTime timeStampTx;
		internal DateTime timeStampRx;
		
		// Flags to indicate the use of encryption with these packets
		internal bool encryptedTx;
		internal bool encryptedRx;
	}

	/// <summary>
	/// Class which represents an SSP connected device (essentially the command and response data).
	/// </summary>
	public class SSPDevice
	{
		/// <summary>Array used to store the command data to send. Populate this array with the command data to send (excluding packet sequence, address, data count, crc)
		/// prior to calling the Send.Command method.</summary>
		public byte[] CommandData = new byte[255];
		/// <summary>The length of the command data (excluding packet sequence, address, data count, crc)</summary>
		public byte CommandDataLength;
		/// <summary>Array used to store the response data. You do not need to initialise this, the SSP library will store the reply data from the SSP slave device here</summary>
		public byte[] ResponseData = new byte[255];
		/// <summary>The length of the response data (excluding packet sequence, address, data count, crc)</summary>
		public byte ResponseDataLength;

		/// <summary>
		/// Encrypted packet counter, which must be kept synchronous between host and slave
		/// </summary>
		internal uint encPktCount;

		// SSP packet sequence
		internal byte sspSeq;

		/// <summary>
		/// The key pair which are rotated after each encrypted packet is exchanged and validated
		/// </summary>
		internal SSP_FULL_KEY Key;
		
		/// <summary>
		/// The previous key pair is kept alongside Key, which rotates after each encrypted
		/// exchange.
		/// </summary>
		internal SSP_FULL_KEY lastKey;
		
		/// <summary>
		/// Used to encrypt (AES) the outgoting packet. Note this may also calcualte the appropriate IV and KeyPair to be applied to the encryptor during the encryption transform
		/// operation.
		/// </summary>
		internal ICryptoTransform aesEncryptor;

		/// <summary>
		/// Used to decrypt (AES) the incoming packet. Note this may also calculate and apply the appropriate IV and key pair to the decryptor during the decryption transform
		/// operation.
		/// </summary>
		internal ICryptoTransform aesDecryptor;
		
		/// <summary>
		/// The SSP slave device serial address, which is by default 0
		/// </summary>
		public byte SSPAddress {get; set;}
		
		/// <summary>
		/// Specifies how many times to retry the command following a packet or timeout error. 3 by default
		/// </summary>
		public byte RetryLevel {get; set;}

		/// <summary>
		/// Specifies the timeout (in milliseconds) to wait for a response from the SSP slave device before giving up, and reporting a timeout error. Default is 1 second.
		/// </summary>
		public uint Timeout {get; set;}

		/// <summary>
		/// Does this device have encrypted comms active (where true, SSP packets are encrypted over a serial connection)
		/// </summary>
		public bool EncryptionStatus {get; set;}

		/// <summary>
		/// Records the result of the last SendCommand() operation (used for internal retry of commands)
		/// </summary>
		public SendCommandResult ResponseStatus {get; internal set;}

		/// <summary>
		/// Representation of the firmware update status
		/// </summary>
		public DownloadStatus DownloadStatus;
		
		/// <summary>
		/// Used to determine if the last packet request was a valid encrypted request and response (only active when encryptionStatus is true). SendCommand() does most of the work, but if using more advanced
		/// features e.g a custom retry loop, you can use this to determine if the packet was encrypted successfully (true) or there was an error with the encryption/decryption (false) during 
		/// the exchange.
		/// </summary>
		public bool PacketDecrypted {get; internal set;}

		internal SSP_KEYS Keys;
		internal bool keyExchangeLimit32bit;

		// Reference to the parent ssp object (required for send command)
		internal SSP ssp;
		
		// Constructor
		/// <summary>
		///  Initialise SSPDevice Class
		/// </summary>
		public SSPDevice() {
			// Defaults
			Key = new SSP_FULL_KEY();
			Timeout = 1000;
			SSPAddress = 0;
			RetryLevel = 3;
			EncryptionStatus = false;

			// SSP Default Key
			Key.FixedKey = 0x0123456701234567;	// Host must match it's fixed key with this value
			
			// Diffie Hellman Specific
			this.Keys = new SSP_KEYS();
			// By default GENERATOR and MODULUS go out at full width; units with little processing
			// power need SetKeyExchangeLimit32bit(true).
			this.keyExchangeLimit32bit = false;

			// Init firmware download status
			this.DownloadStatus = new DownloadStatus();
		}

		/// <summary>
		/// Function that sends the command in the device's CommandData array, waits for a response and copies the response into the device's ResponseData array.
		///  Standard timeout and retry methods are used, where the timing out fields (e.g Timeout, RetryLevel) are accessible in the SSP Device.
		/// </summary>
		/// <returns>A value from the SendCommandResult enum type</returns>
		public SendCommandResult SendCommand() {
			// The public overload always checks for a download in progress; only the download
			// itself uses the internal overload with false.
			return ssp.SendCommand(this, true);
		}

		/// <summary>
		/// Passing false lets the download thread send commands while firmwareDownloadInProgress is
		/// set.
		/// </summary>
		internal SendCommandResult SendCommand(bool checkFirmwareDownloadInProgress) {
			return ssp.SendCommand(this, checkFirmwareDownloadInProgress);
		}

		/// <summary>
		/// To be used only after SendCommand() has been called where a stale response continues to wait on the serial port.
		/// This is available where you need to handle a stale response manually.
		/// </summary>
		/// <returns>A value from the SendCommandResult enum type</returns>
		public SendCommandResult ResendCommand() {
			return ssp.ResendCommand(this, true);
		}
		
		/// <summary>
		/// Update the SSP Device's Encryption key info with the value that was passed (note it will be overwritten again if NegotiateKeys() method is called)
		/// </summary>
		/// <param name="fixedKey">The new fixed encryption key for the link</param>
		public void SetFixedKey(UInt64 fixedKey) {
			this.Key.FixedKey = fixedKey;
		}

		/// <summary>
		/// Set whether encryption key data exchange is restricted to 32 bit GENERATOR and MODULUS values. This is required
		/// for some units with limited processing power. 
		/// </summary>
		/// <param name="set">Set to true to send the GENERATOR and MODULUS as 4 bytes each</param>
		public void SetKeyExchangeLimit32bit(bool set) {
			this.keyExchangeLimit32bit = set;
		}

		/// <summary>
		/// Calls the host library key negotiation (Diffie Hellman) routine, which generates a fixed encryption key (common to all hosts, but can be changed) and a variable encrytion key,
		/// generated per serialport (which would typically imply per SSP device).
		/// </summary>
		/// <returns>True if the negotiation succeeded (both host and device have fixed and variable key), and false if not</returns>
		public bool NegotiateKeys() {
			// Not valid if firmware download is active
			if (ssp.firmwareDownloadInProgress == true) {
				// Negotiation is refused while a download runs, as it would change the key and
				// packet counter the download relies on.
				return false;
			}

			// Backup packet details
			uint timeoutTmp = this.Timeout;
			byte retryLevelTmp = this.RetryLevel;
			SendCommandResult responseStatusTmp = this.ResponseStatus;
			bool packetDecryptedTmp = this.PacketDecrypted;
			bool encryptionStatusTmp = this.EncryptionStatus;
			byte commandDataLengthTmp = this.CommandDataLength;
			// Command and response buffers are saved in full, because negotiation reuses
			// CommandData and ResponseData for its own packets.
			byte[] commandDataTmp = new byte[255];
			byte responseDataLengthTmp = this.ResponseDataLength;
			byte[] responseDataTmp = new byte[255];
			Buffer.BlockCopy(this.CommandData, 0, commandDataTmp, 0, 255);
			Buffer.BlockCopy(this.ResponseData, 0, responseDataTmp, 0, 255);

			// Perform negotiation
			bool result = ssp.NegotiateKeys(this);
			
			// Restore backup packet details
			this.Timeout = timeoutTmp;
			this.RetryLevel = retryLevelTmp;
			this.ResponseStatus = responseStatusTmp;
			this.PacketDecrypted = packetDecryptedTmp;
			// EncryptionStatus goes back to its earlier value, so a successful negotiation does
			// not itself switch encryption on.
			this.EncryptionStatus = encryptionStatusTmp;
			this.CommandDataLength = commandDataLengthTmp;
			this.ResponseDataLength = responseDataLengthTmp;
			Buffer.BlockCopy(commandDataTmp, 0, this.CommandData, 0, 255);
			Buffer.BlockCopy(responseDataTmp, 0, this.ResponseData, 0, 255);

			return result;
		}
	}
	
	// SSP Program Keys Class
	class SSP_KEYS
	{
		/// <summary>
		/// Generator and modulus are shared with the device; HostRandom stays private and HostInter
		/// is the value sent to it.
		/// </summary>
		internal UInt64 Generator;
		internal UInt64 Modulus;
		internal UInt64 HostInter;
		internal UInt64 HostRandom;
		internal UInt64 SlaveInterKey;
	}
}
