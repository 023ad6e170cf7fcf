/*
 * Callback signatures for connection status, received CAN and COM frames carrying an error byte,
 * variable reads by node, index and subindex, and device status changes.
 */
using System;

namespace VelneLin
{
    public delegate void DllEventHandlerElveRelStatusChanged(bool Connected);
    public delegate void DllEventHandlerCANframeReceived(UInt32 CobID, bool Extended, byte Len, byte[] data, byte Error);
    public delegate void DllEventHandlerCOMframeReceived(byte[] data, byte Error);
    public delegate void DllEventHandlerReadVar(byte NodeID, UInt16 Index, Byte SubIndex, UInt32 VarValue, bool Type, byte Error);

    public delegate void DllEventHandlerDeviceStatusChanged();
}
