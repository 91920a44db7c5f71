/*
 * Stand-in for the four Windows console calls of kernel32.dll that TrySendCtrlC makes; the Windows
 * console can't be had here. Mono maps kernel32.dll imports to its own symbols, so it finds these
 * when this library is LD_PRELOADed (stubs/run.sh does that). The console of a process is that
 * process with its descendants, as on Windows the children of a console program share its console.
 */
#include <dirent.h>
#include <signal.h>
#include <stdio.h>

static int attached; /* the pid whose console is attached, 0 for none */

int AttachConsole(unsigned int pid)
{
	if (attached || kill((int)pid, 0) != 0)
		return 0;
	attached = (int)pid;
	return 1;
}

int FreeConsole(void)
{
	int was = attached;
	attached = 0;
	return was != 0;
}

/*
 * Lists pid and every descendant from /proc/<pid>/task/<tid>/children, each parent before its
 * children, into pids from index count on; returns the new count.
 */
static int list_tree(int pid, int *pids, int count, int size)
{
	char path[64];
	snprintf(path, sizeof path, "/proc/%d/task", pid);
	if (count < size)
		pids[count++] = pid;
	DIR *tasks = opendir(path);
	struct dirent *task;
	while (tasks && (task = readdir(tasks))) {
		if (task->d_name[0] == '.')
			continue;
		char children_path[300];
		snprintf(children_path, sizeof children_path, "%s/%s/children", path, task->d_name);
		FILE *children = fopen(children_path, "r");
		int child;
		while (children && fscanf(children, "%d", &child) == 1)
			count = list_tree(child, pids, count, size);
		if (children)
			fclose(children);
	}
	if (tasks)
		closedir(tasks);
	return count;
}

/* Only CTRL_C_EVENT (0) to the whole console (group 0) is sent here. */
int GenerateConsoleCtrlEvent(unsigned int event, unsigned int group)
{
	if (!attached || event != 0 || group != 0)
		return 0;
	/* The whole console is listed before any of it is signalled, and parents are signalled
	 * first, so a shell waiting on a child already holds its Ctrl+C when that child ends. */
	int pids[4096];
	int count = list_tree(attached, pids, 0, 4096);
	for (int i = 0; i < count; i++)
		kill(pids[i], SIGINT);
	return 1;
}

/* With no handler, add makes the caller ignore Ctrl+C, and removing restores the default. */
int SetConsoleCtrlHandler(void *handler, int add)
{
	if (handler)
		return 0;
	signal(SIGINT, add ? SIG_IGN : SIG_DFL);
	return 1;
}
