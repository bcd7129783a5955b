/*
 * Frames byte payloads over one TCP connection and turns the incoming byte stream back into whole
 * payloads. Each frame is a 2-byte header marker, a 4-byte unsigned payload length, then the
 * payload. SendData reconnects through ConnectToServer when there is no live socket, builds the
 * frame and sends it in full. ConnectToServer starts LoopRead on a thread-pool thread, which feeds
 * each received chunk to Recv_Raw_Data; that method appends to msRecv and passes each complete
 * payload to Recv_Pkg_Data. OnRecving, OnRecvComplete and OnClose raised from the receive loop run
 * on that pool thread, not the caller's.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;

namespace CloudClipboard
{
    public class CloudClipboardClient
    {
        // 包头
        const short shHead = 0x55AA;

        string serverHost;
        int serverPort;

        public event EventHandler<RecvPkgDataEventArgs> OnRecvComplete;
        public event EventHandler OnConnect;
        public event EventHandler OnClose;
        public event EventHandler OnSend;
        public event EventHandler OnRecving;

        public bool IsSending { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Close closes this socket but never sets it to null; only ConnectToServer replaces it,
        /// and LoopRead compares its own socket against it.
        /// </summary>
        Socket socketClient = null;

        // 接收缓存
        byte[] recvBuffer = new byte[1024 * 1024];

        /// <summary>
        /// Holds received bytes that do not yet form a whole frame, carried over between reads.
        /// </summary>
        MemoryStream msRecv = new MemoryStream();


        public CloudClipboardClient(string host, int port)
        {
            serverHost = host;
            serverPort = port;
            IsSending = false;
            IsConnected = false;
        }

        /// <summary>
        /// Connect blocks until it succeeds or throws; on failure the exception is only logged,
        /// Close raises OnClose, and IsConnected stays false.
        /// </summary>
        public void ConnectToServer()
        {
            if (socketClient != null)
            {
                Close();
            }
            try
            {
                socketClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socketClient.Connect(serverHost, serverPort);
                IsConnected = socketClient.Connected;
                // 丢掉上个连接剩下的半个包
                msRecv.SetLength(0);
                // The socket is passed as state, so this loop keeps the socket it started with
                // even after a reconnect replaces socketClient.
                ThreadPool.QueueUserWorkItem(obj =>
                {
                    // 启动循环接收
                    LoopRead((Socket)obj);
                }, socketClient);
                if (OnConnect != null)
                {
                    OnConnect(this, null);
                }
            }
            catch (Exception ex)
            {
                Close();
                Debug.WriteLine(string.Format("connect err:{0}", ex.Message));
            }
        }

        // 发送数据
        public int SendData(byte[] bytes)
        {
            // Null or empty input sends nothing and returns 0.
            if (bytes == null || bytes.Length == 0) return 0;

            if (socketClient == null || !socketClient.Connected)
            {
                // 重新连接
                ConnectToServer();
            }

            // After a failed reconnect socketClient is the closed socket, so this is false and 0
            // is returned.
            if (socketClient.Connected)
            {
                IsSending = true;
                // 包头
                byte[] shd = BitConverter.GetBytes(shHead);
                // 长度
                uint ulen = (uint)bytes.Length;
                // A 10-byte payload gives a 16-byte frame: 2 header bytes, 4 length bytes, 10 data
                // bytes.
                byte[] uld = BitConverter.GetBytes(ulen);
                // 数据包
                MemoryStream msBuffer = new MemoryStream();
                msBuffer.Write(shd, 0, shd.Length);
                msBuffer.Write(uld, 0, uld.Length);
                msBuffer.Write(bytes, 0, bytes.Length);
                msBuffer.Seek(0, SeekOrigin.Begin);

                int iSendLength = 0;
                byte[] bData = new byte[msBuffer.Length];
                msBuffer.Read(bData, 0, bData.Length);

                // Poll waits up to 100 microseconds for writability; if the socket is not writable
                // the loop simply tries again, and a partial Send advances the offset.
                while (iSendLength < bData.Length)
                {
                    try
                    {
                        if (socketClient.Poll(100, SelectMode.SelectWrite))
                        {
                            iSendLength += socketClient.Send(bData, iSendLength, bData.Length - iSendLength, SocketFlags.None);
                            Debug.WriteLine(string.Format("send ok:{0}", iSendLength));
                        }
                    }
                    catch (Exception)
                    {
                        // On a send error the loop stops and the count sent so far, shorter than
                        // the frame, is returned.
                        Close();
                        break;
                    }
                }
                IsSending = false;
                if (OnSend != null)
                {
                    OnSend(this, null);
                }
                // The count includes the 6 framing bytes, so a full send of 10 payload bytes
                // returns 16.
                return iSendLength;
            }

            return 0;
        }

        // 关闭连接
        public void Close()
        {
            IsSending = false;
            IsConnected = false;
            if (socketClient != null)
            {
                // After this, socketClient.Connected reads false, which is what makes SendData try
                // to reconnect.
                socketClient.Close();
            }
            if (OnClose != null)
            {
                OnClose(this, null);
            }
        }

        #region 内部函数

        // 循环接收，只关自己的连接
        private void LoopRead(Socket socket)
        {
            if (socket.Connected)
            {
                while (true)
                {
                    try
                    {
                        // Waits up to 100 microseconds for data; a readable socket that returns 0
                        // bytes means the peer closed the connection.
                        if (socket.Poll(100, SelectMode.SelectRead))
                        {
                            int iRecvLength = socket.Receive(recvBuffer, recvBuffer.Length, SocketFlags.None);
                            Debug.WriteLine(string.Format("iRecvLength:{0}", iRecvLength));
                            if (iRecvLength > 0)
                            {
                                Recv_Raw_Data(recvBuffer, iRecvLength);
                            }
                            else
                            {
                                // A loop left over from an earlier connection exits without
                                // closing the current one.
                                if (socket == socketClient) Close();
                                break;
                            }
                        }
                        if (socket.Poll(10, SelectMode.SelectError))
                        {
                            if (socket == socketClient) Close();
                            Debug.WriteLine("SelectMode.SelectError");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(string.Format("recv err:{0}", ex.Message));
                        if (socket == socketClient) Close();
                        break;
                    }
                }
            }
        }

        // 处理接收到的完整数据包
        private void Recv_Pkg_Data(byte[] pkgData)
        {
            if (OnRecvComplete != null)
            {
                OnRecvComplete(this, new RecvPkgDataEventArgs { Data = pkgData });
            }
        }

        // 处理接收到的原始数据
        private void Recv_Raw_Data(byte[] recvBuffer, int iRecvLength)
        {
            if (OnRecving != null)
            {
                OnRecving(this, null);
            }

            // New bytes go after any leftover partial frame, then reading restarts from the front.
            msRecv.Seek(0, SeekOrigin.End);
            msRecv.Write(recvBuffer, 0, iRecvLength);
            msRecv.Seek(0, SeekOrigin.Begin);

            // GetBuffer returns the stream's backing array, so bytes beyond Length may be stale.
            var data = msRecv.GetBuffer();

            // At least 7 bytes are needed to try parsing: 2 header bytes, 4 length bytes and some
            // payload.
            while (msRecv.Length > 6)  // 包头是2，数据长度是4
            {
                int iCrt = 0;
                // Bytes before the first header marker are skipped and later dropped.
                while (BitConverter.ToUInt16(data, iCrt) != shHead)
                {
                    iCrt++;
                    if (msRecv.Length - iCrt < 6) // 剩余长度不能解析
                        break;
                }
                // No header found with 6 bytes left after it: keep only the tail from iCrt and
                // wait for more data.
                if (msRecv.Length - iCrt < 6) // 剩余长度不能解析
                {
                    byte[] temp = new byte[msRecv.Length - iCrt];
                    msRecv.Position = iCrt;
                    msRecv.Read(temp, 0, temp.Length);
                    msRecv.SetLength(0);
                    msRecv.Write(temp, 0, temp.Length);
                    return;
                }

                var iLen = BitConverter.ToUInt32(data, iCrt + 2);
                // With the header at 0 and iLen 10, a 16-byte buffer is exactly one frame, 20
                // bytes is one frame plus 4 extra, and 12 bytes is an unfinished frame.
                if (iCrt + 2 + 4 + iLen == msRecv.Length)  // 正好一个完整数据包
                {
                    var bPacket = new byte[iLen];
                    msRecv.Position = iCrt + 2 + 4;
                    msRecv.Read(bPacket, 0, bPacket.Length);
                    Recv_Pkg_Data(bPacket);
                    msRecv.SetLength(0);
                }
                else if (iCrt + 2 + 4 + iLen < msRecv.Length) // 超过一个完整数据包
                {
                    var bPacket = new byte[iLen];
                    msRecv.Position = iCrt + 2 + 4;
                    msRecv.Read(bPacket, 0, (int)iLen);
                    Recv_Pkg_Data(bPacket);

                    // The bytes after the frame are moved to the front, and the while loop tries
                    // to parse them.
                    byte[] temp = new byte[msRecv.Length - iCrt - 2 - 4 - iLen];
                    msRecv.Position = iCrt + 2 + 4 + iLen;
                    msRecv.Read(temp, 0, temp.Length);
                    msRecv.SetLength(0);
                    msRecv.Write(temp, 0, temp.Length);
                }
                else // 还没收完数据
                {
                    // Keep the unfinished frame from its header onward until later reads complete
                    // it.
                    byte[] temp = new byte[msRecv.Length - iCrt];
                    msRecv.Position = iCrt;
                    msRecv.Read(temp, 0, temp.Length);
                    msRecv.SetLength(0);
                    msRecv.Write(temp, 0, temp.Length);
                    return;
                }
            }
        }

        #endregion
    }
}
