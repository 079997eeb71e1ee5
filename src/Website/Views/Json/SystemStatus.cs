/*
 * JSON shape of the device status page: versions, build and serial numbers, running image, card
 * count and SD card text, the connection flag, and arrays of IP and RS-485 link states, each with
 * a Stat flag and address or speed text.
 */
using System;

namespace Solrovia.Peripheral.Website.Views.Json
{
    public class SystemStatusRS485
    {
        public Boolean Stat;
        public String Speed;
        public String ControllerAddress;
    }

    public class SystemStatusIP
    {
        public Boolean Stat;
        public String DeviceIP;
        public String ControllerIP;
        public String ControllerPort;
    }

    public class SystemStatus
    {
        public Boolean SolroviaAppConnStat;

        public String BootloaderVersion;
        public String ApplicationVersion;
        public String BuildNumber;
        public Int32 DeviceAddress;
        
        public String SerialNumber;
        public Int32 RunningImage;

        public SystemStatusIP[] StatusIP; 
        
        public SystemStatusRS485[] StatusRS485;
        public Int32 CardsCount;
        public String SDCard;
    }
}
