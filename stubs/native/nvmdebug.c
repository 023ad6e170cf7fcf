/* Stand-in for NVMDebugDLL.dll, the NVM debugger's virtual CAN: frames go over UDP on
   127.0.0.1. Init binds the port of the setting NVMDEBUG_VCAN_PORT (default 17000),
   WriteToVCAN sends to that port + 1, where the debugged target listens, and ReadFromVCAN
   takes one waiting datagram without blocking. A datagram is one frame of 14 bytes:
   COB-ID (4, big-endian), extended (1), length (1), data (8). */
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>
#include <sys/socket.h>

static int Sock = -1;
static struct sockaddr_in Target;

void Done(void)
{
    if (Sock >= 0)
        close(Sock);
    Sock = -1;
}

void Init(int callbackForUpdateAppStatus, int iSessionID, unsigned char bCommOnly)
{
    const char *port = getenv("NVMDEBUG_VCAN_PORT");
    struct sockaddr_in addr;

    Done();
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    addr.sin_port = htons(port ? atoi(port) : 17000);
    Target = addr;
    Target.sin_port = htons(ntohs(addr.sin_port) + 1);
    Sock = socket(AF_INET, SOCK_DGRAM, 0);
    if (Sock >= 0 && bind(Sock, (struct sockaddr *)&addr, sizeof(addr)) != 0)
        Done();
    if (Sock >= 0)
        fcntl(Sock, F_SETFL, O_NONBLOCK);
}

void SetLog(int callbackForLogWrite, const char *LogFile, short iDetailsLevel)
{
}

void Reset(void)
{
    unsigned char frame[14];

    while (Sock >= 0 && recv(Sock, frame, sizeof(frame), 0) >= 0)
        ;
}

int ReadFromVCAN(unsigned int *iCobID, unsigned char *Ext, unsigned char *Len, unsigned char *buff)
{
    unsigned char frame[14];

    if (Sock < 0 || recv(Sock, frame, sizeof(frame), 0) != sizeof(frame))
        return 0;
    *iCobID = (unsigned int)frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3];
    *Ext = frame[4];
    *Len = frame[5] > 8 ? 8 : frame[5];
    memcpy(buff, frame + 6, 8);
    return 1;
}

int WriteToVCAN(unsigned int iCobID, unsigned char Ext, unsigned char Len, const unsigned char *buff)
{
    unsigned char frame[14] = { iCobID >> 24, iCobID >> 16, iCobID >> 8, iCobID, Ext, Len };

    if (Len > 8)
        return -1;
    memcpy(frame + 6, buff, Len);
    if (Sock < 0 || sendto(Sock, frame, sizeof(frame), 0, (struct sockaddr *)&Target, sizeof(Target)) < 0)
        return -1;
    return 0;
}
