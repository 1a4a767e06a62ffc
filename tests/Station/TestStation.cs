using CommonControl;
using ControllerLib.Business.Component;
using Npgsql;
using Opc.Ua.Reference.Client.Device;
using Station;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Station
{
    /// <summary>
    /// Builds the station as the start does (station.json beside the tests), with a clean PLC and database rows of the test's own.
    /// </summary>
    public static class TestStation
    {
        public const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=controller;Username=postgres;Password=postgres";

        // Every machine keeps a pool thread busy for good (its MQTT loop), so the pool is given room for them
        static TestStation()
        {
            ThreadPool.SetMinThreads(64, 64);
        }

        public static StationConfig Config(bool broker = false)
        {
            StationConfig config = StationConfig.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "station.json"));
            // every machine gets its own scanner port, so scanners of earlier machines stay apart
            config.SystemConfig["BarcodeScanner"] = "127.0.0.1:" + FreePort();
            // all machines share one MQTT client id and take the broker's link over from each other, so only those of
            // the MQTT tests reach the broker
            if (!broker) config.MQTTSetting["port"] = SinkPort;
            return config;
        }

        public static StationMachine Build(StationConfig config = null)
        {
            Plc.Reset();
            MachineAttribute.SystemButtonRun = SRunEnum.Reset;
            return (config ?? Config()).CreateMachine();
        }

        // A broker that answers every MQTT CONNECT and drops what it is sent
        private static readonly int SinkPort = StartSink();

        private static int StartSink()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        try
                        {
                            NetworkStream stream = client.GetStream();
                            stream.Write(new byte[] { 0x20, 2, 0, 0 }, 0, 4);
                            byte[] buffer = new byte[4096];
                            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                        }
                        catch (Exception) { }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static object Sql(string sql, params object[] values)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Empties the tables, then adds orders (number, line, batch, sort) of machine 1, each with a formula of two
        /// sections on both host scales (material M{scale}{section}, set value 10 * scale + section).
        /// </summary>
        public static void Orders(params (string no, string line, int batch, int sort)[] orders)
        {
            Sql("DELETE FROM WorkOrder; DELETE FROM FormulaDetail; DELETE FROM WeighingRecord; DELETE FROM BucketStock; DELETE FROM AppConfig");
            foreach (var o in orders)
            {
                Sql("INSERT INTO WorkOrder (WorkOrderNo, MachineID, LineNo, Batch, State, Sort) VALUES (@p0, 1, @p1, @p2, 1, @p3)", o.no, o.line, o.batch, o.sort);
                Sql("INSERT INTO FormulaDetail (WorkOrderNo, ScaleType, Section, MaterialNo, TankNo, SetValue) " +
                    "SELECT @p0, s, sec, 'M' || s || sec, 'T' || s || sec, 10 * s + sec FROM generate_series(1, 2) s, generate_series(1, 2) sec", o.no);
            }
        }

        public static int State(string workOrderNo)
        {
            return Convert.ToInt32(Sql("SELECT State FROM WorkOrder WHERE WorkOrderNo = @p0", workOrderNo));
        }

        /// <summary>
        /// The PLC sets a signal: false first, so the change to true is seen.
        /// </summary>
        public static void Pulse(int server, string item)
        {
            Plc.Write(server, item, false);
            Plc.Write(server, item, true);
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
