// 示例：连接 HOST PORT，发送输入的每一行，打印收到的数据
using System;
using System.Text;
using CloudClipboard;

namespace ClipboardConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            // Host comes from the first argument and port from the second, which must parse as an
            // int.
            CloudClipboardClient client = new CloudClipboardClient(args[0], int.Parse(args[1]));
            client.OnConnect += (s, e) => Console.WriteLine("connected");
            client.OnClose += (s, e) => Console.WriteLine("closed");
            // Each complete packet's data is decoded as UTF-8.
            client.OnRecvComplete += (s, e) => Console.WriteLine(string.Format("received: {0}", Encoding.UTF8.GetString(e.Data)));
            client.ConnectToServer();

            string line;
            // ReadLine gives null at end of input, which ends the loop.
            while ((line = Console.ReadLine()) != null)
            {
                // Prints SendData's return value: header plus data, so "abc" prints 9, and 0 means
                // nothing was sent.
                Console.WriteLine(string.Format("sent {0}", client.SendData(Encoding.UTF8.GetBytes(line))));
            }
            client.Close();
        }
    }
}
