/*
 * Stand-in for the Windows-only native calls that the add-in makes, for runs under Mono on
 * Linux. ArxAddInWiz.dll.config maps these DLL names here with <dllmap>:
 *   hhctrl.ocx    HtmlHelp: HH_DISPLAY_TOPIC opens the file part of "file.chm::/page.htm" in
 *                 the viewer named by the environment variable ARX_HELP_VIEWER (default
 *                 xdg-open), in the background; returns the viewer's process id, or 0 when the
 *                 file does not exist or the command is not HH_DISPLAY_TOPIC.
 *   user32.dll    GetKeyState: no keyboard state is read; a key counts as down when the
 *                 environment variable ARX_KEYS names it ("shift", "ctrl" or "shift,ctrl").
 *   olepro32.dll  OleCreatePictureIndirect: returns E_NOTIMPL, no picture is made.
 * Built by ArxAddInWiz.csproj: gcc -shared -fPIC -o libarxnative.so arxnative.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

#define HH_DISPLAY_TOPIC 0

int HtmlHelp(int hwndCaller, const char *pszFile, int uCommand, int dwData)
{
	char path[4096], cmd[4200];
	const char *viewer = getenv("ARX_HELP_VIEWER");
	char *p;
	int fds[2], pid = 0;

	if (uCommand != HH_DISPLAY_TOPIC || pszFile == NULL || strlen(pszFile) >= sizeof(path))
		return 0;
	strcpy(path, pszFile);
	if ((p = strstr(path, "::")) != NULL)
		*p = 0;
	for (p = path; *p; p++)
		if (*p == '\\')
			*p = '/';
	if (access(path, R_OK) != 0)
		return 0;
	if (viewer == NULL || *viewer == 0)
		viewer = "xdg-open";
	snprintf(cmd, sizeof(cmd), "exec %s \"$1\"", viewer);

	/* Two forks, so that the viewer runs on its own and leaves no zombie; its pid comes back
	   through the pipe. */
	if (pipe(fds) != 0)
		return 0;
	pid_t child = fork();
	if (child == 0) {
		pid_t viewerPid = fork();
		if (viewerPid == 0) {
			close(fds[0]);
			close(fds[1]);
			execl("/bin/sh", "sh", "-c", cmd, "sh", path, (char *)NULL);
			_exit(127);
		}
		write(fds[1], &viewerPid, sizeof(viewerPid));
		_exit(0);
	}
	close(fds[1]);
	if (child > 0) {
		if (read(fds[0], &pid, sizeof(pid)) != sizeof(pid) || pid < 0)
			pid = 0;
		waitpid(child, NULL, 0);
	}
	close(fds[0]);
	return pid;
}

short GetKeyState(int nVirtKey)
{
	const char *keys = getenv("ARX_KEYS");
	const char *name;

	switch (nVirtKey) {
	case 0x10: case 0xA0: case 0xA1: name = "shift"; break;	/* VK_SHIFT, VK_LSHIFT, VK_RSHIFT */
	case 0x11: case 0xA2: case 0xA3: name = "ctrl"; break;	/* VK_CONTROL, VK_LCONTROL, VK_RCONTROL */
	default: return 0;
	}
	/* The high bit tells that the key is down. */
	return (keys != NULL && strstr(keys, name) != NULL) ? (short)0x8000 : 0;
}

int OleCreatePictureIndirect(void *pictDesc, void *riid, int own, void **picture)
{
	return (int)0x80004001;	/* E_NOTIMPL */
}
