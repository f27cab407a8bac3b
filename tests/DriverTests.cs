/*
 * Each driver is run against the in-process device from DeviceFixture, over TCP and over RTU
 * through the Theory data. The tests cover reads, writes, the EEPROM save, device identification,
 * shared use from several threads and how failures surface. IClassFixture gives all tests in the
 * class one fixture, so they share the device tables, and xUnit runs tests of one class one after
 * another. Each test either sets table values directly and checks what the driver returns, or
 * calls the driver and then inspects the tables.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IXTANIX.Communication.ModbusRTU;
using IXTANIX.Communication.ModbusTCP;
using Xunit;

namespace IXTANIX.Communication.Tests
{
    public class DriverTests : IClassFixture<DeviceFixture>
    {
        DeviceFixture fixture;

        public DriverTests(DeviceFixture fixture)
        {
            this.fixture = fixture;
        }

        // Driver configurado contra el equipo sustituto, con su tabla a cero
        dynamic Driver(string link, byte slaveID = DeviceFixture.SLAVE_ID)
        {
            // The tables are shared by every test through the fixture, so clearing them here keeps
            // values from an earlier test out of the next one.
            Array.Clear(fixture.Device.Coils);
            Array.Clear(fixture.Device.Holding);
            Array.Clear(fixture.Device.Input);
            if (link == "tcp")
            {
                ModbusTcpDeviceIXTANIX tcp = new ModbusTcpDeviceIXTANIX();
                tcp.Setup("127.0.0.1", fixture.TcpPort);
                return tcp;
            }
            ModbusRtuDeviceIXTANIX rtu = new ModbusRtuDeviceIXTANIX();
            rtu.Setup(fixture.HostTty, slaveID, (int)ModbusRtuDeviceIXTANIX.RtuSetupMode._19200_8N2);
            return rtu;
        }

        [Theory, InlineData("tcp"), InlineData("rtu")]
        public void GetDeviceIDReadsTheIdentificationRegisters(string link)
        {
            dynamic driver = Driver(link);
            fixture.Device.Input[89] = 3;
            fixture.Device.Input[90] = 17;
            fixture.Device.Input[92] = 0x23;
            fixture.Device.Holding[88] = 4711;

            // The driver is expected to give IDEquipo from input 90 and VersionDatos from input
            // 89. It should give both 0x2F and 0x3F from input 92 = 0x23, and NumeroSerie from
            // holding 88.
            DeviceIDIXTANIX id = driver.GetDeviceID();

            Assert.Equal(17, id.IDEquipo);
            Assert.Equal(3, id.VersionDatos);
            Assert.Equal(0x2F, id.VersionBase);
            Assert.Equal(0x3F, id.VersionLCD);
            Assert.Equal(4711, id.NumeroSerie);
        }

        [Theory, InlineData("tcp"), InlineData("rtu")]
        public void ReadsReturnCoilsInputAndHoldingRegisters(string link)
        {
            dynamic driver = Driver(link);
            fixture.Device.Coils[1] = true;
            fixture.Device.Coils[9] = true;
            fixture.Device.Input[5] = 0x1234;
            fixture.Device.Holding[6] = 0xBEEF;

            // Ten coils span two bytes of the answer. Coil 1 is bit 1 of the first byte, and coil
            // 9 (8 + 1) is bit 1 of the second byte, so this checks the bit order across the byte
            // boundary.
            Assert.Equal(new[] { false, true, false, false, false, false, false, false, false, true },
                         (bool[])driver.ReadCoilsPacket((UInt16)0, (UInt16)10));
            Assert.Equal(new[] { 0x1234 }, (int[])driver.ReadInputPacket(5, 1));
            // Reading two registers from address 5 gives register 5, which is cleared to 0,
            // followed by register 6 = 0xBEEF. This checks both the order of registers and the
            // high-byte-first assembly.
            Assert.Equal(new[] { 0, 0xBEEF }, (int[])driver.ReadHoldingPacket(5, 2));
        }

        [Theory, InlineData("tcp"), InlineData("rtu")]
        public void WritesReachCoilAndHoldingRegisters(string link)
        {
            dynamic driver = Driver(link);

            driver.WriteCoilsPacket(11, true);
            driver.WriteHoldingPacket(12, 0xA55A);
            driver.WriteMultipleHoldingPacket(13, new[] { 1, 2, 3 });

            Assert.True(fixture.Device.Coils[11]);
            Assert.Equal(0xA55A, fixture.Device.Holding[12]);
            // The range 13..16 covers registers 13, 14 and 15, one for each value written.
            Assert.Equal(new[] { 1, 2, 3 }, fixture.Device.Holding[13..16]);
        }

        [Theory, InlineData("tcp"), InlineData("rtu")]
        public void WriteDataInEEPROMWritesTheSaveCommandToRegister65(string link)
        {
            Driver(link).WriteDataInEEPROM();

            Assert.Equal(0x005D, fixture.Device.Holding[65]);
        }

        [Theory, InlineData("tcp"), InlineData("rtu")]
        public void ThreadsSharingADriverTakeTurns(string link)
        {
            // Cada hilo escribe y lee su registro; una lectura con el enlace ocupado vuelve vacía, y
            // una escritura que espera sin fin no acaba (así gira el código optimizado, -c Release)
            dynamic driver = Driver(link);

            // The parallel loop runs inside Task.Run so that the Wait below can detect a hang
            // through its timeout. Each of the four threads owns register 100 + thread and does
            // five rounds.
            Task turns = Task.Run(() => Parallel.For(0, 4, new ParallelOptions { MaxDegreeOfParallelism = 4 }, thread =>
            {
                for (int i = 1; i <= 5; i++)
                {
                    driver.WriteHoldingPacket(100 + thread, i);
                    int[] read = driver.ReadHoldingPacket(100 + thread, 1);
                    // No other thread writes this register, so any read that is not empty must
                    // show this thread's latest value.
                    Assert.True(read.Length == 0 || read[0] == i);
                }
            }));

            Assert.True(turns.Wait(TimeSpan.FromSeconds(30)));
            // A final value of 5 in every register shows that every last write reached the device,
            // even when some reads came back empty.
            Assert.Equal(new[] { 5, 5, 5, 5 }, fixture.Device.Holding[100..104]);
        }

        [Fact]
        public void FailuresReachTheCallerAsNotImplemented()
        {
            // Sin Setup, con otro esclavo RTU (sin respuesta) y fuera de la tabla (excepción Modbus 2)
            ModbusRtuDeviceIXTANIX otherSlave = Driver("rtu", DeviceFixture.SLAVE_ID + 1);
            ModbusTcpDeviceIXTANIX tcp = Driver("tcp");

            Assert.Throws<NotImplementedException>(() => new ModbusTcpDeviceIXTANIX().ReadInputPacket(0, 1));
            Assert.Throws<NotImplementedException>(() => otherSlave.ReadInputPacket(0, 1));
            // The read starts at 499 with 2 registers, and 499 + 2 = 501 exceeds the 500-entry
            // table, so the device answers with Modbus exception 2.
            Assert.Throws<NotImplementedException>(() => tcp.ReadHoldingPacket(ModbusDevice.Device.TABLE_SIZE - 1, 2));
        }

        [Fact]
        public void TcpReadWithNoDeviceListeningThrowsNotImplemented()
        {
            // Port 0 lets the system pick a free port. Stopping the listener right away leaves a
            // port on which nothing listens, so the driver's connection is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ModbusTcpDeviceIXTANIX driver = new ModbusTcpDeviceIXTANIX();
            driver.Setup("127.0.0.1", port);

            Assert.Throws<NotImplementedException>(() => driver.ReadHoldingPacket(0, 1));
        }

        [Fact]
        public void InitBufferFillsSixtyFourElementsAndNeedsThem()
        {
            int[] buffer = new int[ModbusRtuDeviceIXTANIX.MAX_BUFFER_SIZE + 1];
            new ModbusRtuDeviceIXTANIX().InitBuffer(buffer);

            // A 65-element array shows that exactly 64 elements become 0xFF and element 64 stays
            // 0. A 63-element array shows that fewer than 64 elements make InitBuffer throw.
            Assert.Equal(64, Array.FindAll(buffer, value => value == 0xFF).Length);
            Assert.Equal(0, buffer[64]);
            Assert.Throws<IndexOutOfRangeException>(() => new ModbusRtuDeviceIXTANIX().InitBuffer(new int[63]));
        }
    }
}
