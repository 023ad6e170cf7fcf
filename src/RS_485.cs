/*
 * Selectable RS-485 baud rates and frame formats; each format names data bits, parity (None, Even,
 * Odd) and stop bits.
 */
using System.Windows.Forms;
using FTD2XX_NET;

namespace VelneLin
{
    public enum RS_485_Baudrate
    {
        baud_1200,
        baud_2400,
        baud_4800,
        baud_9600,
        baud_14400,
        baud_19200,
        baud_28800,
        baud_38400,
        baud_57600,
        baud_115200
    }

    public enum RS_485_Settings
    {
        Set_8_N_1,
        Set_8_E_1,
        Set_8_O_1,
        Set_8_N_2,
    }
}
