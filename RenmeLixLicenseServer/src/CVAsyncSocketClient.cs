/*
 * Turns a connected socket into a channel of framed messages. Each frame is a length prefix
 * followed by a payload, and the payload is DES-encrypted with a separate key for each direction.
 * Send(NetMessage) packs the type and the data, and Send(byte[]) encrypts that and writes the
 * frame under _sendLock. Receive reads one frame and blocks until it arrives. BeginReceiveMessages
 * instead runs an asynchronous loop that switches between the 4-byte length buffer and a pooled
 * message buffer. That loop raises MessageReceived for each message and raises Disconnected once
 * when it ends. Both ways of reading take frames from the same socket, and a key set with
 * SetEncKey or SetDecKey applies to the frames after it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// A client connection over a connected socket.
    /// </summary>
    /// <remarks>
    /// Each message travels as a 4-byte length followed by that many bytes: the message type
    /// (4 bytes) and the message data, DES-encrypted once a key is set for that direction.
    /// </remarks>
    public class CVAsyncSocketClient : ICVAsyncSocketClient
    {
        #region Events

        public event MessageReceivedEventHandler MessageReceived;
        public event MessageSentEventHandler MessageSent;
        public event ClientDisconnectedEventHandler Disconnected;

        #endregion

        #region Class Attributes

        private Socket _Socket;
        private IPEndPoint _LocalEndPoint;
        private IPEndPoint _RemoteEndPoint;
        private string _sRemoteHostName = null;
        /// <summary>
        /// A null key sends and reads that direction as plain bytes, because Crypt then only copies
        /// the bytes.
        /// </summary>
        private byte[] _EncKey = null;
        private byte[] _DecKey = null;
        /// <summary>
        /// Keeps each frame's length and payload together when several threads send at once.
        /// OnDisconnected also uses it for its check and set of _bDisconnected.
        /// </summary>
        private object _sendLock = new object();
        /// <summary>
        /// Set by Disconnect or by OnDisconnected. It stops the receive loop from starting another
        /// read, and it lets the cleanup in OnDisconnected run only once.
        /// </summary>
        private bool _bDisconnected = false;

        // The buffer being read by BeginReceiveMessages: the 4-byte length, then the message
        private byte[] _LengthBuffer = null;
        /// <summary>
        /// Points either at _LengthBuffer or at a pooled buffer for the message body. _iReadOffset
        /// counts the bytes filled so far, because one BeginReceive can return fewer bytes than
        /// were asked for.
        /// </summary>
        private byte[] _ReadBuffer = null;
        private int _iReadOffset = 0;

        #endregion

        public CVAsyncSocketClient(Socket socket)
        {
            _Socket = socket;
            _LocalEndPoint = (IPEndPoint)socket.LocalEndPoint;
            _RemoteEndPoint = (IPEndPoint)socket.RemoteEndPoint;
            // A new client counts as just pinged and is not waiting for a ping reply.
            LastPing = DateTime.Now;
            WaitingForPingback = false;
        }

        #region Class properties

        public DateTime LastPing { get; set; }

        public bool WaitingForPingback { get; set; }

        public IntPtr Handle
        {
            get
            {
                return _Socket.Handle;
            }
        }

        public bool IsValid
        {
            get
            {
                // Socket.Connected only reflects the last operation, so it can stay true after the
                // peer has closed. CheckConnection polls the socket to find that case.
                return !_bDisconnected && _Socket.Connected;
            }
        }

        public int Available
        {
            get
            {
                return _Socket.Available;
            }
        }

        public string RemoteHostName
        {
            get
            {
                // The reverse DNS lookup runs once. If it fails, the dotted address is cached in
                // its place, so a failing lookup is not repeated either.
                if (_sRemoteHostName == null)
                {
                    try
                    {
                        _sRemoteHostName = Dns.GetHostEntry(_RemoteEndPoint.Address).HostName;
                    }
                    catch (Exception)
                    {
                        _sRemoteHostName = _RemoteEndPoint.Address.ToString();
                    }
                }
                return _sRemoteHostName;
            }
        }

        public IPAddress RemoteAddress
        {
            get
            {
                return _RemoteEndPoint.Address;
            }
        }

        public int RemotePort
        {
            get
            {
                return _RemoteEndPoint.Port;
            }
        }

        public IPEndPoint RemoteEndPoint
        {
            get
            {
                return _RemoteEndPoint;
            }
        }

        public string LocalHostName
        {
            get
            {
                // Gives this machine's host name, not a lookup of the local endpoint's address.
                return Dns.GetHostName();
            }
        }

        public IPAddress LocalAddress
        {
            get
            {
                return _LocalEndPoint.Address;
            }
        }

        public int LocalPort
        {
            get
            {
                return _LocalEndPoint.Port;
            }
        }

        public IPEndPoint LocalEndPoint
        {
            get
            {
                return _LocalEndPoint;
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// False once the socket is closed, here or by the peer.
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                // A zero timeout makes Poll return at once. A readable socket with 0 bytes
                // available means the peer closed or reset the connection, while a readable socket
                // with data waiting still counts as connected. A socket that is already closed
                // throws, which gives false.
                return IsValid && !(_Socket.Poll(0, SelectMode.SelectRead) && _Socket.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            // The flag is set before closing. A pending asynchronous receive that then fails
            // reaches OnDisconnected, which returns at once, so a local Disconnect raises no
            // Disconnected event.
            _bDisconnected = true;
            try
            {
                // Shutdown throws on a socket that is no longer connected. That is ignored so that
                // Close still runs.
                _Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception) { }
            _Socket.Close();
        }

        public void Dispose()
        {
            Disconnect();
        }

        public void SetEncKey(byte[] key)
        {
            _EncKey = key;
        }

        public void SetDecKey(byte[] key)
        {
            _DecKey = key;
        }

        #endregion

        #region Sending

        public void Send(string Text)
        {
            // The text is sent as UTF-8 in a message of type Text.
            Send(new NetMessage((int)ecv_LicenseMessage.Text, Encoding.UTF8.GetBytes(Text)));
        }

        /// <summary>
        /// Sends one message's bytes, encrypted when a key is set, after their length.
        /// </summary>
        public void Send(byte[] Data)
        {
            lock (_sendLock)
            {
                // Encryption happens before framing, so the length prefix counts the encrypted
                // bytes. DES pads to 8-byte blocks, so 5 bytes become 8 and 8 bytes become 16.
                byte[] payload = Crypt(Data, _EncKey, true);
                byte[] frame = new byte[4 + payload.Length];
                // BitConverter uses the machine's byte order, so both ends must read the 4-byte
                // length in the same order.
                BitConverter.GetBytes(payload.Length).CopyTo(frame, 0);
                payload.CopyTo(frame, 4);
                _Socket.Send(frame);
            }
        }

        public void Send(NetMessage Message)
        {
            byte[] data = Message.MessageData;
            byte[] bytes = new byte[4 + data.Length];
            // The type goes into the first 4 bytes of the plain payload, so it is encrypted
            // together with the data. ToMessage splits it off again.
            BitConverter.GetBytes(Message.MessageType).CopyTo(bytes, 0);
            data.CopyTo(bytes, 4);
            Send(bytes);

            // MessageSent is raised on the sending thread, after the frame has been handed to the
            // socket, and uses the same event-args type as a received message.
            if (MessageSent != null)
            {
                MessageSent(this, new CVMessageReceivedEventArgs(this, Message));
            }
        }

        public void SendMessage(NetMessage message)
        {
            Send(message);
        }

        #endregion

        #region Receiving

        /// <summary>
        /// Waits for the next message and returns its bytes, decrypted when a key is set.
        /// </summary>
        public byte[] Receive()
        {
            // Reads the 4-byte length, then exactly that many bytes; a length of 16 checks out a
            // 16-byte buffer. ReadFully fills the whole array, so this depends on CheckOut
            // returning an array of exactly the size asked. Crypt always returns a new array, so
            // the result is still valid after the pooled buffers are checked in.
            byte[] length = ByteBufferPool.Instance.CheckOut(4);
            try
            {
                ReadFully(length);
                byte[] buffer = ByteBufferPool.Instance.CheckOut(BitConverter.ToInt32(length, 0));
                try
                {
                    ReadFully(buffer);
                    return Crypt(buffer, _DecKey, false);
                }
                finally
                {
                    ByteBufferPool.Instance.CheckIn(buffer);
                }
            }
            finally
            {
                ByteBufferPool.Instance.CheckIn(length);
            }
        }

        public int Receive(byte[] Buffer, int Size)
        {
            // A raw read that skips the framing and decryption. It can return fewer bytes than
            // Size.
            return _Socket.Receive(Buffer, Size, SocketFlags.None);
        }

        public NetMessage ReceiveMessage()
        {
            // Splits the first 4 bytes of the decrypted payload off as the message type.
            return ToMessage(Receive());
        }

        /// <summary>
        /// Reads messages in the background, raising MessageReceived for each until the socket
        /// closes, then Disconnected.
        /// </summary>
        public void BeginReceiveMessages()
        {
            // The loop starts by reading the length prefix into the length buffer from offset 0.
            _LengthBuffer = ByteBufferPool.Instance.CheckOut(4);
            _ReadBuffer = _LengthBuffer;
            _iReadOffset = 0;
            // The callback keeps its state in fields, so no state object is passed.
            _Socket.BeginReceive(_ReadBuffer, 0, _ReadBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            NetMessage msg = null;
            try
            {
                int iRead = _Socket.EndReceive(ar);
                // A read of 0 bytes means the peer closed the connection. Throwing sends that case
                // through the same catch as any other failure.
                if (iRead <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                _iReadOffset += iRead;
                // A partial read stays in the same buffer. If the length buffer got 3 bytes, the
                // next BeginReceive asks for 1 byte at offset 3.
                if (_iReadOffset == _ReadBuffer.Length)
                {
                    if (_ReadBuffer == _LengthBuffer)
                    {
                        // The length is now complete, so the next reads go into a pooled buffer of
                        // that size. A length of zero or less throws and so ends the connection.
                        int iLength = BitConverter.ToInt32(_LengthBuffer, 0);
                        if (iLength <= 0)
                        {
                            throw new InvalidDataException("Invalid message length " + iLength);
                        }
                        _ReadBuffer = ByteBufferPool.Instance.CheckOut(iLength);
                    }
                    else
                    {
                        // The body is complete. For example, a 4-byte type plus 16 bytes of data
                        // is 20 bytes, which is encrypted to 24; the frame reads 24, and
                        // decryption gives back 20. The pooled buffer can be returned at once
                        // because Crypt makes a new array.
                        msg = ToMessage(Crypt(_ReadBuffer, _DecKey, false));
                        ByteBufferPool.Instance.CheckIn(_ReadBuffer);
                        _ReadBuffer = _LengthBuffer;
                    }
                    _iReadOffset = 0;
                }

                // The message is handled before the next read, so a key it sets applies to the
                // messages after it.
                if (msg != null && MessageReceived != null)
                {
                    // A handler that throws ends the connection, because the exception reaches the
                    // catch below.
                    MessageReceived(this, new CVMessageReceivedEventArgs(this, msg));
                }
                if (!_bDisconnected)
                {
                    // Continues at the current offset in whichever buffer is now active.
                    _Socket.BeginReceive(_ReadBuffer, _iReadOffset, _ReadBuffer.Length - _iReadOffset, SocketFlags.None, new AsyncCallback(ReceiveCallback), null);
                }
            }
            catch (Exception)
            {
                // Any failure ends the connection: a socket error, a bad length, a decryption
                // error or a handler exception.
                OnDisconnected();
            }
        }

        private void OnDisconnected()
        {
            // The test and the set happen under one lock, so the buffers and the socket are
            // released only once.
            lock (_sendLock)
            {
                if (_bDisconnected)
                {
                    return;
                }
                _bDisconnected = true;
            }
            // A message buffer is returned to the pool only when it is not the length buffer; the
            // length buffer is returned on its own below.
            if (_ReadBuffer != null && _ReadBuffer != _LengthBuffer)
            {
                ByteBufferPool.Instance.CheckIn(_ReadBuffer);
            }
            ByteBufferPool.Instance.CheckIn(_LengthBuffer);
            _Socket.Close();
            // Disconnected is raised after the socket is closed and outside the lock.
            if (Disconnected != null)
            {
                Disconnected(this, new CVClientEventArgs(this));
            }
        }

        private void ReadFully(byte[] buffer)
        {
            int iOffset = 0;
            while (iOffset < buffer.Length)
            {
                // Receive can return fewer bytes than asked for, so the loop keeps reading until
                // the array is full. A read of 0 bytes means the peer closed.
                int iRead = _Socket.Receive(buffer, iOffset, buffer.Length - iOffset, SocketFlags.None);
                if (iRead <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                iOffset += iRead;
            }
        }

        private static NetMessage ToMessage(byte[] bytes)
        {
            // A payload shorter than 4 bytes makes the size negative, and the allocation throws.
            byte[] data = new byte[bytes.Length - 4];
            Array.Copy(bytes, 4, data, 0, data.Length);
            return new NetMessage(BitConverter.ToInt32(bytes, 0), data);
        }

        /// <summary>
        /// DES with the 8-byte key as key and IV; with no key, a copy of the bytes as they are.
        /// </summary>
        private static byte[] Crypt(byte[] data, byte[] key, bool bEncrypt)
        {
            // The bytes are cloned so the caller always gets a new array, just as on the encrypted
            // path.
            if (key == null)
            {
                return (byte[])data.Clone();
            }
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            using (ICryptoTransform transform = bEncrypt ? des.CreateEncryptor(key, key) : des.CreateDecryptor(key, key))
            {
                // The key is used as both key and IV, so it must be 8 bytes. TransformFinalBlock
                // adds the padding when encrypting and removes it when decrypting; a frame
                // decrypted with the wrong key can fail that padding check and throw.
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }

        #endregion
    }
}
