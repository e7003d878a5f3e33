/* Stand-in for the pocket device's coredll.dll: only the calls that the settings editor declares.
   Here a "window" is a running process, and its class name is the program that it runs:
   FindWindow("iContact", ...) finds a process whose command line names iContact.exe. */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

/* True when one of the NUL-separated arguments in args, with its folders split off by "/" or
   "\", is the file name wanted. */
static int namesProgram(const char *args, size_t length, const char *wanted)
{
	const char *arg = args;
	while(arg < args+length)
	{
		const char *name = arg;
		const char *c;
		for(c = arg; *c; ++c)
		{
			if(*c == '/' || *c == '\\') name = c+1;
		}
		if(strcasecmp(name, wanted) == 0) return 1;
		arg = c+1;
	}
	return 0;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
	char wanted[256];
	char path[64];
	char args[4096];
	struct dirent *entry;
	DIR *proc = opendir("/proc");
	intptr_t found = 0;
	(void)windowName;
	if(proc == NULL) return 0;
	snprintf(wanted, sizeof(wanted), "%s.exe", className);
	while(found == 0 && (entry = readdir(proc)) != NULL)
	{
		int pid = atoi(entry->d_name);
		FILE *f;
		size_t length;
		if(pid <= 0) continue;
		snprintf(path, sizeof(path), "/proc/%d/cmdline", pid);
		if((f = fopen(path, "rb")) == NULL) continue;
		length = fread(args, 1, sizeof(args)-1, f);
		fclose(f);
		args[length] = '\0';
		if(namesProgram(args, length, wanted)) found = pid;
	}
	closedir(proc);
	return found;
}

/* As on the device, a window that another process made can't be destroyed from here. */
int DestroyWindow(intptr_t window)
{
	(void)window;
	return 0;
}

/* WM_CLOSE (0x0010) ends the process, and the call returns once it has ended, as the window's
   own default handling of WM_CLOSE destroys it before SendMessage returns. */
intptr_t SendMessage(intptr_t window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
	char path[64];
	char state;
	int i;
	(void)wParam;
	(void)lParam;
	if(message != 0x0010 || kill((pid_t)window, SIGTERM) != 0) return 0;
	snprintf(path, sizeof(path), "/proc/%d/stat", (int)window);
	for(i = 0; i < 500; ++i)
	{
		FILE *f = fopen(path, "r");
		int fields;
		if(f == NULL) break;
		/* An ended process that its parent has not yet reaped is a zombie, state Z. */
		fields = fscanf(f, "%*d (%*[^)]) %c", &state);
		fclose(f);
		if(fields == 1 && state == 'Z') break;
		usleep(10000);
	}
	return 0;
}
