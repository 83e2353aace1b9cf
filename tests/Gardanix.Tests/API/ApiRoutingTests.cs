/*
 * Runs each API against a Router that also holds Wire, a fake transport that records every packet
 * the API sends and can answer it through a scripted Reply, so the answers re-enter the router as
 * if they came from the device. Sink instances subscribed to a shared EventAggregator collect what
 * the APIs publish. Line builds the router, wire and aggregator. Each test then adds the API under
 * test as a second processor, sets Reply, makes one call and asserts on Wire.Sent, the published
 * events and the call's result, with no wait between the call and the asserts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.API;
using Gardanix.Galileo.API.C3;
using Gardanix.Galileo.API.Control;
using Gardanix.Galileo.API.Events.Terminal;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;
using Xunit;

namespace Gardanix.Tests.API
{
    /// <summary>
    /// The APIs of 002 on a Router, as the USB connection joins them: what they send, and what a
    /// reply routed back raises on the event aggregator.
    /// </summary>
    public class ApiRoutingTests
    {
        /// <summary>
        /// Accepts every packet it is offered and appends it to Sent. If Reply returns a packet, it
        /// sends that packet back into Router before reporting OK, so the answer is handled while
        /// the request is still being processed.
        /// </summary>
        private class Wire : IProcessDataPacket
        {
            public readonly List<DataPacket> Sent = new List<DataPacket>();
            /// <summary>
            /// By default nothing is answered; tests replace this function to script the device.
            /// </summary>
            public System.Func<DataPacket, DataPacket> Reply = p => null;
            /// <summary>
            /// Must be set before any packet arrives, because a non-null reply is sent through it.
            /// </summary>
            public Router Router;

            public bool CanProcessPacket(DataPacket packet) => true;

            public ProcessResult ProcessPacket(DataPacket packet)
            {
                Sent.Add(packet);
                var reply = Reply(packet);
                if (reply != null)
                    Router.Send(reply);
                return ProcessResult.OK;
            }
        }

        /// <summary>
        /// Keeps every message of type T in arrival order, which lets tests use Single, Last or
        /// Count on Got.
        /// </summary>
        private class Sink<T> : IHandle<T>
        {
            public readonly List<T> Got = new List<T>();
            public void Handle(T message) => Got.Add(message);
        }

        /// <summary>
        /// The wire is registered first, so each test only has to add the API it exercises.
        /// </summary>
        private static (Router, Wire, EventAggregator) Line()
        {
            var router = new Router();
            var wire = new Wire { Router = router };
            router.AddProcessor(wire);
            return (router, wire, new EventAggregator());
        }

        [Fact]
        public void TerminalSendsTypedLineAndPublishesConsoleText()
        {
            var (router, wire, events) = Line();
            var terminal = new TerminalAPI(router, events) { IsEnabled = true };
            router.AddProcessor(terminal);
            var sink = new Sink<TerminalDataReceivedEvent>();
            events.Subscribe(sink);
            // Only the line request (first byte 1) is answered. The answer starts with 2, keeps
            // the same 4, 0 that the request carries and ends with the ASCII text ok and a
            // carriage return.
            wire.Reply = p => p.Payload[0] == 1
                ? new DataPacket(8, new byte[] { 2, 4, 0 }.Concat(Encoding.ASCII.GetBytes("ok\r")).ToArray())
                : null;

            // Characters go in one at a time, yet the first packet sent already holds l, s and 13,
            // so nothing goes out before the carriage return.
            foreach (var c in "ls\r")
                terminal.SendChar(c);

            var sent = wire.Sent.First();
            Assert.Equal(8, sent.ProtocolNumber);
            Assert.Equal(new byte[] { 1, 4, 0, (byte)'l', (byte)'s', 13 }, sent.Payload);
            Assert.Equal("ok\r", sink.Got.Single().Data);
        }

        [Fact]
        public void FirmwareWriteReportsProgressAndCompletesOnVerification()
        {
            var (router, wire, events) = Line();
            var firmware = new FirmwareAPI(router, events) { IsEnabled = true };
            router.AddProcessor(firmware);
            var progress = new Sink<FirmwareWriteProgressEvent>();
            events.Subscribe(progress);
            // The target acknowledges status, data and verification packets.
            wire.Reply = p => p.ProtocolNumber == 32 && p.Payload[0] >= 1 && p.Payload[0] <= 3
                ? new DataPacket(32, new byte[] { 4, 2, p.Payload[0], 1 })
                : null;
            // A 200-byte image holding the values 0 to 199.
            var image = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            FirmwareCompletionStatus? status = null;

            firmware.WriteFirmware(image, 0x4000, 1, 7, FirmwareVerificationMode.CRC, FirmwareFileType.BIN, s => status = s);

            Assert.Equal(FirmwareCompletionStatus.Complete, status);
            // Three full blocks carry 171 bytes and a fourth carries the remaining 29, so exactly
            // four data packets (first byte 2) are sent.
            Assert.Equal(4, wire.Sent.Count(p => p.Payload[0] == 2));  // 200 bytes in 57-byte blocks
            Assert.Equal(1.0, progress.Got.Last().PercentComplete);
            // Every progress event carries the module ID 7 that was passed to WriteFirmware.
            Assert.All(progress.Got, e => Assert.Equal(7, e.ModuleID));
        }

        [Fact]
        public void FirmwareVerifyFailureCancelsWithError()
        {
            var (router, wire, events) = Line();
            var firmware = new FirmwareAPI(router, events) { IsEnabled = true };
            router.AddProcessor(firmware);
            var errors = new Sink<MachineErrorReceivedEvent>();
            events.Subscribe(errors);
            // Status and data packets are acknowledged with a final 1, but the verification packet
            // (first byte 3) gets 128. That must end the write with Error and publish exactly one
            // VerifyFailed machine error.
            wire.Reply = p => p.ProtocolNumber != 32 || p.Payload[0] > 3 ? null
                : new DataPacket(32, new byte[] { 4, 2, p.Payload[0], (byte)(p.Payload[0] == 3 ? 128 : 1) });
            FirmwareCompletionStatus? status = null;

            // A 10-byte image needs only one data block before verification.
            firmware.WriteFirmware(new byte[10], 0, 1, 7, FirmwareVerificationMode.Checksum, FirmwareFileType.HEX, s => status = s);

            Assert.Equal(FirmwareCompletionStatus.Error, status);
            Assert.Equal("VerifyFailed", errors.Got.Single().ErrorMessage);
        }

        [Fact]
        public void SystemInfoRequestsModulesAndPublishesMachineErrors()
        {
            var (router, wire, events) = Line();
            var system = new SystemAPI(router, events) { IsEnabled = true };
            router.AddProcessor(system);
            var errors = new Sink<MachineErrorReceivedEvent>();
            events.Subscribe(errors);
            // Two modules are reported; every other request fails with a timeout error, and each
            // reply releases the next queued request.
            wire.Reply = p =>
            {
                // Only requests (first byte 1) on the system protocol are answered, and byte 3
                // selects the query.
                if (p.ProtocolNumber != system.ProtocolNumber || p.Payload[0] != 1) return null;
                switch (p.Payload[3])
                {
                    // The 0x0A query reports modules 5 and 9 in the last two bytes of its reply.
                    case 0x0A: return new DataPacket(system.ProtocolNumber, new byte[] { 0x0A, 4, 0, 2, 5, 9 });
                    default: return new DataPacket(system.ProtocolNumber, new byte[] { 2, 1, 0x02 });
                }
            };

            system.GetAllInfo(() => { });

            Assert.Equal(new byte[] { 5, 9 }, system.SystemInfo.Modules.Keys.OrderBy(k => k).ToArray());
            // Module 9 from that list is queried with 0x15 in byte 3 and its ID in byte 4.
            Assert.Contains(wire.Sent, p => p.Payload[0] == 1 && p.Payload[3] == 0x15 && p.Payload[4] == 9);
            // One failed machine-info request plus two failed requests for each of the two modules
            // gives 1 + 2 × 2 = 5 errors.
            Assert.Equal(5, errors.Got.Count);  // machine info, then details and devices of each module
            // Error number 2 is the last byte of the failure reply.
            Assert.All(errors.Got, e => Assert.Equal(("SystemAPI", (ushort)2), (e.Source, e.ErrorNumber)));
        }

        [Fact]
        public void C3FailedReadIsResentAsReadNeverAsWrite()
        {
            var (router, wire, events) = Line();
            var c3 = new C3API(router, events) { IsEnabled = true };
            router.AddProcessor(c3);
            // Every read or write is acknowledged as failed, echoing the tag and a value.
            wire.Reply = p => p.ProtocolNumber == 0x31 && (p.Payload[0] == 1 || p.Payload[0] == 2)
                ? new DataPacket(0x31, new byte[] { 4, p.Payload[0], 0, p.Payload[1], p.Payload[2], 0x34, 0x12, p.Payload[3] })
                : null;
            List<C3Parameter> read = null;

            // The tag 0x1F71 goes out low byte first (0x71, then 0x1F). Every attempt fails, yet
            // the callback must still run. In all, three read packets (first byte 2) are sent and
            // no packet with first byte 1.
            c3.ReadParameters(new List<C3Parameter> { new C3Parameter { Tag = 0x1F71 } }, r => read = r);

            Assert.NotNull(read);
            Assert.DoesNotContain(wire.Sent, p => p.Payload[0] == 1);
            Assert.Equal(3, wire.Sent.Count(p => p.Payload[0] == 2 && p.Payload[1] == 0x71 && p.Payload[2] == 0x1F));
        }

        [Fact]
        public void CommandWithNoAcknowledgementFailsInsteadOfBlocking()
        {
            var (router, wire, events) = Line();
            var control = new ControlAPI(router, events) { IsEnabled = true };
            router.AddProcessor(control);
            // The device never acknowledges; the command gives up after its 5 second wait.
            var sent = Task.Run(() => control.ExecuteCommand(0x0100, new Command { CommandID = 5 }, waitForAck: true));

            // Task.Run keeps the test thread free, and the 8000 ms bound leaves room beyond the
            // command's own wait before the test treats the command as stuck.
            Assert.True(sent.Wait(8000), "the command never returned");
            Assert.False(sent.Result);
            // Exactly one packet, on protocol 64, is sent, so the missing acknowledgement does not
            // cause a resend.
            Assert.Equal(64, wire.Sent.Single().ProtocolNumber);
        }

        [Fact]
        public void PacketsOutsideAnApiAreIgnored()
        {
            // The terminal is not added to the router here; its methods are called directly.
            var (router, _, events) = Line();
            var terminal = new TerminalAPI(router, events) { IsEnabled = true };

            // A packet on protocol 9 is refused outright.
            Assert.False(terminal.CanProcessPacket(new DataPacket(9, new byte[] { 2, 1, 0 })));
            // A packet built from a single byte is ignored, as is a protocol-8 packet whose first
            // byte is 7.
            Assert.Equal(ProcessResult.IGNORED, terminal.ProcessPacket(new DataPacket(new byte[] { 8 })));
            Assert.Equal(ProcessResult.IGNORED, terminal.ProcessPacket(new DataPacket(8, new byte[] { 7, 1, 0 })));
            terminal.IsEnabled = false;
            // Once disabled, the terminal refuses even the protocol-8 packet with first byte 2
            // that it would otherwise take.
            Assert.False(terminal.CanProcessPacket(new DataPacket(8, new byte[] { 2, 1, 0 })));
        }

        [Fact]
        public void Crc16MatchesTheCcittCheckValue()
        {
            // The nine ASCII digits 1 to 9 are the usual check input, and 0x29B1 is the CCITT
            // result expected for them.
            Assert.Equal(0x29B1, CRC.ComputeCRC16(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
