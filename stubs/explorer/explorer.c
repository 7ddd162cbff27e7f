/* Stand-in for the Windows shell explorer.exe, which Updater.Restart calls from an elevated
   helper: starts the program it is given. The programs here are managed, so mono runs them. */
#include <unistd.h>

int main(int argc, char **argv)
{
    if (argc < 2)
        return 1;
    execlp("mono", "mono", argv[1], (char *)0);
    return 1;
}
