/*
 * Stand-in for the Windows kernel32.dll serial-port calls that RS232.cs makes, over POSIX
 * termios; Mono loads it through the dllmap in src/App.config. "COMn" is the device file named
 * by the environment variable COMn. The handle is the file descriptor. Only what RS232.cs calls.
 */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;

typedef struct			/* CRS232.DCB */
{
	int32_t DCBlength, BaudRate;
	uint32_t wBits;
	int16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	int16_t wReserved1;
} DCB;

typedef struct			/* CRS232.COMMTIMEOUTS */
{
	uint32_t ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant;
	uint32_t WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant;
} COMMTIMEOUTS;

#define MAXPORTS 256
static struct { int open; DCB dcb; COMMTIMEOUTS cto; } port[MAXPORTS];

static const struct { int baud; speed_t speed; } speeds[] =
{
	{ 110, B110 }, { 300, B300 }, { 600, B600 }, { 1200, B1200 }, { 2400, B2400 },
	{ 4800, B4800 }, { 9600, B9600 }, { 19200, B19200 }, { 38400, B38400 },
	{ 57600, B57600 }, { 115200, B115200 }
};
#define NSPEEDS (int)(sizeof speeds / sizeof *speeds)

static int valid(intptr_t h)
{
	return h > 0 && h < MAXPORTS && port[h].open;
}

static long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

static int baud(const struct termios *t)
{
	int i;
	for (i = 0; i < NSPEEDS; i++)
		if (speeds[i].speed == cfgetospeed(t))
			return speeds[i].baud;
	return 0;
}

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
	uint32_t disposition, uint32_t flags, void *template)
{
	const char *path = getenv(name);
	struct termios t;
	int fd = path ? open(path, O_RDWR | O_NOCTTY) : -1;

	if (fd < 0)
		return -1;
	if (fd >= MAXPORTS || tcgetattr(fd, &t) < 0)
	{
		close(fd);
		return -1;
	}
	cfmakeraw(&t);			/* a COM port: no echo, editing, translation or driver flow control */
	t.c_iflag &= ~(IXON | IXOFF | IXANY);
	t.c_cflag &= ~CRTSCTS;
	t.c_cflag |= CLOCAL | CREAD;
	tcsetattr(fd, TCSANOW, &t);
	memset(&port[fd], 0, sizeof port[fd]);
	port[fd].open = 1;
	return fd;
}

BOOL SetupComm(intptr_t h, int32_t in, int32_t out)
{
	return valid(h);
}

BOOL SetCommState(intptr_t h, const DCB *dcb)
{
	struct termios t;
	speed_t speed = 0;
	int i;

	if (!valid(h) || tcgetattr(h, &t) < 0)
		return 0;
	for (i = 0; i < NSPEEDS; i++)
		if (speeds[i].baud == dcb->BaudRate)
			speed = speeds[i].speed;
	if (!speed || dcb->ByteSize < 5 || dcb->ByteSize > 8 || dcb->Parity > 4 || dcb->StopBits == 1 || dcb->StopBits > 2)
		return 0;
	cfsetispeed(&t, speed);
	cfsetospeed(&t, speed);
	t.c_cflag &= ~(CSIZE | PARENB | PARODD | CSTOPB | CMSPAR);
	t.c_cflag |= (dcb->ByteSize - 5) * CS6;
	if (dcb->Parity)		/* 1 odd, 2 even, 3 mark, 4 space */
		t.c_cflag |= PARENB | (dcb->Parity % 2 ? PARODD : 0) | (dcb->Parity > 2 ? CMSPAR : 0);
	if (dcb->StopBits == 2)
		t.c_cflag |= CSTOPB;
	if (tcsetattr(h, TCSANOW, &t) < 0)
		return 0;
	port[h].dcb = *dcb;
	return 1;
}

BOOL GetCommState(intptr_t h, DCB *dcb)
{
	struct termios t;

	if (!valid(h) || tcgetattr(h, &t) < 0)
		return 0;
	*dcb = port[h].dcb;
	dcb->BaudRate = baud(&t);
	dcb->ByteSize = 5 + (t.c_cflag & CSIZE) / CS6;
	dcb->Parity = !(t.c_cflag & PARENB) ? 0 : (t.c_cflag & CMSPAR ? 4 : 2) - !!(t.c_cflag & PARODD);
	dcb->StopBits = t.c_cflag & CSTOPB ? 2 : 0;
	return 1;
}

BOOL SetCommTimeouts(intptr_t h, const COMMTIMEOUTS *cto)
{
	if (!valid(h))
		return 0;
	port[h].cto = *cto;
	return 1;
}

BOOL GetCommTimeouts(intptr_t h, COMMTIMEOUTS *cto)
{
	if (!valid(h))
		return 0;
	*cto = port[h].cto;
	return 1;
}

/* As Windows has it: a total timeout of multiplier x bytes + constant, all zero waits for every
   byte asked, an interval of 0xFFFFFFFF with no total returns at once with what is there. */
BOOL ReadFile(intptr_t h, uint8_t *buffer, int32_t n, int32_t *read_n, void *overlapped)
{
	COMMTIMEOUTS *c;
	long total, deadline, wait;
	struct pollfd p = { h, POLLIN, 0 };
	int r;

	if (!valid(h))
		return 0;
	c = &port[h].cto;
	total = (long)c->ReadTotalTimeoutMultiplier * n + c->ReadTotalTimeoutConstant;
	deadline = now_ms() + total;
	*read_n = 0;
	while (*read_n < n)
	{
		wait = total ? deadline - now_ms() : c->ReadIntervalTimeout == 0xFFFFFFFF ? 0 : -1;
		if (total && wait < 0)
			wait = 0;
		if (*read_n && c->ReadIntervalTimeout && (wait < 0 || wait > c->ReadIntervalTimeout))
			wait = c->ReadIntervalTimeout;
		r = poll(&p, 1, (int)wait);
		if (r < 0 && errno == EINTR)
			continue;
		if (r > 0 && (r = read(h, buffer + *read_n, n - *read_n)) > 0)
			*read_n += r;
		else if (wait != 0 && (p.revents & POLLHUP))
			poll(NULL, 0, wait < 0 || wait > 10 ? 10 : wait);	/* nothing at the far end: a quiet line */
		else
			break;
	}
	return 1;
}

/* Takes as long as the bytes need on the line: ten bits a byte at the set baud rate. */
BOOL WriteFile(intptr_t h, const uint8_t *buffer, int32_t n, int32_t *written, void *overlapped)
{
	struct termios t;
	long end, left;
	int r, rate;

	if (!valid(h) || tcgetattr(h, &t) < 0)
		return 0;
	rate = baud(&t);
	end = now_ms() + (rate ? n * 10000L / rate : 0);
	for (*written = 0; *written < n; *written += r)
		if ((r = write(h, buffer + *written, n - *written)) < 0)
		{
			if (errno != EINTR)
				return 0;
			r = 0;
		}
	while ((left = end - now_ms()) > 0)
		poll(NULL, 0, (int)left);
	return 1;
}

BOOL CloseHandle(intptr_t h)
{
	if (!valid(h))
		return 0;
	port[h].open = 0;
	return close(h) == 0;
}

/* No dialog here: the configuration comes back unchanged, as when the user presses OK. */
BOOL CommConfigDialog(const char *name, void *hwnd, void *config)
{
	return 1;
}
