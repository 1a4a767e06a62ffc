/*
 * Reports whether a TCP connection to ip and port opens within timeoutMs, returning false on
 * timeout, refusal or any other error.
 */
using Common;
using System;
using System.Net.Sockets;

namespace ControllerLib.Business.Function
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public class CommonFunction
    {
        /// <summary>
        /// 在超时时间内能否建立 TCP 连接
        /// </summary>
        public static bool TestConnection(string ip, int port, int timeoutMs)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult ar = client.BeginConnect(ip, port, null, null);
                    // Waiting on the pending connect bounds the time. On timeout, leaving the
                    // using block disposes the client and ends the attempt.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    client.EndConnect(ar);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;   //连接被拒绝：不可达，不记错误日志
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
                return false;
            }
        }
    }
}
