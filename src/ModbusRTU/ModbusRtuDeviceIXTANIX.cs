/*
 * Talks to one Modbus RTU slave over a serial port through an EasyModbus client, which Setup must
 * create before any read or write. Every transfer opens the port, sends one request and closes the
 * port again, so nothing stays connected between calls. All transfers share one busy flag. Reads
 * and single-coil writes return empty or do nothing when the flag is already set, while register
 * and EEPROM writes poll every millisecond until it clears. On any failure a transfer closes the
 * port, clears the flag and throws NotImplementedException in place of the original exception.
 */
using System;
using System.IO.Ports;
using System.Threading;
using EasyModbus;

using IXTANIX.Communication;

namespace IXTANIX.Communication.ModbusRTU
{
    public class ModbusRtuDeviceIXTANIX : DeviceIXTANIX
    {

        //********************************************************
        //              Variables Privadas
        //********************************************************
        public const byte MAX_BUFFER_SIZE = 64;
        /// <summary>
        /// Busy flag, taken with Interlocked.Exchange. Reads and coil writes are skipped while it is
        /// set, and register writes wait until it clears.
        /// </summary>
        bool trasmisionActiva = false;
        /// <summary>
        /// Created by Setup, and every transfer method uses it. A transfer called before Setup
        /// fails inside its try block and ends in the NotImplementedException from its catch block.
        /// </summary>
        EasyModbus.ModbusClient modbusClient;
        /// <summary>
        /// Port name from the last Setup call, used only to construct the client.
        /// </summary>
        string portCOM;


        //********************************************************
        //              Variables Publicas
        //********************************************************
        /// <summary>
        /// Values are passed as ints to Setup. Each name gives the baud rate, data bits,
        /// parity and stop bits, and every mode keeps an 11-bit character frame.
        /// </summary>
        public enum RtuSetupMode { 
              _9600_8N2 = 0,
              _9600_8E1, 
              _19200_8N2,
              _19200_8E1 
        };

        public struct RtuSetupData
        {
            public int          baudrate;
            public int          dataBits;
            public Parity       parity;
            public StopBits     stopBits;
            public byte         slaveID;
            public string       comPort;
        }
        // Configuración Modbus RTU

        //********************************************************
        //              Clases y/o enumeraciones publicas
        //********************************************************


        public class NoModbusDeviceException : Exception
        {
            public NoModbusDeviceException() { } 
        }


        
        //Metodos Publicos
        public ModbusRtuDeviceIXTANIX()
        {
            // Mode is the only state set here, and the client stays null until Setup runs.
            Mode = ConnectionMode.MODBUS_RTU;
        }
        ~ModbusRtuDeviceIXTANIX()
        {
            // The finalizer runs on the finalizer thread. Disconnect checks for a null client, so
            // an instance that never had Setup called can still be finalized.
            Disconnect();
            Mode = ConnectionMode.NO_ASSIGNED;
        }

        public void Setup(string COMx, byte newSlaveID, int newSetupMode )
        {
            portCOM = COMx;
            // Each call builds a new client for the given port and replaces the field's earlier
            // client. The slave ID and serial settings below go onto this new client.
            modbusClient = new EasyModbus.ModbusClient(portCOM);
            
            modbusClient.UnitIdentifier = newSlaveID;

            // The int is compared against the RtuSetupMode values cast to int. A value outside 0
            // to 3 matches no case and leaves baud rate, parity and stop bits as the client was
            // constructed. No case sets data bits.
            switch (newSetupMode)
            {
                case (int)RtuSetupMode._9600_8N2:
                    {
                        modbusClient.Baudrate = 9600;
                        modbusClient.Parity = Parity.None;
                        modbusClient.StopBits = StopBits.Two;
                    }
                    break;

                case (int)RtuSetupMode._9600_8E1:
                    {
                        modbusClient.Baudrate = 9600;
                        modbusClient.Parity = Parity.Even;
                        modbusClient.StopBits = StopBits.One;
                    }
                    break;

                case (int)RtuSetupMode._19200_8N2:
                    {
                        modbusClient.Baudrate = 19200;
                        modbusClient.Parity = Parity.None;
                        modbusClient.StopBits = StopBits.Two;
                    }
                    break;

                case (int)RtuSetupMode._19200_8E1:
                    {
                        modbusClient.Baudrate = 19200;
                        modbusClient.Parity = Parity.Even;
                        modbusClient.StopBits = StopBits.One;
                    }
                    break;
            }
        }

        //Implementación de metodos Abstractos de la clase padre
        public override void DefaultSetup()
        {
            //Aun no implementados
        }
        
        /// <summary>
        /// Fills indices 0 to 63 with 0xFF. An array shorter than MAX_BUFFER_SIZE throws
        /// IndexOutOfRangeException, and entries past index 63 are left unchanged.
        /// </summary>
        public void InitBuffer(int[] buffer)
        {
            for (int i = 0; i < MAX_BUFFER_SIZE; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        /// <summary>
        /// Opens nothing and changes no state. Each transfer method calls modbusClient.Connect
        /// itself.
        /// </summary>
        protected override void Connect()
        {
            try
            {
                if (trasmisionActiva == false)
                {
                }
            }
            catch
            {
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Closes the client only if Setup has created one. The finalizer and every catch block
        /// call this, so it must accept a null client.
        /// </summary>
        protected override void Disconnect()
        {
            if (modbusClient != null)
                modbusClient.Disconnect();
        }

        protected override void ReadDeviceID()
        {
            int[] data = new int[0];
            try
            {

                // Exchange sets the flag and returns its old value in one atomic step, so only a
                // caller that saw false runs the transfer. If another transfer holds the flag, the
                // method returns with DeviceID unchanged.
                if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();

                    // One request fetches input registers 0 to 99, of which only indices 89, 90
                    // and 92 are used. Each byte cast keeps the low 8 bits of a register value.
                    data = modbusClient.ReadInputRegisters(0, 100);
                    DeviceID.IDEquipo       = (byte) data[90];
                    DeviceID.VersionDatos   = (byte) data[89];
                    // ORing with 0x0F forces the low nibble to 1s and keeps the high nibble. For
                    // 0x23 the byte result is 0x2F.
                    DeviceID.VersionBase    =  (byte)(0x0F | data[92]);
                    // The low nibble of data[92] moves to the high nibble and the low nibble is
                    // forced to 0xF. For 0x23, the byte result is 0x3F.
                    DeviceID.VersionLCD     = (byte) ( (data[92] << 4) | 0x0F);

                    modbusClient.ConnectionTimeout = 500;
                    // The port is still open from the first request, so this holding-register read
                    // goes over the same connection.
                    data = modbusClient.ReadHoldingRegisters(0, 100);
                    DeviceID.NumeroSerie = (UInt16)data[88];

                    modbusClient.Disconnect();
                    // The flag is cleared only after Disconnect returns, so no other transfer can
                    // open the port while this one still uses it.
                    trasmisionActiva = false;
                }
            }
            catch
            {
                // Any exception lands here, including the one from a null client before Setup. The
                // port is closed and the flag released so later calls are not locked out, and the
                // original exception is replaced by NotImplementedException.
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }

        // Lectura de una serie de valores booleanos (coils)
        public bool[] ReadCoilsPacket(UInt16 registroInicial, UInt16 numRegister)
        {
            // Callers get this empty array when the busy flag was already set and no request went
            // out, so a zero-length result means skipped rather than zero coils.
            bool[] datos = new bool[0];
            
            try
            {

                if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();
                    // Reads numRegister coils starting at registroInicial, one bool per coil.
                    datos = modbusClient.ReadCoils(registroInicial, numRegister);
                     modbusClient.Disconnect();

                    trasmisionActiva = false;
                }
     
            }
            catch
            {
                // Same recovery as the other transfers: close the port, release the flag and throw
                // NotImplementedException.
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
                
            }

            return datos;
          }
        public int[] ReadInputPacket(int registroInicial, int numRegister)
        {
            // As with coils, an empty result means the flag was busy and nothing was read.
            // Otherwise it holds one int per register starting at registroInicial.
            int[] datos = new int[0];

            try
            {

                if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();
                    datos = modbusClient.ReadInputRegisters(registroInicial, numRegister);
                     modbusClient.Disconnect();
    
                    trasmisionActiva = false;
                }

            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }

            return datos;
        }

        public int[] ReadHoldingPacket(int registroInicial, int numRegister)
        {
            int[] datos = new int[0];

            try
            {

                if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();
                    // Reads from the holding-register table, the same table that
                    // WriteHoldingPacket and WriteMultipleHoldingPacket write.
                    datos = modbusClient.ReadHoldingRegisters(registroInicial, numRegister);
                     modbusClient.Disconnect();

                    trasmisionActiva = false;
                }
            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }

            return datos;
        }

        public void WriteCoilsPacket(int registroInicial, bool dato)
        {
            try
            {
                // If another transfer holds the flag, the write is dropped without any error. The
                // register writes below wait instead.
                if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();
                    modbusClient.WriteSingleCoil(registroInicial, dato); 
                    modbusClient.Disconnect();

                    trasmisionActiva = false;
                }
            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }

        public void WriteHoldingPacket(int registroInicial, int datos)
        {
            try
            {
                while (Interlocked.Exchange(ref trasmisionActiva, true)) Thread.Sleep(1);
                // Reaching this line means the loop above won the flag. The loop retries Exchange
                // every 1 ms, so the call blocks for as long as another transfer holds the flag.
                modbusClient.ConnectionTimeout = 500;
                modbusClient.Connect();
                // Writes one register at registroInicial with the value datos.
                modbusClient.WriteSingleRegister(registroInicial, datos);
                modbusClient.Disconnect();


                trasmisionActiva = false;
            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }


        public void WriteMultipleHoldingPacket(int registroInicial, int[] datos)
        {
            try
            {
                while (Interlocked.Exchange(ref trasmisionActiva, true)) Thread.Sleep(1);

                // Multi-register and EEPROM writes use a timeout of 1000, while the single writes
                // use 500.
                modbusClient.ConnectionTimeout = 1000;
                modbusClient.Connect();
                // All of datos goes out in one request, so register registroInicial + i receives
                // datos[i]. For example, start 10 with {1, 2} writes 1 to register 10 and 2 to
                // register 11.
                modbusClient.WriteMultipleRegisters(registroInicial, datos);
                modbusClient.Disconnect();

                trasmisionActiva = false;
            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }

        public void WriteDataInEEPROM()
        {
            // A one-element array, because the single value is sent through
            // WriteMultipleRegisters.
            int[] data = new int[1];
            try
            {
                while (Interlocked.Exchange(ref trasmisionActiva, true)) Thread.Sleep(1);    // Iniciamos la transmisión Modbus

                data[0] = 0x005D;        // Comando para guardar los parámetros en la EEPROM
                modbusClient.ConnectionTimeout = 1000;
                modbusClient.Connect();
                // Register 65 receives the value from data[0] in a multiple-register write one
                // register long.
                modbusClient.WriteMultipleRegisters(65, data);
                 modbusClient.Disconnect();
                trasmisionActiva = false;
            }
            catch
            {
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }
        }


    }
}
