// Sustituye al equipo IXTANIX: una tabla de coils, registros holding y registros input que responde
// a las funciones Modbus 1, 3, 4, 5, 6 y 16 por TCP (127.0.0.1) y por RTU (puerto serie).
// Uso: ModbusDevice tcp PUERTO [valores] | ModbusDevice rtu PUERTO_SERIE SLAVEID MODO [valores]
// con valores como input:92=0x23 holding:88=4711 coil:2=1
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EasyModbus;

namespace ModbusDevice
{
    public class Device
    {

        //Variables Publicas
        public const int TABLE_SIZE = 500;
        public bool[] Coils = new bool[TABLE_SIZE];
        public int[] Holding = new int[TABLE_SIZE];
        public int[] Input = new int[TABLE_SIZE];


        //Metodos Publicos
        static void Main(string[] args)
        {
            Device device = new Device();
            for (int i = args[0] == "tcp" ? 2 : 4; i < args.Length; i++)
            {
                string[] value = args[i].Split(':', '=');
                int address = int.Parse(value[1]);
                int data = Convert.ToInt32(value[2], value[2].StartsWith("0x") ? 16 : 10);
                switch (value[0])
                {
                    case "coil": device.Coils[address] = data != 0; break;
                    case "holding": device.Holding[address] = data; break;
                    case "input": device.Input[address] = data; break;
                }
            }
            if (args[0] == "tcp")
                Console.WriteLine("Modbus TCP on 127.0.0.1:" + device.StartTcp(int.Parse(args[1])));
            else
            {
                device.StartRtu(args[1], byte.Parse(args[2]), int.Parse(args[3]));
                Console.WriteLine("Modbus RTU on " + args[1] + ", slave " + args[2]);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        // Atiende Modbus TCP en 127.0.0.1 y devuelve el puerto (0 toma uno libre)
        public int StartTcp(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Background(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Background(() => ServeTcp(client));
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // Atiende Modbus RTU en el puerto serie con el modo de RtuSetupMode (0 a 3)
        public void StartRtu(string portName, byte slaveID, int mode)
        {
            SerialPort port = new SerialPort(portName, mode < 2 ? 9600 : 19200, mode % 2 == 0 ? Parity.None : Parity.Even,
                                             8, mode % 2 == 0 ? StopBits.Two : StopBits.One);
            port.Open();
            Background(() => ServeRtu(port, slaveID));
        }

        // PDU de la respuesta a la PDU de una petición
        public byte[] Answer(byte[] pdu)
        {
            int function = pdu[0];
            if (Array.IndexOf(new[] { 1, 3, 4, 5, 6, 16 }, function) < 0)
                return new byte[] { (byte)(function | 0x80), 1 };
            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];
            bool single = function == 5 || function == 6;
            int count = single ? 1 : value;
            Console.WriteLine("function " + function + ", address " + address + (single ? ", value " : ", quantity ") + value);
            if (address + count > TABLE_SIZE)
                return new byte[] { (byte)(function | 0x80), 2 };

            lock (this)
            {
                byte[] answer = pdu[0..5];
                switch (function)
                {
                    case 1:
                        answer = new byte[2 + (count + 7) / 8];
                        for (int i = 0; i < count; i++)
                            if (Coils[address + i])
                                answer[2 + i / 8] |= (byte)(1 << (i % 8));
                        break;
                    case 3:
                    case 4:
                        int[] table = function == 3 ? Holding : Input;
                        answer = new byte[2 + 2 * count];
                        for (int i = 0; i < count; i++)
                        {
                            answer[2 + 2 * i] = (byte)(table[address + i] >> 8);
                            answer[3 + 2 * i] = (byte)table[address + i];
                        }
                        break;
                    case 5: Coils[address] = value == 0xFF00; break;
                    case 6: Holding[address] = value; break;
                    case 16:
                        for (int i = 0; i < count; i++)
                            Holding[address + i] = (pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i];
                        break;
                }
                answer[0] = (byte)function;
                answer[1] = function <= 4 ? (byte)(answer.Length - 2) : answer[1];
                return answer;
            }
        }


        //Metodos Privados
        static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        void ServeTcp(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    byte[] header = new byte[7];
                    stream.ReadExactly(header);
                    byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    byte[] answer = Answer(pdu);
                    header[4] = (byte)((answer.Length + 1) >> 8);
                    header[5] = (byte)(answer.Length + 1);
                    stream.Write([.. header, .. answer]);
                }
            }
            catch (Exception)
            {
                // Conexión cerrada por el cliente
                client.Close();
            }
        }

        void ServeRtu(SerialPort port, byte slaveID)
        {
            try
            {
                while (true)
                {
                    // Una trama termina con un silencio en la línea
                    List<byte> frame = new List<byte>();
                    port.ReadTimeout = SerialPort.InfiniteTimeout;
                    frame.Add((byte)port.ReadByte());
                    port.ReadTimeout = 20;
                    try
                    {
                        while (true)
                            frame.Add((byte)port.ReadByte());
                    }
                    catch (TimeoutException)
                    {
                    }

                    // Como en un bus, calla ante otro esclavo o un CRC erróneo
                    byte[] request = frame.ToArray();
                    byte[] check = (byte[])request.Clone();
                    ModbusClient.AddCrc(check);
                    if (request.Length < 4 || request[0] != slaveID || check[^2] != request[^2] || check[^1] != request[^1])
                        continue;
                    byte[] answer = [slaveID, .. Answer(request[1..^2]), 0, 0];
                    ModbusClient.AddCrc(answer);
                    port.Write(answer, 0, answer.Length);
                }
            }
            catch (Exception)
            {
                // Puerto serie cerrado
                port.Close();
            }
        }
    }
}
