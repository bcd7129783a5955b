using System;

namespace CloudClipboard
{
    // 收到完整数据包的事件参数
    public class RecvPkgDataEventArgs : EventArgs
    {
        // 数据包的数据
        public byte[] Data { get; set; }
    }
}
