// Sustituye al cliente EasyModbus, que no se puede obtener aqui: solo los miembros que usan los
// drivers IXTANIX, con el protocolo real (Modbus TCP sobre TcpClient, Modbus RTU sobre SerialPort).
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {

        //Variables Privadas
        string ipAddress;
        int port;
        string serialPortName;
        TcpClient tcpClient;
        SerialPort serialPort;
        Stream stream;
        UInt16 transactionIdentifier;


        //Variables Publicas
        public int ConnectionTimeout { get; set; } = 1000;     // ms, para conectar y para cada respuesta
        public byte UnitIdentifier { get; set; } = 1;
        public int Baudrate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.Even;
        public StopBits StopBits { get; set; } = StopBits.One;


        //Metodos Publicos
        public ModbusClient(string ipAddress, int port)
        {
            this.ipAddress = ipAddress;
            this.port = port;
        }

        public ModbusClient(string serialPort)
        {
            serialPortName = serialPort;
        }

        public void Connect()
        {
            Disconnect();
            if (serialPortName != null)
            {
                serialPort = new SerialPort(serialPortName, Baudrate, Parity, 8, StopBits);
                serialPort.Open();
                stream = serialPort.BaseStream;
            }
            else
            {
                tcpClient = new TcpClient();
                if (!tcpClient.ConnectAsync(ipAddress, port).Wait(ConnectionTimeout))
                    throw new TimeoutException("No connection to " + ipAddress + ":" + port);
                stream = tcpClient.GetStream();
            }
        }

        public void Disconnect()
        {
            if (serialPort != null)
                serialPort.Close();
            if (tcpClient != null)
                tcpClient.Close();
            serialPort = null;
            tcpClient = null;
            stream = null;
        }

        public bool[] ReadCoils(int startingAddress, int quantity)
        {
            byte[] answer = Request(1, startingAddress, quantity, null);
            bool[] coils = new bool[quantity];
            for (int i = 0; i < quantity; i++)
                coils[i] = (answer[2 + i / 8] & (1 << (i % 8))) != 0;
            return coils;
        }

        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            return Registers(Request(3, startingAddress, quantity, null), quantity);
        }

        public int[] ReadInputRegisters(int startingAddress, int quantity)
        {
            return Registers(Request(4, startingAddress, quantity, null), quantity);
        }

        public void WriteSingleCoil(int startingAddress, bool value)
        {
            Request(5, startingAddress, value ? 0xFF00 : 0x0000, null);
        }

        public void WriteSingleRegister(int startingAddress, int value)
        {
            Request(6, startingAddress, value, null);
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            Request(16, startingAddress, values.Length, values);
        }


        //Metodos Privados
        static int[] Registers(byte[] answer, int quantity)
        {
            int[] registers = new int[quantity];
            for (int i = 0; i < quantity; i++)
                registers[i] = (answer[2 + 2 * i] << 8) | answer[3 + 2 * i];
            return registers;
        }

        // Envía la PDU (función, dirección, cantidad o valor y, para la función 16, los registros) y
        // devuelve la PDU de la respuesta, comprobada.
        byte[] Request(byte function, int address, int value, int[] values)
        {
            // In this stub a request before Connect throws InvalidOperationException, while
            // EasyModbus throws its own ConnectionException.
            if (stream == null)
                throw new InvalidOperationException("Not connected");
            int length = values == null ? 5 : 6 + 2 * values.Length;
            byte[] pdu = new byte[length];
            pdu[0] = function;
            pdu[1] = (byte)(address >> 8);
            pdu[2] = (byte)address;
            pdu[3] = (byte)(value >> 8);
            pdu[4] = (byte)value;
            if (values != null)
            {
                pdu[5] = (byte)(2 * values.Length);
                for (int i = 0; i < values.Length; i++)
                {
                    pdu[6 + 2 * i] = (byte)(values[i] >> 8);
                    pdu[7 + 2 * i] = (byte)values[i];
                }
            }
            stream.ReadTimeout = ConnectionTimeout;

            byte[] answer = serialPort != null ? RequestRtu(pdu) : RequestTcp(pdu);
            // In this stub a Modbus exception answer gives an IOException that carries the code.
            // EasyModbus instead throws a type per code, such as FunctionCodeNotSupportedException
            // for code 1 and StartingAddressInvalidException for code 2.
            if (answer[0] == (function | 0x80))
                throw new IOException("Modbus exception " + answer[1]);
            if (answer[0] != function || answer.Length != (function <= 4 ? 2 + answer[1] : 5))
                throw new IOException("Wrong Modbus answer");
            return answer;
        }

        byte[] RequestTcp(byte[] pdu)
        {
            transactionIdentifier++;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(transactionIdentifier >> 8);
            frame[1] = (byte)transactionIdentifier;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = UnitIdentifier;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);

            byte[] header = ReadBytes(7);
            int length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != transactionIdentifier || header[2] != 0 || header[3] != 0
                || header[6] != UnitIdentifier || length < 3)
                throw new IOException("Wrong Modbus TCP header");
            return ReadBytes(length - 1);
        }

        byte[] RequestRtu(byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = UnitIdentifier;
            pdu.CopyTo(frame, 1);
            AddCrc(frame);
            serialPort.DiscardInBuffer();
            stream.Write(frame, 0, frame.Length);

            // Unidad y función; después el código de excepción, el contador de bytes o los 4 bytes
            // de una escritura; al final el CRC
            byte[] head = ReadBytes(3);
            int rest = (head[1] & 0x80) != 0 ? 0 : head[1] <= 4 ? head[2] : 3;
            byte[] answer = new byte[3 + rest + 2];
            head.CopyTo(answer, 0);
            ReadBytes(rest + 2).CopyTo(answer, 3);
            byte[] check = (byte[])answer.Clone();
            AddCrc(check);
            if (answer[0] != UnitIdentifier || check[^2] != answer[^2] || check[^1] != answer[^1])
                throw new IOException("Wrong Modbus RTU answer");
            return answer[1..^2];
        }

        byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        // CRC-16/Modbus de la trama sin sus dos últimos bytes, escrito en ellos, byte bajo primero
        // (también lo usa el equipo sustituto de stubs/ModbusDevice)
        public static void AddCrc(byte[] frame)
        {
            UInt16 crc = 0xFFFF;
            for (int i = 0; i < frame.Length - 2; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (UInt16)((crc >> 1) ^ 0xA001) : (UInt16)(crc >> 1);
            }
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
        }
    }
}
