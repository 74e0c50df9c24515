/*
 * Stand-in for the target board's boot loader, at the far end of Load-X's COM port: a device,
 * not rebuilt. It opens a pseudo-terminal and prints the path of its far end (what COMn is set
 * to); then each line on standard input is a press of the board's reset button. After a reset
 * it takes the file type (three characters) and the S-records that follow, answers the first
 * record in error with NAK and a flag byte, sends XOFF and XON every 1024 bytes as if writing
 * flash, and at the end record or an error prints one line: type, records, data bytes, error.
 * An argument, in milliseconds, makes it a slow board that sends the flag byte that long after
 * the NAK.
 */
#include <poll.h>
#include <pty.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#define NAK 0x15
#define XON 0x11
#define XOFF 0x13

static int fd;
static enum { WAIT, TYPE, RECORDS } state;
static char type[4], line[600];
static int typelen, len, records, bytes, flashed, flaglag;
static long received;

static int hex(const char *s)
{
	int i, v = 0;
	for (i = 0; i < 2; i++)
	{
		if (s[i] >= '0' && s[i] <= '9')
			v = v * 16 + s[i] - '0';
		else if (s[i] >= 'A' && s[i] <= 'F')
			v = v * 16 + s[i] - 'A' + 10;
		else
			return -1;
	}
	return v;
}

static void send(char c)
{
	write(fd, &c, 1);
}

static void report(int error)
{
	printf("type=%s records=%d bytes=%d", type, records, bytes);
	if (error)
		printf(" error=0x%02x", error);
	printf("\n");
	fflush(stdout);
	state = WAIT;
}

static void record(void)
{
	int i, b, count = len >= 4 ? hex(line + 2) : -1, sum = count, flag = 0;

	if (line[0] != 'S' || line[1] < '0' || line[1] > '9' || count < 0 || len != 4 + 2 * count)
		flag = 0x01;
	for (i = 4; !flag && i < len; i += 2)
		if ((b = hex(line + i)) < 0)
			flag = 0x01;
		else
			sum += b;
	if (!flag && records == 0 && line[1] != '0')
		flag |= 0x02;
	if (!flag && (sum & 0xFF) != 0xFF)
		flag |= 0x40;
	records++;
	if (flag)
	{
		char nak[2] = { NAK, flag };
		write(fd, nak, flaglag ? 1 : 2);
		if (flaglag)
		{
			usleep(flaglag * 1000);
			send(flag);
		}
		report(flag);
	}
	else if (line[1] >= '1' && line[1] <= '3')
		bytes += count - (line[1] - '0' + 1) - 1;	/* less address and checksum */
	else if (line[1] >= '7')
		report(0);
}

static void take(const char *buffer, int n)
{
	int i;
	for (i = 0; i < n && state != WAIT; i++, received++)
	{
		if (state == TYPE)
		{
			type[typelen++] = buffer[i];
			if (typelen == 3)
				state = RECORDS;
		}
		else if (buffer[i] == '\r' || buffer[i] == '\n')
		{
			if (len)
				record();
			len = 0;
		}
		else if (len < (int)sizeof line)
			line[len++] = buffer[i];
	}
	if (state == RECORDS && received / 1024 > flashed)
	{
		struct pollfd reset = { 0, POLLIN, 0 };
		flashed = received / 1024;
		send(XOFF);
		if (poll(&reset, 1, 100) == 0)	/* writing flash, unless the reset button is pressed */
			send(XON);
	}
}

static void reset(void)
{
	char buffer[512];
	struct pollfd p = { fd, POLLIN, 0 };

	write(fd, "Calc checksum\r\n", 15);
	usleep(200000);
	while (poll(&p, 1, 0) > 0 && read(fd, buffer, sizeof buffer) > 0)
		;			/* what came before the boot loader ran is lost */
	write(fd, "DOWNLOAD\r\n", 10);
	state = TYPE;
	memset(type, 0, sizeof type);
	typelen = len = records = bytes = flashed = 0;
	received = 0;
}

int main(int argc, char **argv)
{
	int far, n;
	char name[256], buffer[512];
	struct termios t;
	struct pollfd p[2] = { { 0, POLLIN, 0 }, { 0, POLLIN, 0 } };

	flaglag = argc > 1 ? atoi(argv[1]) : 0;
	if (openpty(&fd, &far, name, NULL, NULL) < 0)
		return 1;
	tcgetattr(far, &t);
	cfmakeraw(&t);
	tcsetattr(far, TCSANOW, &t);
	printf("%s\n", name);
	fflush(stdout);
	p[1].fd = fd;
	for (;;)
	{
		poll(p, 2, -1);
		if (p[0].revents)
		{
			if ((n = read(0, buffer, sizeof buffer)) <= 0)
				return 0;
			while (n--)
				if (buffer[n] == '\n')
					reset();
		}
		if (p[1].revents & POLLIN && (n = read(fd, buffer, sizeof buffer)) > 0)
			take(buffer, n);
	}
}
