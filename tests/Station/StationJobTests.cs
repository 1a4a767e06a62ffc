/*
 * Checks the station's side jobs over real sockets and the database. A minimal MQTT subscriber
 * listens on the broker for alarm and status messages, a TcpListener plays the barcode scanner
 * that the machine connects to, and a raw Modbus TCP client sends frames to port 502. BucketStock,
 * the WorkOrder table and the error logs are read back. Most results come from the machine's
 * background threads, so they are awaited with TestStation.WaitFor rather than read at once. Any
 * static PLC event handler or refusal counter a test changes is restored in finally.
 */
using CommonControl;
using ControllerLib.Business.Component;
using ControllerLib.Business.Model;
using Opc.Ua.Reference.Client.Device;
using Station;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests.Station
{
    /// <summary>
    /// The station's side jobs: MQTT alarms and status, tanks and their stock, barcode fool-proofing, Modbus dispatch, the SQL check.
    /// </summary>
    public class StationJobTests
    {
        [Fact]
        public void AlarmsArePublishedInTheLanguageSet()
        {
            StationConfig config = TestStation.Config(broker: true);
            StationMachine machine = TestStation.Build(config);
            using (MqttSubscriber mqtt = new MqttSubscriber(MQTTSetting.SubTopic))
            {
                // Each alarm is published as a JSON object of its text and 1 or 0. After
                // ChangeLanguage the same alarm arrives under its English name, and writing true
                // then false brings the 0.
                Assert.True(mqtt.After(() => TestStation.Pulse(100, "Scale1Overload"), "{\"1号秤超载\":1}"));

                config.SystemConfig["Language"] = "EN";
                Assert.True(mqtt.After(machine.ChangeLanguage, "{\"Scale 1 overload\":1}"));

                Assert.True(mqtt.After(() => { Plc.Write(100, "Scale1Overload", true); Plc.Write(100, "Scale1Overload", false); }, "{\"Scale 1 overload\":0}"));

                // the central control alarm comes through its own session on server 1000
                Assert.True(mqtt.After(() => TestStation.Pulse(1000, "AirPressureLow"), "{\"Air pressure low\":1}"));
            }
        }

        [Fact]
        public void RunStateAndHostScaleArePublishedEverySecond()
        {
            TestStation.Orders(("WJ1", "A", 2, 1));
            StationMachine machine = TestStation.Build(TestStation.Config(broker: true));
            machine.SystemStart();
            // The formula must be on the scale before the weight is written and the subscriber
            // connects.
            Assert.True(TestStation.WaitFor(() => "M11".Equals(Plc.Read(1, "MaterialNo"))));
            Plc.Write(1, "ScaleValue", 12.5);
            MachineAttribute.SystemButtonRun = SRunEnum.Pause;
            using (MqttSubscriber mqtt = new MqttSubscriber(MQTTSetting.SubTopic))
            {
                // MRS carries the run state, 2 after setting Pause. HS01 to HS04 carry the host
                // scale's material, tank, set value and live weight.
                Assert.True(mqtt.Received("{\"MRS\":2}"));
                // 12.5.ToString() follows the current culture, so the expected weight text is e.g.
                // "12,5" where a comma is the decimal separator.
                Assert.True(mqtt.Received("{\"HS01\":\"M11\",\"HS02\":\"T11\",\"HS03\":\"11\",\"HS04\":\"" + 12.5.ToString() + "\"}"));
            }
        }

        [Fact]
        public void StockReachesTheTanksWithTheirLowLevel()
        {
            TestStation.Orders();
            InsertBucket(1, "M11", 10);
            InsertBucket(2, "M12", 10);
            StationMachine machine = TestStation.Build();
            // the load at start first, so the call below is the one that brings the new values
            Assert.True(TestStation.WaitFor(() => machine.TanksRealTime.TankNotify_N101.BucketStock == "10"));
            // Bucket 1 drops to 49.9 and bucket 2 rises to 50.
            TestStation.Sql("UPDATE BucketStock SET Qty = CASE PlcBucketNo WHEN 1 THEN 49.9 ELSE 50 END");

            machine.GetMaterialBucketsStock();

            Assert.True(TestStation.WaitFor(() => machine.TanksRealTime.TankNotify_N102.BucketStock == "50"));
            Assert.True(TestStation.WaitFor(() => machine.TanksRealTime.TankNotify_N101.BucketStock == "49.9"));
            // Bucket 1 feeds tank N101 and bucket 2 feeds N102; 49.9 is low while 50 is not.
            Assert.True(machine.TanksRealTime.TankNotify_N101.LowLevel);
            Assert.False(machine.TanksRealTime.TankNotify_N102.LowLevel);
        }

        [Fact]
        public void BucketLockSignalLocksTheTank()
        {
            StationMachine machine = TestStation.Build();
            TankNotify tank = machine.TanksRealTime.TankNotify_N101;
            // the subscription is made in the background: repeat the edge until it is seen
            Assert.True(TestStation.WaitFor(() => { TestStation.Pulse(100, "BucketLock101"); return tank.BucketLock; }));
            Plc.Write(100, "BucketLock101", false);
            Assert.True(TestStation.WaitFor(() => !tank.BucketLock));
        }

        [Fact]
        public void BarcodeScanWritesTheBucketAndAddsTheStock()
        {
            TestStation.Orders();
            InsertBucket(1, "M11", 100);
            StationConfig config = TestStation.Config();
            // BarcodeScanner is "host:port". The test listens on that port, and the machine
            // connects to it when built.
            TcpListener scanner = new TcpListener(IPAddress.Loopback, int.Parse(config.SystemConfig["BarcodeScanner"].Split(':')[1]));
            scanner.Start();
            List<(DateTime at, string name, object value)> writes = new List<(DateTime, string, object)>();
            // Each write of the bucket number or OK flag gets a timestamp, so the reset delays can
            // be measured; the list is locked because writes come from the machine's threads.
            Action<int, string, object> record = (num, name, value) => { if (num == 100 && (name == "BucketNo" || name == "BarcodeScanningOK")) lock (writes) writes.Add((DateTime.Now, name, value)); };
            Plc.PCWrite += record;
            try
            {
                StationMachine machine = TestStation.Build(config);
                var accept = scanner.AcceptTcpClientAsync();
                Assert.True(accept.Wait(5000));
                TcpClient link = accept.Result;
                // Scans are sent as "material,quantity" lines ended by a bare line feed.
                StreamWriter send = new StreamWriter(link.GetStream()) { AutoFlush = true, NewLine = "\n" };
                // the light thread's first write is done, so the refusal meets the scan's write
                Assert.True(TestStation.WaitFor(() => Plc.Read(100, "Metering") != null));
                Thread.Sleep(300);

                // a refused write is retried and lands
                Plc.RefuseWrites = 1;
                send.WriteLine("M11,30");
                // One write is refused, yet the flag and the bucket both arrive and the counter is
                // back at 0, so the refused write was retried.
                Assert.True(TestStation.WaitFor(() => Equals(Plc.Read(100, "BarcodeScanningOK"), true) && Convert.ToInt32(Plc.Read(100, "BucketNo")) == 1));
                Assert.Equal(0, Plc.RefuseWrites);
                // 100 in stock plus the scanned 30.
                Assert.True(TestStation.WaitFor(() => Convert.ToDouble(TestStation.Sql("SELECT Qty FROM BucketStock WHERE PlcBucketNo = 1")) == 130));
                Assert.True(TestStation.WaitFor(() => Equals(Plc.Read(100, "BarcodeScanningOK"), false), 4000));
                Assert.True(TestStation.WaitFor(() => Convert.ToInt32(Plc.Read(100, "BucketNo")) == 0, 10000));
                lock (writes)
                {
                    DateTime on = writes.First(w => w.name == "BarcodeScanningOK" && Equals(w.value, true)).at;
                    // The OK flag falls back 1.5 to 3.5 seconds after it was set, and the last
                    // bucket write, back to 0, comes 7 to 10 seconds after it.
                    Assert.InRange((writes.First(w => Equals(w.value, false)).at - on).TotalSeconds, 1.5, 3.5);
                    Assert.InRange((writes.Last(w => w.name == "BucketNo").at - on).TotalSeconds, 7, 10);
                    writes.Clear();
                }

                // an unknown material: bucket 0, no OK flag
                send.WriteLine("XX9,5");
                // the flag would be written with the bucket, before it
                Assert.True(TestStation.WaitFor(() => { lock (writes) return writes.Any(w => w.name == "BucketNo"); }));
                lock (writes)
                {
                    // XX9 matches no seeded bucket, so bucket 0 is written with no OK flag.
                    Assert.Equal(0, Convert.ToInt32(writes.First(w => w.name == "BucketNo").value));
                    Assert.DoesNotContain(writes, w => w.name == "BarcodeScanningOK" && Equals(w.value, true));
                    writes.Clear();
                }

                // a locked tank: its bucket, no OK flag, no stock added; a refused write of the bucket alone is retried as it was
                Plc.Write(100, "BucketLock101", true);
                // The lock must reach the tank model before the scan, or the scan would be handled
                // as unlocked.
                Assert.True(TestStation.WaitFor(() => machine.TanksRealTime.TankNotify_N101.BucketLock));
                Plc.RefuseWrites = 1;
                send.WriteLine("M11,30");
                Assert.True(TestStation.WaitFor(() => Convert.ToInt32(Plc.Read(100, "BucketNo")) == 1));
                Assert.Equal(0, Plc.RefuseWrites);
                lock (writes) Assert.DoesNotContain(writes, w => w.name == "BarcodeScanningOK" && Equals(w.value, true));
                // A locked tank takes no stock, so the quantity stays at 130.
                Assert.Equal(130.0, Convert.ToDouble(TestStation.Sql("SELECT Qty FROM BucketStock WHERE PlcBucketNo = 1")));
                link.Close();
            }
            finally
            {
                Plc.PCWrite -= record;
                Plc.RefuseWrites = 0;
                scanner.Stop();
            }
        }

        [Fact]
        public void ModbusFunction65ReloadsTheScheduleAndOtherCodesAreRefused()
        {
            TestStation.Orders();
            StationMachine machine = TestStation.Build();
            // The order is inserted after Build, so it can reach ScheduleModels only through the
            // reload that function 65 starts.
            TestStation.Sql("INSERT INTO WorkOrder (WorkOrderNo, MachineID, LineNo, Batch, State, Sort) VALUES ('WM1', 1, 'A', 1, 1, 1)");
            Assert.DoesNotContain(machine.ScheduleModels, w => w.WorkOrderNo == "WM1");
            using (TcpClient client = new TcpClient())
            {
                client.Connect("127.0.0.1", 502);
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 5000;

                // Modbus TCP frame: transaction 7, protocol 0, length 4, which counts unit 1,
                // function 65 and the two data bytes.
                byte[] request = { 0, 7, 0, 0, 0, 4, 1, 65, 0x12, 0x34 };
                stream.Write(request, 0, request.Length);
                // The machine answers function 65 with an exact echo of the request.
                Assert.Equal(request, Read(stream, request.Length));
                Assert.True(TestStation.WaitFor(() => machine.ScheduleModels.ToList().Any(w => w.WorkOrderNo == "WM1")));

                // Function 3, read holding registers, for one register at address 0. The reply is
                // the exception form: function 0x83, code 1 (illegal function), length 3.
                byte[] read = { 0, 8, 0, 0, 0, 6, 1, 3, 0, 0, 0, 1 };
                stream.Write(read, 0, read.Length);
                Assert.Equal(new byte[] { 0, 8, 0, 0, 0, 3, 1, 0x83, 0x01 }, Read(stream, 9));
            }
        }

        [Fact]
        public void SqlCheckTouchesTheServiceOnlyWhenTheDatabaseIsDown()
        {
            // Mono's ServiceController throws, so reaching the service leaves its trace in the error log
            StationMachine machine = TestStation.Build();
            // With the database reachable, SQLServerStart must leave no new ServiceController line
            // in the log.
            int before = ServiceErrors();
            machine.SQLServerStart();
            Assert.Equal(before, ServiceErrors());

            StationConfig config = TestStation.Config();
            // The connection string's port 5432 is swapped for a free one, so the database check
            // fails and the service is reached; a string without "5432" would stay unchanged.
            config.SystemConfig["connstring"] = config.SystemConfig["connstring"].Replace("5432", TestStation.FreePort().ToString());
            StationMachine down = TestStation.Build(config);
            before = ServiceErrors();
            down.SQLServerStart();
            Assert.True(ServiceErrors() > before);
        }

        private static void InsertBucket(int bucketNo, string materialNo, double qty)
        {
            // The values bind to @p0, @p1 and @p2 by position; MachineID and ChannelType are fixed
            // at 1.
            TestStation.Sql("INSERT INTO BucketStock (MachineID, ChannelType, PlcBucketNo, MaterialNo, Qty) VALUES (1, 1, @p0, @p1, @p2)", bucketNo, materialNo, qty);
        }

        private static int ServiceErrors()
        {
            // Counts lines mentioning ServiceController across every Error*.txt in the Log folder
            // beside the test binaries; a missing folder counts as 0.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            if (!Directory.Exists(dir)) return 0;
            return Directory.GetFiles(dir, "Error*.txt").Sum(f => File.ReadAllLines(f).Count(l => l.Contains("ServiceController")));
        }

        private static byte[] Read(Stream stream, int count)
        {
            // Stream.Read may return fewer bytes than asked, so the loop runs until count bytes
            // are in. A return of 0 means the peer closed and raises EndOfStreamException.
            byte[] buffer = new byte[count];
            for (int n = 0; n < count;)
            {
                int r = stream.Read(buffer, n, count - n);
                if (r <= 0) throw new EndOfStreamException();
                n += r;
            }
            return buffer;
        }

        /// <summary>
        /// A minimal MQTT 3.1.1 subscriber: CONNECT, SUBSCRIBE at QoS 0, then collects the payloads of PUBLISH packets.
        /// </summary>
        private sealed class MqttSubscriber : IDisposable
        {
            private readonly TcpClient client = new TcpClient();
            private readonly NetworkStream stream;
            /// <summary>
            /// Filled by the reader thread and read by Received, so both sides lock it.
            /// </summary>
            private readonly List<string> payloads = new List<string>();

            public MqttSubscriber(string topic)
            {
                client.Connect(MQTTSetting.IP, MQTTSetting.port);
                stream = client.GetStream();
                stream.ReadTimeout = 5000;
                // CONNECT carries protocol name "MQTT", level 4 for 3.1.1, flags 2 for a clean
                // session, a 60-second keep-alive and a random client id of "T" plus 16 hex
                // digits. The reply must be CONNACK, 0x20.
                Send(0x10, Str("MQTT").Concat(new byte[] { 4, 2, 0, 60 }).Concat(Str("T" + Guid.NewGuid().ToString("N").Substring(0, 16))));
                Assert.Equal(0x20, ReadPacket(out _));
                // SUBSCRIBE is 0x82: type 8 with the flag bits 0010 that the protocol requires,
                // then packet id 1, the topic and requested QoS 0. The reply must be SUBACK, 0x90.
                Send(0x82, new byte[] { 0, 1 }.Concat(Str(topic)).Concat(new byte[] { 0 }));
                Assert.Equal(0x90, ReadPacket(out _));
                // The 5-second timeout only guards the handshake; the reader thread then blocks
                // until a packet arrives or the socket closes.
                stream.ReadTimeout = Timeout.Infinite;
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            // Only the type nibble is compared, so PUBLISH packets with any dup,
                            // QoS or retain bits are taken and all other packets are skipped.
                            if ((ReadPacket(out byte[] body) & 0xF0) != 0x30) continue;
                            // At QoS 0 there is no packet id, so the payload starts right after
                            // the two-byte topic length and the topic.
                            int topicLength = (body[0] << 8) | body[1];
                            lock (payloads) payloads.Add(Encoding.UTF8.GetString(body, 2 + topicLength, body.Length - 2 - topicLength));
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            // Repeats the action until the payload arrives: the machines of the MQTT tests share one MQTT client id,
            // so they take the link over from each other and a single message can be lost.
            public bool After(Action action, string payload)
            {
                for (int i = 0; i < 3; i++)
                {
                    action();
                    if (Received(payload, 2000)) return true;
                }
                return false;
            }

            public bool Received(string payload, int milliseconds = 5000)
            {
                // Payloads are never removed, so any matching message since the connect counts,
                // including one from an earlier action.
                return TestStation.WaitFor(() => { lock (payloads) return payloads.Contains(payload); }, milliseconds);
            }

            private int ReadPacket(out byte[] body)
            {
                // The remaining length takes seven bits per byte, lowest first, for as long as the
                // top bit is set: 0xC1 0x02 gives 65 + 2 × 128 = 321.
                int header = Read(stream, 1)[0];
                int length = 0;
                for (int shift = 0; ; shift += 7)
                {
                    int b = Read(stream, 1)[0];
                    length |= (b & 0x7F) << shift;
                    if ((b & 0x80) == 0) break;
                }
                body = Read(stream, length);
                return header;
            }

            private void Send(byte header, IEnumerable<byte> content)
            {
                // Encodes the length the same way: 321 gives 321 % 128 = 65 with 2 left over,
                // written as 0xC1, then 0x02.
                byte[] body = content.ToArray();
                List<byte> packet = new List<byte> { header };
                int length = body.Length;
                do
                {
                    byte b = (byte)(length % 128);
                    length /= 128;
                    packet.Add(length > 0 ? (byte)(b | 0x80) : b);
                } while (length > 0);
                packet.AddRange(body);
                stream.Write(packet.ToArray(), 0, packet.Count);
            }

            private static byte[] Str(string s)
            {
                // An MQTT string is a big-endian two-byte length followed by the UTF-8 bytes:
                // "MQTT" becomes 0, 4 and its four letters.
                byte[] data = Encoding.UTF8.GetBytes(s);
                return new[] { (byte)(data.Length >> 8), (byte)(data.Length & 0xFF) }.Concat(data).ToArray();
            }

            public void Dispose()
            {
                // Closing the socket makes the reader thread's blocked read throw, which ends that
                // thread through its catch.
                client.Close();
            }
        }
    }
}
