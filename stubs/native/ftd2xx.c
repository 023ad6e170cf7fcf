/* Stand-in for FTDI's D2XX driver library, built as FTD2XX.DLL: it is empty, and only its
   presence tells IsDriverInstalled that the driver is installed. The device is reached
   through the FTD2XX_NET stand-in. */
int FtdiDriverStandIn;
