/*
 * Unit tests for library pieces that run without the service: the byte buffer pool, the publisher
 * tool's secret check, registry settings and license file loading, and friendly error texts. They
 * also cover the framing and key exchange of CVAsyncSocketClient over a loopback socket pair. The
 * assembly attribute turns off parallel test runs, since these tests and the service tests share
 * registry keys and temp files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using RenmeLix.LicenseServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ByteBufferPoolTests
    {
        [Fact]
        public void PoolKeepsCheckedInArraysOfKnownLengthsOnly()
        {
            ByteBufferPool pool = new ByteBufferPool();
            // Lengths below 1 give null instead of an array.
            Assert.Null(pool.CheckOut(0));
            Assert.Null(pool.CheckOut(-1));

            // 4 and 256 are kept from the start, without a CheckOut.
            byte[] four = new byte[4];
            pool.CheckIn(four);
            Assert.Same(four, pool.CheckOut(4));

            // A reused array is not cleared.
            byte[] eight = pool.CheckOut(8);
            Assert.Equal(8, eight.Length);
            eight[0] = 42;
            pool.CheckIn(eight);
            byte[] again = pool.CheckOut(8);
            Assert.Same(eight, again);
            Assert.Equal(42, again[0]);

            // A length never checked out is dropped.
            byte[] ten = new byte[10];
            pool.CheckIn(ten);
            // Length 10 was neither kept from the start nor checked out before, so the checked-in
            // array is not stored and a fresh one is handed out.
            Assert.NotSame(ten, pool.CheckOut(10));

            // After Dispose the pool still hands out arrays, but keeps none it had.
            pool.CheckIn(again);
            pool.Dispose();
            byte[] afterDispose = pool.CheckOut(8);
            Assert.Equal(8, afterDispose.Length);
            Assert.NotSame(again, afterDispose);

            // Threads checking out the same length at once each get an array of their own.
            Exception error = null;
            // Four threads each make 100,000 checkouts of 16 on the disposed pool. Exceptions are
            // caught inside each thread and stored in error, which is checked only after every
            // thread has joined; if several fail, the last one stored remains.
            Thread[] threads = new Thread[4];
            for (int t = 0; t < threads.Length; t++)
            {
                threads[t] = new Thread(() =>
                {
                    try
                    {
                        for (int i = 0; i < 100000; i++)
                            pool.CheckOut(16);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                });
                threads[t].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();
            Assert.Null(error);
        }
    }

    public class ServerToolTests
    {
        [Fact]
        public void PublisherAcceptsOnlyItsSecret()
        {
            PublisherServerTool tool = new PublisherServerTool();
            // Only the exact sum is accepted; the same sum minus one, and zero, are both rejected.
            Assert.True(tool.VerifySecretNumber(8982034L + 9283498230491L + 78574895L));
            Assert.False(tool.VerifySecretNumber(8982034L + 9283498230491L + 78574894L));
            Assert.False(tool.VerifySecretNumber(0));
        }
    }

    public class LicenseFileTests
    {
        [Fact]
        public void SettingsAreReadBackAsSavedAndWithALogSizeTheDialogAcceptsWhileUnsaved()
        {
            TestSettings.Clear();
            // With the settings key deleted, MaxLogLength reads as 10.
            Assert.Equal(10, LicenseRegistry.ReadLicenseServerSetting().MaxLogLength);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(LicenseRegistry.LicenseServerKey))
                key.SetValue("ServerPort", 18123);
            // A key that holds only ServerPort still reads MaxLogLength as 10, so a missing value,
            // not only a missing key, gives that default.
            Assert.Equal(10, LicenseRegistry.ReadLicenseServerSetting().MaxLogLength);

            // Saving writes every field over the key that still holds the ServerPort written
            // above, and each field is then read back.
            LicenseRegistry.SaveLicenseInfo_NetworkServer(new LicenseServerRegistrySettings()
            {
                ServerPort = 18123, File = "/tmp/x.lic", LogFile = "/tmp/x.log", MaxLogLength = 250,
                RecycleService = true, RecycleDay = DayOfWeek.Tuesday, RecycleRecurrence = 14, RecycleTime = 315
            });
            LicenseServerRegistrySettings read = LicenseRegistry.ReadLicenseServerSetting();
            Assert.Equal(18123, read.ServerPort);
            Assert.Equal("/tmp/x.lic", read.File);
            Assert.Equal("/tmp/x.log", read.LogFile);
            Assert.Equal(250, read.MaxLogLength);
            Assert.True(read.RecycleService);
            Assert.Equal(DayOfWeek.Tuesday, read.RecycleDay);
            Assert.Equal(14, read.RecycleRecurrence);
            Assert.Equal(315, read.RecycleTime);
        }

        [Fact]
        public void LoadFileFailsWithItsOwnErrorAndKeepsThePath()
        {
            // A fresh GUID in the name makes sure no such file exists.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lic");
            CVLicenseFile file = new CVLicenseFile();
            Assert.False(file.LoadFile(missing));
            Assert.Equal(missing, file.LicenseFileName);
            int missingError = file.LastError.ErrorNumber;

            // GetTempFileName creates an empty file, so this load finds the file but no valid
            // content; it must give a nonzero error that differs from the missing-file one.
            string present = Path.GetTempFileName();
            Assert.False(file.LoadFile(present));
            Assert.Equal(present, file.LicenseFileName);
            Assert.NotEqual(0, file.LastError.ErrorNumber);
            Assert.NotEqual(missingError, file.LastError.ErrorNumber);
            // A failed load leaves nothing that validates and no licenses counted.
            Assert.False(file.Validate());
            Assert.Equal(0, file.LicenseCounter);
        }

        [Fact]
        public void FriendlyMessagesNameKnownCodesAndMarkUnknownOnes()
        {
            Assert.Equal("The license file could not be opened.", CVLicenseCodes.GetFriendlyMessage((int)ecv_LicenseResult.ERR_CANNOT_OPEN_FILE));
            // 9999 serves as a code with no friendly text; the result only has to start with
            // Unknown.
            Assert.StartsWith("Unknown", CVLicenseCodes.GetFriendlyMessage(9999));
        }
    }

    public class ProtocolTests
    {
        /// <summary>
        /// Builds a connected loopback pair: socket is the connecting end and server wraps the
        /// accepted end. Stopping the listener afterwards does not close the accepted socket.
        /// </summary>
        private static void Pair(out CVAsyncSocketClient server, out Socket socket)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            server = new CVAsyncSocketClient(listener.AcceptSocket());
            listener.Stop();
        }

        [Fact]
        public void EncryptedLicenseMessagesArriveWholeAndCloseIsSeen()
        {
            CVAsyncSocketClient server;
            Socket socket;
            Pair(out server, out socket);
            CVAsyncSocketClient client = new CVAsyncSocketClient(socket);
            BlockingQueue<NetMessage> received = new BlockingQueue<NetMessage>();
            ManualResetEvent disconnected = new ManualResetEvent(false);
            int disconnects = 0;
            // As CVLicenseServer does: a client's key message sets the key its messages are read with.
            server.MessageReceived += (s, e) =>
            {
                // The key is set inside the handler before the message is queued, so the messages
                // after the key message are read with the client's key.
                if (e.Message.MessageType == (int)ecv_LicenseMessage.DESKey)
                    e.Client.SetDecKey(e.Message.MessageData);
                received.Add(e.Message);
            };
            server.Disconnected += (s, e) => { Interlocked.Increment(ref disconnects); disconnected.Set(); };
            server.BeginReceiveMessages();

            byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // The key message is sent before SetEncKey, so it goes out without this key and the
            // server can read it.
            client.Send(new NetMessage((int)ecv_LicenseMessage.DESKey, key));
            client.SetEncKey(key);
            Guid tool = new Guid(PublisherServerTool.ClassID);
            CVLicenseInfoMessage request = new CVLicenseInfoMessage(ecv_LicenseMessage.LicenseRequest, "PC-1", "ann", tool);
            request.SetValue("MajorVersion", "2");
            client.Send(request);
            client.Send(new CVLicenseDeniedMessage("PC-2", "bob", 3, ecv_LicenseDeniedReason.WrongVersion));

            Assert.Equal((int)ecv_LicenseMessage.DESKey, received.Take().MessageType);
            CVLicenseInfoMessage info = new CVLicenseInfoMessage(received.Take());
            Assert.Equal((int)ecv_LicenseMessage.LicenseRequest, info.MessageType);
            Assert.Equal("PC-1", info.ComputerName);
            Assert.Equal("ann", info.UserName);
            // ProductCode comes out as ecvTOOL, although the request was built only from the
            // tool's GUID.
            Assert.Equal((int)ecv_LicenseModule.ecvTOOL, info.ProductCode);
            Assert.Equal(tool, info.ToolID);
            Assert.Equal("2", info.GetValue("MajorVersion"));
            // A value never set reads as null, not as an empty string.
            Assert.Null(info.GetValue("MinorVersion"));
            CVLicenseDeniedMessage denied = new CVLicenseDeniedMessage(received.Take());
            Assert.Equal((int)ecv_LicenseMessage.LicenseDenied, denied.MessageType);
            Assert.Equal("PC-2", denied.ComputerName);
            Assert.Equal(3, denied.ProductCode);
            Assert.Equal(ecv_LicenseDeniedReason.WrongVersion, denied.Reason);

            client.Disconnect();
            // Waits up to 5 s for the first Disconnected, then 200 ms more so that a second one
            // would be counted; exactly one is expected.
            Assert.True(disconnected.WaitOne(5000));
            Thread.Sleep(200);
            Assert.Equal(1, disconnects);
        }

        [Fact]
        public void MessageSplitAcrossReadsArrivesWhole()
        {
            CVAsyncSocketClient server;
            Socket raw;
            Pair(out server, out raw);
            BlockingQueue<NetMessage> received = new BlockingQueue<NetMessage>();
            server.MessageReceived += (s, e) => received.Add(e.Message);
            server.BeginReceiveMessages();

            // A frame is its length, then the message type and data; it is written in three pieces.
            byte[] frame = { 7, 0, 0, 0, (byte)ecv_LicenseMessage.Text, 0, 0, 0, (byte)'a', (byte)'b', (byte)'c' };
            // The frame holds a 4-byte little-endian length of 7, covering the 4-byte type and 3
            // data bytes. It goes out as bytes 0-1 (half the length), 2-6 (the rest of the length
            // and 3 type bytes) and 7-10 (the last type byte and abc), so both the length and the
            // type are split across reads. No key is set on either end, so the data is read as
            // sent.
            raw.Send(frame, 0, 2, SocketFlags.None);
            // The pauses make separate reads on the server side likely, not certain.
            Thread.Sleep(100);
            raw.Send(frame, 2, 5, SocketFlags.None);
            Thread.Sleep(100);
            raw.Send(frame, 7, 4, SocketFlags.None);

            NetMessage msg = received.Take();
            Assert.Equal((int)ecv_LicenseMessage.Text, msg.MessageType);
            Assert.Equal("abc", System.Text.Encoding.ASCII.GetString(msg.MessageData));
            raw.Close();
            server.Dispose();
        }
    }
}
