/*
 * Stand-in part of stubs/pole-displays, preloaded into the command it runs: a pseudo-terminal
 * refuses the modem-line ioctls with ENOTTY, which Mono's SerialPort.Open turns into an
 * IOException. Where one of those four fails so, this answers success with no line raised;
 * every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*next)(int, unsigned long, ...);
	va_list args;
	void *argument;
	int result;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (next == NULL) {
		next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	}
	result = next(fd, request, argument);
	if (result == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
		if (request == TIOCMGET) {
			*(int *)argument = 0;
		}
		return 0;
	}
	return result;
}
