// Ejemplo de uso de los drivers: ModbusExample tcp HOST PUERTO | ModbusExample rtu PUERTO_SERIE SLAVEID MODO
using System;
using IXTANIX.Communication;
using IXTANIX.Communication.ModbusRTU;
using IXTANIX.Communication.ModbusTCP;

namespace ModbusExample
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // Configuración del enlace
                dynamic device;
                // Only "tcp" selects Modbus TCP, and any other first argument takes the RTU
                // branch. Missing arguments throw IndexOutOfRangeException, which the catch below
                // prints, and the program then exits with 1.
                if (args[0] == "tcp")
                {
                    ModbusTcpDeviceIXTANIX tcp = new ModbusTcpDeviceIXTANIX();
                    tcp.Setup(args[1], int.Parse(args[2]));
                    device = tcp;
                }
                else
                {
                    ModbusRtuDeviceIXTANIX rtu = new ModbusRtuDeviceIXTANIX();
                    // The slave id must parse as a byte (0 to 255). The mode is a number such as
                    // the value of RtuSetupMode._19200_8N2 that the tests pass.
                    rtu.Setup(args[1], byte.Parse(args[2]), int.Parse(args[3]));
                    int[] buffer = new int[ModbusRtuDeviceIXTANIX.MAX_BUFFER_SIZE];
                    // InitBuffer writes 64 elements, so the buffer must hold at least that many.
                    // The tests show a shorter array throws and show each filled element is 0xFF,
                    // which is the value printed next.
                    rtu.InitBuffer(buffer);
                    Console.WriteLine("InitBuffer: " + buffer.Length + " x 0x" + buffer[0].ToString("X2"));
                    device = rtu;
                }
                Console.WriteLine("Mode: " + device.Mode);

                // Identificación del equipo
                DeviceIDIXTANIX id = device.GetDeviceID();
                Console.WriteLine("IDEquipo " + id.IDEquipo + ", VersionDatos " + id.VersionDatos + ", VersionBase 0x" + id.VersionBase.ToString("X2")
                                  + ", VersionLCD 0x" + id.VersionLCD.ToString("X2") + ", NumeroSerie " + id.NumeroSerie);

                // Lecturas
                Console.WriteLine("Coils 0-3: " + string.Join(" ", (bool[])device.ReadCoilsPacket((UInt16)0, (UInt16)4)));
                Console.WriteLine("Input 89-92: " + string.Join(" ", (int[])device.ReadInputPacket(89, 4)));
                Console.WriteLine("Holding 88: " + string.Join(" ", (int[])device.ReadHoldingPacket(88, 1)));

                // Escrituras y guardado en EEPROM
                device.WriteCoilsPacket(5, true);
                device.WriteHoldingPacket(10, 1234);
                device.WriteMultipleHoldingPacket(20, new int[] { 1, 2, 3 });
                device.WriteDataInEEPROM();

                // Lectura de lo escrito
                Console.WriteLine("Coil 5: " + device.ReadCoilsPacket((UInt16)5, (UInt16)1)[0]);
                Console.WriteLine("Holding 10: " + device.ReadHoldingPacket(10, 1)[0]);
                Console.WriteLine("Holding 20-22: " + string.Join(" ", (int[])device.ReadHoldingPacket(20, 3)));
                // Register 65 is where WriteDataInEEPROM writes its save command, which the tests
                // show is 0x005D; it prints here as four hex digits.
                Console.WriteLine("Holding 65: 0x" + ((int)device.ReadHoldingPacket(65, 1)[0]).ToString("X4"));
                return 0;
            }
            catch (Exception e)
            {
                // Driver failures arrive here as exceptions, which the tests show are
                // NotImplementedException, and give exit code 1.
                Console.WriteLine(e);
                return 1;
            }
        }
    }
}
