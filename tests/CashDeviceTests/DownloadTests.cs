/*
 * Tests the firmware download endpoints with files built in the download header format. MakeFile
 * writes such a file with a correct or broken mark and checksum. Start posts a StartDownload
 * request and returns its status code, and WaitForEnd polls GetDownloadStatus until the state is
 * no longer a running one. The StandIn object listens on a temporary path used as the port, and
 * its Download.Completed count shows how many downloads it finished.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CashDeviceStandIn;
using Xunit;

namespace CashDeviceTests
{
    // Firmware download over HTTP (StartDownload, GetDownloadStatus) to the stand-in
    public class DownloadTests
    {
        private const int BlockSize = 4096;

        private static string TempPath(string name)
        {
            // The GUID suffix gives every call its own temporary path.
            return Path.Combine(Path.GetTempPath(), $"{name}-{Guid.NewGuid():N}");
        }

        // A file in the format DownloadFirmware reads: a 128-byte header with the format's mark at
        // 0, the RAM file length at 7 and the firmware length at 17 (most significant byte
        // first), the CRC-16 of all after the header at 27 (low byte first) and the block size at
        // 62; then the RAM file and the firmware
        private static string MakeFile(int ramLength, int blocks, bool mark = true, bool goodChecksum = true)
        {
            // The file size is the 128-byte header plus the RAM file plus the firmware. For
            // example, MakeFile(300, 2) gives 128 + 300 + 8192 = 8620 bytes.
            byte[] file = new byte[128 + ramLength + blocks * BlockSize];
            // Everything after the header is random, both the RAM file and the firmware.
            Random.Shared.NextBytes(file.AsSpan(128));
            // With mark false, the first three bytes stay zero.
            if (mark)
            {
                file[0] = 0x49;
                file[1] = 0x54;
                file[2] = 0x4C;
            }
            file[6] = 0x5A;
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(7), (uint)ramLength);
            // The firmware length is blocks times 4096, so two blocks give 8192.
            BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(17), (uint)(blocks * BlockSize));
            // CRC-16 with polynomial 0x8005 and start value 0xFFFF, computed most significant bit
            // first over every byte from offset 128 to the end.
            ushort crc = 0xFFFF;
            for (int i = 128; i < file.Length; i++)
            {
                crc ^= (ushort)(file[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
                }
            }
            // The bitwise complement always differs from the true CRC, so the broken checksum can
            // never match by chance.
            BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(27), goodChecksum ? crc : (ushort)~crc);
            BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(62), BlockSize);
            string path = TempPath("firmware");
            File.WriteAllBytes(path, file);
            return path;
        }

        private static async Task<int> Start(object request)
        {
            var reply = await Server.Client.PostAsJsonAsync("/api/Download/StartDownload", request);
            return (int)reply.StatusCode;
        }

        // Reads GetDownloadStatus until the download has ended
        private static async Task<JsonElement> WaitForEnd()
        {
            // These are the states of a download still in progress, and any other state counts as
            // its end.
            string[] running = { "IDLE", "READY_FOR_DOWNLOAD", "RAM_FILE_UPDATE", "WAIT_FOR_RAM_START", "UPDATING" };
            // Polls up to 150 times, 200 ms apart, which allows about 30 seconds.
            for (int i = 0; i < 150; i++)
            {
                var status = await Server.Client.GetFromJsonAsync<JsonElement>("/api/Download/GetDownloadStatus");
                if (Array.IndexOf(running, status.GetProperty("state").GetString()) < 0)
                {
                    return status;
                }
                Thread.Sleep(200);
            }
            throw new Xunit.Sdk.XunitException("download did not end");
        }

        [Fact]
        public async Task DownloadOnPacketAndLegacyPaths()
        {
            string port = TempPath("ssp");
            string file = MakeFile(300, 2);
            using var standIn = new StandIn();
            standIn.Start(port);
            try
            {
                int done = 0;
                // The packet path runs first and the legacy path second, against the same unit, so
                // Completed rises by one with each.
                foreach (bool packet in new[] { true, false })
                {
                    Assert.Equal(200, await Start(new { DownloadFileName = file, ComPort = port, PacketDownload = packet }));
                    JsonElement status = await WaitForEnd();
                    Assert.Equal("COMPLETE", status.GetProperty("state").GetString());
                    Assert.True(status.GetProperty("success").GetBoolean());
                    // Both block counts equal the two blocks that MakeFile was given.
                    Assert.Equal(2u, status.GetProperty("currentDownloadBlock").GetUInt32());
                    Assert.Equal(2u, status.GetProperty("totalDownloadBlock").GetUInt32());
                    Assert.Equal(++done, standIn.Download.Completed);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public async Task BadFilesAndRequestsAreRefused()
        {
            string port = TempPath("ssp");
            string noMark = MakeFile(300, 1, mark: false);
            string badChecksum = MakeFile(300, 1, goodChecksum: false);
            try
            {
                // Both bad files are refused with 500 before any unit is listening on the port.
                Assert.Equal(500, await Start(new { DownloadFileName = noMark, ComPort = port }));
                Assert.Equal(500, await Start(new { DownloadFileName = badChecksum, ComPort = port }));
                // A request without a file name or without a port is refused with 400.
                Assert.Equal(400, await Start(new { ComPort = port }));
                Assert.Equal(400, await Start(new { DownloadFileName = noMark }));

                // Sent anyway, the file fails the device's own check at the end
                using var standIn = new StandIn();
                standIn.Start(port);
                // IgnoreFileChecksum lets the file with the broken checksum be sent, but the
                // unit's own check fails at the end and Completed stays 0.
                Assert.Equal(200, await Start(new { DownloadFileName = badChecksum, ComPort = port, IgnoreFileChecksum = true }));
                JsonElement status = await WaitForEnd();
                Assert.Equal("UPDATE_SECTION_CHECKSUM_FAIL", status.GetProperty("state").GetString());
                Assert.False(status.GetProperty("success").GetBoolean());
                Assert.Equal(0, standIn.Download.Completed);
            }
            finally
            {
                File.Delete(noMark);
                File.Delete(badChecksum);
            }
        }
    }
}
