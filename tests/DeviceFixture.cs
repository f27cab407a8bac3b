using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using IXTANIX.Communication.ModbusRTU;
using ModbusDevice;

namespace IXTANIX.Communication.Tests
{
    // El equipo sustituto en el proceso de los tests: Modbus TCP en un puerto libre de 127.0.0.1 y
    // Modbus RTU (esclavo 7, 19200 8N2) en un par de pty hecho por socat
    public class DeviceFixture : IDisposable
    {
        public const byte SLAVE_ID = 7;
        public Device Device = new Device();
        public int TcpPort;
        public string HostTty;
        Process socat;
        string folder;

        public DeviceFixture()
        {
            // El host de los tests tiene hilos del pool bloqueados; sin más hilos, los tiempos de
            // espera de TcpClient y SerialPort, que corren en el pool, llegan tarde
            ThreadPool.SetMinThreads(8, 8);
            TcpPort = Device.StartTcp(0);
            folder = Directory.CreateTempSubdirectory().FullName;
            string deviceTty = Path.Combine(folder, "device.tty");
            HostTty = Path.Combine(folder, "host.tty");
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + deviceTty + " pty,raw,echo=0,link=" + HostTty);
            for (int i = 0; i < 100 && !(File.Exists(deviceTty) && File.Exists(HostTty)); i++)
                Thread.Sleep(50);
            Device.StartRtu(deviceTty, SLAVE_ID, (int)ModbusRtuDeviceIXTANIX.RtuSetupMode._19200_8N2);
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }
    }
}
