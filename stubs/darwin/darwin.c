/* Stand-in for a macOS kernel's version: preloaded (LD_PRELOAD), uname reports the Darwin
 * release 12.0.0, so Mono's Environment.OSVersion is that of a Mac that can send over SMTP. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname (struct utsname *buf)
{
	int (*real_uname) (struct utsname *) = (int (*) (struct utsname *)) dlsym (RTLD_NEXT, "uname");
	int result = real_uname (buf);
	if (result == 0)
		strcpy (buf->release, "12.0.0");
	return result;
}
