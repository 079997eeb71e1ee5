// The card reader code names the buzzer and LED command types CardReaderBuzzerType and
// CardReaderLedType: the bare names resolve to the access command enums in every file.
global using CardReaderBuzzerType = Solrovia.Peripheral.Common.AccessCommandBuzzerType;
global using CardReaderLedType = Solrovia.Peripheral.Common.AccessCommandAcceptLedType;
