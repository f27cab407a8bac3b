using System;

namespace IXTANIX.Communication
{
    //Clases y/o enumeraciones publicas
    public enum ConnectionMode
    {
        NO_ASSIGNED,
        MODBUS_RTU,
        MODBUS_TRP
    };

    // Identificación del equipo, rellenada por ReadDeviceID()
    public class DeviceIDIXTANIX
    {
        public byte IDEquipo;
        public byte VersionDatos;
        public byte VersionBase;
        public byte VersionLCD;
        public UInt16 NumeroSerie;
    }

    /// <summary>
    /// Base class of the IXTANIX drivers: the connection mode, the device identification and the
    /// operations that every driver implements.
    /// </summary>
    public abstract class DeviceIXTANIX
    {

        //Variables Publicas
        public ConnectionMode Mode { get; protected set; }
        public DeviceIDIXTANIX DeviceID { get; } = new DeviceIDIXTANIX();


        //Metodos Publicos
        public DeviceIDIXTANIX GetDeviceID()
        {
            ReadDeviceID();
            return DeviceID;
        }


        //Metodos Abstractos
        public abstract void DefaultSetup();
        protected abstract void Connect();
        protected abstract void Disconnect();
        protected abstract void ReadDeviceID();
    }
}
