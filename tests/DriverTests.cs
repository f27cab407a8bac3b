using System;
using System.Net;
using System.Net.Sockets;
using IXTANIX.Communication.ModbusRTU;
using IXTANIX.Communication.ModbusTCP;
using Xunit;

namespace IXTANIX.Communication.Tests
{
    public class DriverTests
    {
        [Fact]
        public void TcpReadWithNoDeviceListeningThrowsNotImplemented()
        {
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

            Assert.Equal(64, Array.FindAll(buffer, value => value == 0xFF).Length);
            Assert.Equal(0, buffer[64]);
            Assert.Throws<IndexOutOfRangeException>(() => new ModbusRtuDeviceIXTANIX().InitBuffer(new int[63]));
        }
    }
}
