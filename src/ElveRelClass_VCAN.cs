/*
 * Mirrors CAN traffic between the device link and a virtual CAN driver: frames from the driver are
 * written to the device and re-raised, frames decoded from the device are copied to the driver,
 * and outgoing writes go to both while VCanConnected is true.
 */
using ELTELORUtils;

namespace VelneLin
{
    public class ElveRelClass_VCAN : ElveRelClass_ftdi
    {
        private TVCanDriver VCanDriver = new TVCanDriver();
        private bool _VCanConnected;

        /// <summary>
        /// Setting the flag opens or closes the driver at once; the flag also gates every
        /// forwarding path below.
        /// </summary>
        public bool VCanConnected
        {
            get { return _VCanConnected; }
            set
            {
                _VCanConnected = value;
                if (value)
                    VCanDriver.Open();
                else
                    VCanDriver.Close();
            }
        }

        public ElveRelClass_VCAN()
            : this(true)
        {
        }

        public ElveRelClass_VCAN(bool StartConnectedToVCAN)
        {
            VCanDriver.OnReceivedCANframe += new TCommDriver.ReceivedCANframeEventHandler(VCanDriver_OnReceivedCANframe);
            if (StartConnectedToVCAN)
                VCanConnected = true;
        }

        /// <summary>
        /// Error frames are not written to the device but are still raised to listeners.
        /// </summary>
        private void VCanDriver_OnReceivedCANframe(uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            if(_VCanConnected)
            {
                if(Error==0)
                    base.CanWrite(CobID, Extended, Len, Data);
                Raise_OnReceivedCANframeEvent(CobID, Extended, Len, Data, Error);
            }
        }

        protected override void DecodeRecordCan(uint valCOBID, bool Extended, byte Len, byte[] data, byte Error)
        {
            if (Error==0 && _VCanConnected)
                VCanDriver.CanWrite(valCOBID, Extended, Len, data);
            base.DecodeRecordCan(valCOBID, Extended, Len, data, Error);
        }

        /// <summary>
        /// Both writes are attempted; true only when the device write succeeded and, if connected,
        /// the driver write did too.
        /// </summary>
        public override bool CanWrite(uint CobID, bool Extended, int Len, byte[] Data)
        {
            bool OkElveRel = base.CanWrite(CobID, Extended, Len, Data);
            bool OkVCan = (!_VCanConnected) ? true : VCanDriver.CanWrite(CobID, Extended, Len, Data);

            if (OkElveRel)
                return (OkVCan);
            return false;
        }

        public override bool IsCommunicationOpen()
        {
            return VCanDriver.IsCommunicationOpen() || base.IsCommunicationOpen();
        }
    }
}
