/*
 * A minimal MQTT 3.1.1 publisher over plain TCP that sends only QoS 0 PUBLISH packets. Publish
 * runs under a lock: it drops a connection the server has closed, connects when needed by sending
 * CONNECT and reading the 4-byte CONNACK, then writes the packet. Any send failure closes the
 * socket, so the next Publish reconnects, and the failed message is not resent. Connected and
 * Disconnected fire on the publishing thread while the lock is held. Errors are logged and never
 * thrown to callers.
 */
using Common;
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace ICMQTT
{
    /// <summary>
    /// 自己编写的mqtt：MQTT 3.1.1 over TCP，只发 QoS 0 消息；断线后下一次发送时重连
    /// </summary>
    public class ICClient
    {
        private readonly ClientOptions options;
        /// <summary>
        /// Guards client and stream, which are only changed while this lock is held.
        /// </summary>
        private readonly object sendLock = new object();
        private TcpClient client;
        private NetworkStream stream;

        public event MqttConnectionEventHandler Connected;
        public event MqttConnectionEventHandler Disconnected;

        public ICClient(ClientOptions options)
        {
            this.options = options;
        }

        public void Publish(string topic, string payload, MqttQualityOfServiceLevel qos)
        {
            try
            {
                lock (sendLock)
                {
                    //服务器已关闭连接时先断开
                    if (stream != null && client.Client.Poll(0, SelectMode.SelectRead) && client.Available == 0) Close();
                    // When connecting fails, this message is dropped. Connect has already logged
                    // the reason.
                    if (stream == null && !Connect()) return;
                    try
                    {
                        List<byte> body = Str(topic);
                        // The payload is raw UTF-8 with no length prefix. Its length follows from
                        // the packet's remaining length.
                        body.AddRange(Encoding.UTF8.GetBytes(payload));
                        // 0x30 is packet type PUBLISH with all flags clear: QoS 0, no retain, no
                        // duplicate, so the packet has no packet identifier.
                        Send(0x30, body);   //PUBLISH QoS 0
                    }
                    catch (Exception ex)
                    {
                        Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
                        // Closing clears stream, so the next Publish reconnects instead of writing
                        // to a broken socket.
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        private bool Connect()
        {
            try
            {
                // A fresh TcpClient is made for each attempt. The 5-second timeouts limit how long
                // a blocked write or the CONNACK read can wait.
                client = new TcpClient() { SendTimeout = 5000, ReceiveTimeout = 5000 };
                // Wait returns false after 5 seconds. The thrown exception leads to Close, which
                // disposes the pending socket.
                if (!client.ConnectAsync(options.IP, options.port).Wait(5000)) throw new TimeoutException("MQTT connect timeout");
                stream = client.GetStream();
                bool user = !string.IsNullOrEmpty(options.uid);
                // A password is sent only together with a username.
                bool pass = user && !string.IsNullOrEmpty(options.pwd);   //协议要求有用户名才能带密码
                List<byte> body = Str("MQTT");
                body.Add(4);   //协议级别 3.1.1
                // Flag bits: 0x80 username, 0x40 password, 0x02 clean session. With both username
                // and password set, the byte is 0xC2.
                body.Add((byte)(0x02 | (user ? 0x80 : 0) | (pass ? 0x40 : 0)));   //清除会话
                // Keep-alive is 0x003C, which is 60 seconds. This class sends no PINGREQ, so an
                // idle connection may be dropped by the broker, and the Poll check in Publish then
                // reconnects.
                body.Add(0); body.Add(60);   //保活 60 秒
                // A null clientId throws in Encoding.GetBytes, and the attempt then fails through
                // the catch.
                body.AddRange(Str(options.clientId));
                if (user) body.AddRange(Str(options.uid));
                if (pass) body.AddRange(Str(options.pwd));
                Send(0x10, body);
                //CONNACK: 20 02 flags rc
                byte[] ack = new byte[4];
                // Read can return fewer bytes than asked for, so it loops until all 4 bytes have
                // arrived. A result of 0 means the server closed the connection.
                for (int n = 0; n < 4;)
                {
                    int r = stream.Read(ack, n, 4 - n);
                    if (r <= 0) throw new SocketException((int)SocketError.ConnectionReset);
                    n += r;
                }
                // Byte 0 must be 0x20 (CONNACK) and byte 3 the return code 0 (accepted). A refusal
                // with code 5 throws "MQTT CONNACK return code 5".
                if (ack[0] != 0x20 || ack[3] != 0) throw new Exception("MQTT CONNACK return code " + ack[3]);
                Connected?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Connection);
                // Disconnected fires here even when the connection was never established.
                Close();
                return false;
            }
        }

        private void Close()
        {
            try
            {
                stream?.Dispose();
                client?.Close();
            }
            catch (Exception) { }
            // Clearing the fields marks the client as disconnected for the next Publish.
            stream = null;
            client = null;
            Disconnected?.Invoke();
        }

        //固定报头 + 剩余长度 + 内容
        private void Send(byte header, List<byte> body)
        {
            // The remaining length is written 7 bits per byte, with the high bit meaning more
            // bytes follow. For 200: 200 % 128 = 72 gives 0xC8 with the continuation bit, then 1
            // gives 0x01. A length of 0 gives the single byte 0x00.
            List<byte> packet = new List<byte>() { header };
            int len = body.Count;
            do
            {
                byte b = (byte)(len % 128);
                len /= 128;
                packet.Add(len > 0 ? (byte)(b | 0x80) : b);
            } while (len > 0);
            packet.AddRange(body);
            // The whole packet is written in a single call.
            stream.Write(packet.ToArray(), 0, packet.Count);
        }

        //UTF-8 字符串：两字节长度 + 内容
        private static List<byte> Str(string s)
        {
            byte[] data = Encoding.UTF8.GetBytes(s);
            // Two-byte big-endian length followed by the bytes. "MQTT" encodes as 00 04 and then
            // its 4 bytes.
            List<byte> list = new List<byte>() { (byte)(data.Length >> 8), (byte)(data.Length & 0xFF) };
            list.AddRange(data);
            return list;
        }
    }
}
