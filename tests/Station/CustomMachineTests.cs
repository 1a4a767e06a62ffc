/*
 * Plays the PLC against a StationMachine. TestStation seeds work orders and configuration and
 * builds the machine, and Pulse and Plc.Write raise PLC signals. Each test then checks the
 * machine's order model, the values it wrote back as seen through Plc.Read, and the WorkOrder
 * table through TestStation.State and Sql. In the helpers, servers 1 and 2 are the two scales, and
 * Section chains Ready, a call on line A and Discharged. As the tests trace, the third field of a
 * seeded order is its number of batches and the fourth is the order in which orders are picked.
 */
using CommonControl;
using ControllerLib.Business.Component;
using ControllerLib.Business.Enum;
using ControllerLib.Business.Model;
using Newtonsoft.Json.Linq;
using Opc.Ua.Reference.Client.Device;
using Station;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests.Station
{
    /// <summary>
    /// The production jobs of the machine, driven as the PLC and checked on the PLC, the machine and the database.
    /// </summary>
    public class CustomMachineTests
    {
        // Builds a machine for the given lines (A when none) and starts it
        private static StationMachine Start(params string[] lines)
        {
            StationConfig config = TestStation.Config();
            config.MachineAttribute["Lines"] = new JArray(lines.Length == 0 ? new[] { "A" } : lines);
            StationMachine machine = TestStation.Build(config);
            // SystemStart loads the next order and writes the formulas; tests that only need the
            // PLC links build without it.
            machine.SystemStart();
            return machine;
        }

        // Both scales report ready for the waiting section
        private static void Ready()
        {
            TestStation.Pulse(1, "KeepReady");
            TestStation.Pulse(2, "KeepReady");
        }

        // Both scales report their discharge complete
        private static void Discharged()
        {
            TestStation.Pulse(1, "DischargeComplete");
            TestStation.Pulse(2, "DischargeComplete");
        }

        // One whole section of line A: ready, call, discharged
        private static void Section()
        {
            Ready();
            TestStation.Pulse(100, "A_CallRequest");
            Discharged();
        }

        private static SectionDischargeEnum[] Sections(WorkOrderModel order)
        {
            return order.SectionDischarges.Select(s => s.SectionDischargeStatus).ToArray();
        }

        /// <summary>
        /// true.Equals is false for null, so an item that was never written counts as neither true
        /// nor false. IsFalse therefore proves that a false was written, not only that true is
        /// gone.
        /// </summary>
        private static bool IsTrue(int server, string item)
        {
            return true.Equals(Plc.Read(server, item));
        }

        private static bool IsFalse(int server, string item)
        {
            return false.Equals(Plc.Read(server, item));
        }

        /// <summary>
        /// W0 would be picked first but its state 3 keeps it out. W1 (pick 1) beats W2 (pick 2),
        /// and with one line only one order is loaded, so W1 goes to state 2 and W2 stays at 1. The
        /// seeded formulas name materials by scale and section, e.g. M11 for scale 1, section 1,
        /// with set value 11.
        /// </summary>
        [Fact]
        public void StartPutsTheNextOrderOfTheLineInProductionAndSendsEachScaleItsFormula()
        {
            TestStation.Orders(("W0", "A", 1, 0), ("W2", "A", 1, 2), ("W1", "A", 2, 1));
            TestStation.Sql("UPDATE WorkOrder SET State = 3 WHERE WorkOrderNo = 'W0'");

            StationMachine machine = Start();

            WorkOrderModel order = Assert.Single(machine.Orders);
            Assert.Equal("W1", order.WorkOrderNo);
            Assert.Equal(WorkOrderProductionEnum.InProduction, order.WorkOrderProductionEnum);
            Assert.Equal(2, TestStation.State("W1"));
            Assert.Equal(1, TestStation.State("W2"));
            Assert.Equal("M11", Plc.Read(1, "MaterialNo"));
            Assert.Equal("T11", Plc.Read(1, "TankNo"));
            Assert.Equal(11.0, Convert.ToDouble(Plc.Read(1, "SetValue")));
            Assert.True(IsTrue(1, "Start"));
            Assert.Equal("M21", Plc.Read(2, "MaterialNo"));
            Assert.Equal(21.0, Convert.ToDouble(Plc.Read(2, "SetValue")));
        }

        /// <summary>
        /// Either way, the discharge waits for both scales and the call. Called first, the section
        /// is only flagged RemoteCall, and one ready scale still writes nothing. The result is the
        /// first section discharging, Discharge written on both scales and the call acknowledged.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CallDischargesTheSectionOnceEveryScaleIsReady(bool callFirst)
        {
            TestStation.Orders(("W1", "A", 1, 1));
            StationMachine machine = Start();
            WorkOrderModel order = machine.Orders[0];

            if (callFirst)
            {
                // a call before the scales are ready is only recorded on the section
                TestStation.Pulse(100, "A_CallRequest");
                Assert.True(order.SectionDischarges[0].RemoteCall);
                TestStation.Pulse(1, "KeepReady");
                Assert.Null(Plc.Read(1, "Discharge"));
                TestStation.Pulse(2, "KeepReady");
            }
            else
            {
                Ready();
                Assert.Null(Plc.Read(1, "Discharge"));
                TestStation.Pulse(100, "A_CallRequest");
            }

            Assert.Equal(new[] { SectionDischargeEnum.Discharging, SectionDischargeEnum.WaitingDischarge }, Sections(order));
            Assert.True(IsTrue(1, "Discharge"));
            Assert.True(IsTrue(2, "Discharge"));
            Assert.True(IsTrue(100, "A_CallAck"));
        }

        /// <summary>
        /// Two batches of two sections each. After the second section the batch becomes 2, both
        /// sections return to WaitingDischarge, each scale's ready and complete flags are cleared,
        /// the formulas go back to the first section (M11, M21) and WorkOrderBatchChange reports
        /// ("W1", 2). After the fourth section the order leaves the list, its row reaches state 3
        /// and the event reports ("", 0).
        /// </summary>
        [Fact]
        public void DischargeCompleteOnEveryScaleStartsTheNextBatchAndEndsTheOrderAfterTheLast()
        {
            TestStation.Orders(("W1", "A", 2, 1));
            StationMachine machine = Start();
            WorkOrderModel order = machine.Orders[0];
            List<(string, int)> changes = new List<(string, int)>();
            machine.WorkOrderBatchChange += (no, batch) => changes.Add((no, batch));

            Section();
            // scale 1 is already weighing its second section
            Assert.Equal("M12", Plc.Read(1, "MaterialNo"));
            Assert.Equal(new[] { SectionDischargeEnum.Complete, SectionDischargeEnum.WaitingDischarge }, Sections(order));
            Section();

            Assert.Equal(2, order.CurrentBatch);
            Assert.Equal(new[] { SectionDischargeEnum.WaitingDischarge, SectionDischargeEnum.WaitingDischarge }, Sections(order));
            Assert.All(order.SectionDischarges.SelectMany(s => s.ScaleDischarges), k => Assert.False(k.KeepReady || k.DischargeComplete));
            Assert.Equal("M11", Plc.Read(1, "MaterialNo"));
            Assert.Equal("M21", Plc.Read(2, "MaterialNo"));
            Assert.Equal(("W1", 2), changes.Last());

            Section();
            Section();

            Assert.Empty(machine.Orders);
            Assert.Equal(3, TestStation.State("W1"));
            Assert.Equal(("", 0), changes.Last());
        }

        /// <summary>
        /// TargetBatch is lowered from 3 to 1 while running: the order leaves after one batch, but
        /// its row goes back to state 1 instead of 3.
        /// </summary>
        [Fact]
        public void LoweredTargetBatchEndsTheOrderAsDispatchable()
        {
            TestStation.Orders(("W1", "A", 3, 1));
            StationMachine machine = Start();
            machine.Orders[0].TargetBatch = 1;

            Section();
            Section();

            Assert.Empty(machine.Orders);
            Assert.Equal(1, TestStation.State("W1"));
        }

        [Fact]
        public void RemoteModeWritesDischargeCompleteAndSwitchesBatchWhenThatHandshakeCompletes()
        {
            TestStation.Orders(("W1", "A", 2, 1));
            StationMachine machine = Start();
            machine.SystemState.Remote = true;
            WorkOrderModel order = machine.Orders[0];
            // the batch of the order at each write of the handshake
            List<int> batches = new List<int>();
            // PCWrite is a static event, so the handler is removed in finally and does not reach
            // other tests.
            Action<int, string, object> onWrite = (num, name, value) => { if (num == 100 && name == "A_DischargeComplete") batches.Add(order.CurrentBatch); };
            Plc.PCWrite += onWrite;
            try
            {
                Section();
                batches.Clear();
                Section();
            }
            finally
            {
                Plc.PCWrite -= onWrite;
            }

            // Only one handshake write came during the second section, and it came while the batch
            // was still 1. So the switch to batch 2 waits until the write has completed.
            Assert.Equal(new[] { 1 }, batches);
            Assert.True(IsTrue(100, "A_DischargeComplete"));
            Assert.Equal(2, order.CurrentBatch);
            Assert.Equal(new[] { SectionDischargeEnum.WaitingDischarge, SectionDischargeEnum.WaitingDischarge }, Sections(order));
        }

        /// <summary>
        /// Line B's order waits while A produces. Its call is acknowledged and kept on the order as
        /// Call without starting it. When A's single batch ends, A's row reaches state 3 and B
        /// becomes the only order, in production and current.
        /// </summary>
        [Fact]
        public void CallOfTheWaitingLineIsRecordedAndProducedAfterTheBatchOfTheOther()
        {
            TestStation.Orders(("WA", "A", 1, 1), ("WB", "B", 1, 1));
            StationMachine machine = Start("A", "B");
            WorkOrderModel b = machine.Orders.Single(o => o.WorkOrderNo == "WB");
            Assert.Equal(WorkOrderProductionEnum.WaitProduction, b.WorkOrderProductionEnum);

            TestStation.Pulse(100, "B_CallRequest");
            Assert.True(b.Call);
            Assert.Equal(WorkOrderProductionEnum.WaitProduction, b.WorkOrderProductionEnum);
            Assert.True(IsTrue(100, "B_CallAck"));

            Section();
            Section();

            Assert.Same(b, Assert.Single(machine.Orders));
            Assert.Equal(WorkOrderProductionEnum.InProduction, b.WorkOrderProductionEnum);
            Assert.Equal("WB", machine.CurrentWorkOrder.WorkOrderNo);
            Assert.Equal(3, TestStation.State("WA"));
        }

        /// <summary>
        /// With two lines configured, the new batch number is copied into every section formula of
        /// every scale.
        /// </summary>
        [Fact]
        public void NextBatchOnTwoLinesReachesTheSectionFormulas()
        {
            TestStation.Orders(("WA", "A", 2, 1));
            StationMachine machine = Start("A", "B");
            WorkOrderModel a = machine.Orders[0];

            Section();
            Section();

            Assert.Equal(2, a.CurrentBatch);
            Assert.All(a.ScaleFormulaModels.SelectMany(f => f.SectionFormulaModels), f => Assert.Equal(2, f.CurrentBatch));
        }

        /// <summary>
        /// A background loop writes the lights, so each change is awaited with a timeout. Conduit1
        /// on scale 1 sets Metering, and Discharging stays on from the call until both scales
        /// report discharge complete.
        /// </summary>
        [Fact]
        public void LightsFollowMeteringAndDischarging()
        {
            TestStation.Orders(("W1", "A", 1, 1));
            Start();

            Plc.Write(1, "Conduit1", true);
            Assert.True(TestStation.WaitFor(() => IsTrue(100, "Metering"), 3000));
            Plc.Write(1, "Conduit1", false);
            Assert.True(TestStation.WaitFor(() => IsFalse(100, "Metering"), 3000));

            Ready();
            TestStation.Pulse(100, "A_CallRequest");
            Assert.True(TestStation.WaitFor(() => IsTrue(100, "Discharging"), 3000));
            Discharged();
            Assert.True(TestStation.WaitFor(() => IsFalse(100, "Discharging"), 3000));
        }

        /// <summary>
        /// The machine is only built, not started. The test expects it to reread RemoteDBIP from
        /// the shared config on each check: a port from FreePort, where nothing is expected to
        /// listen, raises RemoteDatabaseLost on server 1000, and the old address clears it.
        /// </summary>
        [Fact]
        public void DatabaseAlarmIsWrittenWhenTheRemoteDatabaseIsLostAndClearedWhenItReturns()
        {
            StationConfig config = TestStation.Config();
            TestStation.Build(config);
            string reachable = config.SystemConfig["RemoteDBIP"];

            config.SystemConfig["RemoteDBIP"] = "127.0.0.1:" + TestStation.FreePort();
            Assert.True(TestStation.WaitFor(() => IsTrue(1000, "RemoteDatabaseLost"), 4000));
            config.SystemConfig["RemoteDBIP"] = reachable;
            Assert.True(TestStation.WaitFor(() => IsFalse(1000, "RemoteDatabaseLost"), 4000));
        }

        [Fact]
        public void CheckCompleteWritesAWeighingRecord()
        {
            TestStation.Orders(("W1", "A", 1, 1));
            Start();

            Plc.Write(1, "ScaleValue", 11.2);
            // The record joins order W1, batch 1, scale type 1, material M11, set value 11 and the
            // weighed 11.2 taken from ScaleValue.
            TestStation.Pulse(1, "CheckComplete");

            Assert.Equal("W1,1,1,M11,11,11.2", TestStation.Sql(
                "SELECT WorkOrderNo || ',' || Batch || ',' || ScaleType || ',' || MaterialNo || ',' || SetValue || ',' || WeighValue FROM WeighingRecord"));
        }

        [Fact]
        public void WorkOrderEndRemovesTheOrderAndTheNextStartLoadsTheNext()
        {
            TestStation.Orders(("W1", "A", 2, 1), ("W2", "A", 1, 2));
            StationMachine machine = Start();
            List<(string, int)> changes = new List<(string, int)>();
            machine.WorkOrderBatchChange += (no, batch) => changes.Add((no, batch));

            // WorkOrderEnd(false, ...) takes the order out at once and reports ("", 0); the next
            // SystemStart picks W2 and sets its row to state 2.
            machine.WorkOrderEnd(false, "W1");
            Assert.Empty(machine.Orders);
            Assert.Equal(("", 0), changes.Last());

            machine.SystemStart();
            Assert.Equal("W2", Assert.Single(machine.Orders).WorkOrderNo);
            Assert.Equal(2, TestStation.State("W2"));
        }

        [Fact]
        public void RunningSignalGivesRunAndStopHandshakeGivesPause()
        {
            // Without SystemStart, Running on server 100 sets the static SystemButtonRun to Run.
            // The PC stop handshake writes StopRequest and switches it to Pause.
            StationMachine machine = TestStation.Build();

            Plc.Write(100, "Running", true);
            Assert.Equal(SRunEnum.Run, MachineAttribute.SystemButtonRun);

            machine.PCRequestHandshakeStop.Start();
            Assert.True(IsTrue(100, "StopRequest"));
            Assert.Equal(SRunEnum.Pause, MachineAttribute.SystemButtonRun);
        }
    }
}
