namespace Solrovia.Peripheral.Messaging.DeviceLoopMessages.Solrovia8603
{
    using System;
    using System.Collections.Generic;
    using Solrovia.Peripheral.Common;
    using Solrovia.Peripheral.Messaging.BinaryXmlMessages;

    /// <summary>
    /// Sets what the controller wants reported. Data: the MessagingFlags, 4 bytes big-endian.
    /// </summary>
    public class SetControllerMessaging : DeviceLoopMessageBase
    {
        public SetControllerMessaging(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are shorter than the flags.</summary>
        public bool GetConfiguration(out MessagingFlags controllerMessaging)
        {
            controllerMessaging = MessagingFlags.None;
            if (Length < MessagingFlagsExtensions.MessagingFlagsSerializedLength)
            {
                return false;
            }

            controllerMessaging = controllerMessaging.Deserialize(BytesFrom(0), 0);
            return true;
        }
    }

    /// <summary>
    /// Sets the device flags. Data: the DeviceFlags, 4 bytes big-endian.
    /// </summary>
    public class SetDeviceFlags : DeviceLoopMessageBase
    {
        public SetDeviceFlags(byte[] frame) : base(frame)
        {
        }

        /// <summary>False when the data are shorter than the flags.</summary>
        public bool GetConfiguration(out DeviceFlags deviceFlags)
        {
            deviceFlags = (DeviceFlags)0;
            if (Length < 4)
            {
                return false;
            }

            deviceFlags = (DeviceFlags)Int32At(0);
            return true;
        }
    }

    /// <summary>
    /// Sets the baud rate of the OSDP reader port. Data: the baud rate, 4 bytes big-endian.
    /// </summary>
    public class SetPortBaudRateCommand : DeviceLoopMessageBase
    {
        public SetPortBaudRateCommand(byte[] frame) : base(frame)
        {
        }

        public int BaudRate
        {
            get { return Int32At(0); }
        }
    }

    /// <summary>
    /// Sets the OSDP secure channel base key. Data: the key's bytes.
    /// </summary>
    public class SetOsdpEncryptionKeyCommand : DeviceLoopMessageBase
    {
        public SetOsdpEncryptionKeyCommand(byte[] frame) : base(frame)
        {
        }

        /// <summary>The key in hex, two upper-case digits a byte, e.g. "0102...0F10".</summary>
        public string EncryptionKeyAsString
        {
            get { return BitConverter.ToString(BytesFrom(0)).Replace("-", string.Empty); }
        }
    }

    /// <summary>
    /// Asks for the information of each reader (OSDP readers in full). No data.
    /// </summary>
    public class RequestOsdpReaderInfoCommand : DeviceLoopMessageBase
    {
        public RequestOsdpReaderInfoCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Asks for the expansion cards' report. No data.
    /// </summary>
    public class RequestExpansionCardStatusCommand : DeviceLoopMessageBase
    {
        public RequestExpansionCardStatusCommand(byte[] frame) : base(frame)
        {
        }
    }

    /// <summary>
    /// Sets the expansion cards the controller expects. Data: per slot named, its physical port
    /// (1-4), card type and port type (the BinaryXmlMessages enum values); slots not named are
    /// left with no card.
    /// </summary>
    public class SetExpansionCardConfigurationCommand : DeviceLoopMessageBase
    {
        public SetExpansionCardConfigurationCommand(byte[] frame) : base(frame)
        {
        }

        public void GetConfiguration(out ExpansionCardConfiguration[] configurations)
        {
            byte[] data = BytesFrom(0);
            configurations = new ExpansionCardConfiguration[data.Length / 3];
            for (int i = 0; i < configurations.Length; i++)
            {
                configurations[i] = new ExpansionCardConfiguration
                {
                    PhysicalPort = (ExpansionCardConfigurationPhysicalPort)data[3 * i],
                    CardType = (ExpansionCardConfigurationExpansionCardType)data[3 * i + 1],
                    PortType = (ExpansionCardConfigurationPortType)data[3 * i + 2]
                };
            }
        }
    }
}
