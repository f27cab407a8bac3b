/*
 * Talks to one Modbus device over TCP through an EasyModbus client that Setup builds from an IP
 * address and port. Each transfer connects, sends one request and disconnects, so no connection is
 * held between calls. A shared busy flag makes reads and coil writes skip when another transfer is
 * running, and makes register and EEPROM writes poll every millisecond until the flag is free.
 * Failures close the link, release the flag and are rethrown as NotImplementedException.
 */
using System;
using System.Threading;

using IXTANIX.Communication;


namespace IXTANIX.Communication.ModbusTCP
{

    public class ModbusTcpDeviceIXTANIX : DeviceIXTANIX
    {

        //Variables Privadas
        EasyModbus.ModbusClient modbusClient;
        /// <summary>
        /// Guard flag that keeps two requests from sharing the client. It is taken with
        /// Interlocked.Exchange, and catch blocks close the link and reset it to false.
        /// </summary>
        bool trasmisionActiva = false;


        //Clases y/o enumeraciones publicas
        public class NoModbusDeviceException : Exception
        {
            public NoModbusDeviceException() { } 
        }

        
        //Metodos Publicos
        public ModbusTcpDeviceIXTANIX()
        {
            // Only Mode is set here, and the client stays null until Setup supplies the address
            // and port.
            Mode = ConnectionMode.MODBUS_TRP;
        }
        ~ModbusTcpDeviceIXTANIX()
        {
            // The finalizer calls Disconnect, which checks for a null client, so an instance
            // without Setup can still be finalized.
            Disconnect();
            Mode = ConnectionMode.NO_ASSIGNED;
        }



        public void Setup(string ipAdress, int port)
        {
            // Each call replaces the client. Unlike the serial Setup, no unit identifier is
            // assigned here.
            modbusClient = new EasyModbus.ModbusClient(ipAdress, port);
        }

        //Implementación de metodos Abstractos de la clase padre
        public override void DefaultSetup()
        {
            //Aun no implementados
        }

        /// <summary>
        /// Opens nothing and changes no state. Each transfer connects on its own.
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
        /// Guarded against a null client because the finalizer and every catch block call it.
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
                    // Only the caller that swaps false to true proceeds. Otherwise the method
                    // returns and DeviceID keeps its earlier values.
                    if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                    {

                        modbusClient.ConnectionTimeout = 500;
                        modbusClient.Connect();

                        // Fetches input registers 0 to 99 and uses indices 89, 90 and 92. Each
                        // byte cast keeps the low 8 bits.
                        data = modbusClient.ReadInputRegisters(0, 100);
                        DeviceID.IDEquipo = (byte)data[90];
                        DeviceID.VersionDatos = (byte)data[89];
                        // ORing 0x0F sets the low nibble to 1s and keeps the rest. For 0x23 the
                        // byte result is 0x2F.
                        DeviceID.VersionBase = (byte)(0x0F | data[92]);
                        // Shifting left 4 then ORing 0x0F puts the low nibble of data[92] in the
                        // high nibble and forces the low nibble to 1s. For 0x23, 0x230 | 0x0F =
                        // 0x23F, and the byte cast gives 0x3F.
                        DeviceID.VersionLCD = (byte)((data[92] << 4) | 0x0F);

                        modbusClient.ConnectionTimeout = 500;
                        // Reuses the connection still open from the input-register read.
                        data = modbusClient.ReadHoldingRegisters(0, 100);
                        DeviceID.NumeroSerie = (UInt16)data[88];

                        modbusClient.Disconnect();
                        trasmisionActiva = false;
                    }
            }
            catch
            {
                // Reached by any exception, including a null client before Setup. The link is
                // closed and the flag freed so later calls can run, and NotImplementedException
                // replaces the original exception.
                Disconnect();
                trasmisionActiva = false;
                throw new NotImplementedException();
            }

        }

        // Lectura de una serie de valores booleanos (coils)
        public bool[] ReadCoilsPacket(UInt16 registroInicial, UInt16 numRegister)
        {
            // Returned unchanged when the flag was busy, so an empty array means no request was
            // sent.
            bool[] datos = new bool[0];

            try
            {
              if (Interlocked.Exchange(ref trasmisionActiva, true) == false)
                {
    
                    modbusClient.ConnectionTimeout = 500;
                    modbusClient.Connect();
                    // One bool per coil, starting at registroInicial.
                    datos = modbusClient.ReadCoils(registroInicial, numRegister);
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
 
        public int[] ReadInputPacket(int registroInicial, int numRegister)
        {
            // Empty when skipped for a busy flag, otherwise one int per input register read.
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

                    // Holding reads use a timeout of 1000 here, while the other reads use 500.
                    modbusClient.ConnectionTimeout = 1000;
                    modbusClient.Connect();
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
                // When the flag is busy the coil write is dropped silently, whereas the register
                // writes below wait for it.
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
                // The loop above spins with 1 ms sleeps until it owns the flag, so this call
                // blocks while any other transfer runs.
                modbusClient.ConnectionTimeout = 1000;
                modbusClient.Connect();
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
                modbusClient.ConnectionTimeout = 1000;
                modbusClient.Connect();
                // One request writes datos[i] to register registroInicial + i. For example, start
                // 20 with {5, 6, 7} fills registers 20, 21 and 22.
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
            // Sized to one element so the single value can go through WriteMultipleRegisters.
            int[] data = new int[1];
            try
            {
                while (Interlocked.Exchange(ref trasmisionActiva, true)) Thread.Sleep(1);    // Iniciamos la transmisión Modbus

                data[0] = 0x005D;        // Comando para guardar los parámetros en la EEPROM
                modbusClient.ConnectionTimeout = 1000;
                modbusClient.Connect();
                // Sends the value in data[0] to register 65 as a one-register multiple write.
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
