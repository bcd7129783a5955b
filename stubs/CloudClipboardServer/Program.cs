// 云剪贴板服务端的替身（stand-in），真正的服务端无法获得：
// 在 127.0.0.1:PORT 上监听，把每个客户端发来的完整数据包转发给其它所有已连接的客户端。
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CloudClipboardServer
{
    class Program
    {
        // 包头
        const short shHead = 0x55AA;

        static List<Socket> clients = new List<Socket>();

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine(string.Format("listening on 127.0.0.1:{0}", port));
            while (true)
            {
                Socket client = listener.AcceptSocket();
                lock (clients)
                {
                    clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // 循环读取一个客户端的完整数据包，客户端断开后移除
        static void Serve(Socket client)
        {
            NetworkStream stream = new NetworkStream(client);
            byte[] head = new byte[6];
            try
            {
                while (true)
                {
                    // 找包头
                    stream.ReadExactly(head, 0, 2);
                    while (BitConverter.ToUInt16(head, 0) != shHead)
                    {
                        head[0] = head[1];
                        stream.ReadExactly(head, 1, 1);
                    }
                    // 长度和数据
                    stream.ReadExactly(head, 2, 4);
                    uint ulen = BitConverter.ToUInt32(head, 2);
                    byte[] packet = new byte[6 + ulen];
                    Array.Copy(head, packet, head.Length);
                    stream.ReadExactly(packet, 6, (int)ulen);
                    Relay(client, packet);
                }
            }
            catch (Exception)
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        // 转发给其它客户端
        static void Relay(Socket from, byte[] packet)
        {
            int count = 0;
            lock (clients)
            {
                foreach (Socket other in clients)
                {
                    if (other != from)
                    {
                        try
                        {
                            other.Send(packet);
                            count++;
                        }
                        catch (SocketException)
                        {
                        }
                    }
                }
            }
            Console.WriteLine(string.Format("relayed {0} bytes to {1} clients", packet.Length - 6, count));
        }
    }
}
