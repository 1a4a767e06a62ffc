/*
 * Runs a small Modbus TCP listener that handles only function code 65. A request with that code
 * raises CustomFunCodeRefreshWOEvent and is echoed back, and any other code gets an
 * illegal-function exception reply. StartModbusTcpServer opens the listener and one background
 * accept thread, which starts a background thread per client. Each client thread reads whole
 * frames until the peer closes or sends a length below 2.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ControllerLib.Business.Join
{
    /// <summary>
    /// 自定义功能码事件
    /// </summary>
    public delegate void CustomFunCodeEventHandler();

    /// <summary>
    /// Modbus TCP 服务：自定义功能码 65 远程派工
    /// </summary>
    public static class ModbusServer
    {
        private const byte FunCodeRefreshWO = 65;      //自定义功能码：刷新工单

        public static event CustomFunCodeEventHandler CustomFunCodeRefreshWOEvent;

        /// <summary>
        /// 启动服务，port 为 0 时使用 502
        /// </summary>
        public static void StartModbusTcpServer(int port)
        {
            try
            {
                // The listener binds all interfaces; 502 is the standard Modbus TCP port.
                TcpListener listener = new TcpListener(IPAddress.Any, port == 0 ? 502 : port);
                listener.Start();
                Thread thread = new Thread(() => AcceptThread(listener));
                thread.IsBackground = true;
                thread.Start();
                // The bound port is read back from the listener so the log shows the port actually
                // in use.
                Log.GetIns().WriteReadmeLog(new List<string>() { "Modbus服务启动,端口" + ((IPEndPoint)listener.LocalEndpoint).Port }, Log.LogType.Warning, "Modbus");
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
            }
        }

        // 接收连接，每个客户端一个线程
        private static void AcceptThread(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // This blocks until a client connects; any exception here ends the accept loop
                    // after logging.
                    TcpClient client = listener.AcceptTcpClient();
                    Thread thread = new Thread(() => ClientThread(client));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
            }
        }

        // MBAP 报文头 7 字节：事务号(2) 协议号(2) 长度(2) 单元号(1)，之后功能码 + 数据
        private static void ClientThread(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] header = new byte[7];
                    while (ReadAll(stream, header))
                    {
                        // The big-endian length in bytes 4 and 5 counts the unit id plus the PDU,
                        // so the PDU is length minus 1 bytes. Example: 0x00, 0x06 gives 5 PDU
                        // bytes. Below 2 there is no function code, so the connection closes.
                        int length = (header[4] << 8) | header[5];     //单元号 + PDU
                        if (length < 2) break;
                        byte[] pdu = new byte[length - 1];
                        if (!ReadAll(stream, pdu)) break;
                        // The exception reply copies the transaction id and unit id and sets
                        // protocol id 0 and length 3. Those 3 bytes are the unit id, the function
                        // code with its high bit set, and exception code 1.
                        byte[] response;
                        if (pdu[0] == FunCodeRefreshWO)
                        {
                            // Subscribers run on this client's thread before the reply is sent.
                            CustomFunCodeRefreshWOEvent?.Invoke();
                            // 原样返回请求报文
                            response = new byte[7 + pdu.Length];
                            header.CopyTo(response, 0);
                            pdu.CopyTo(response, 7);
                        }
                        else
                        {
                            // 异常响应：功能码 | 0x80，异常码 01 非法功能
                            response = new byte[] { header[0], header[1], 0, 0, 0, 3, header[6], (byte)(pdu[0] | 0x80), 0x01 };
                        }
                        stream.Write(response, 0, response.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
            }
        }

        // 读满缓冲区，连接关闭时返回 false
        private static bool ReadAll(NetworkStream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Read can return fewer bytes than requested, so the loop continues until the
                // buffer is full; a return of 0 means the peer closed the connection.
                int n = stream.Read(buffer, offset, buffer.Length - offset);
                if (n <= 0) return false;
                offset += n;
            }
            return true;
        }
    }
}
