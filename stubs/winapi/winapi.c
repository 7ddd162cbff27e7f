/* Stand-in for the part of kernel32 that Mono lacks: SetDllDirectoryW, which Payload.Prepare
   imports. Given to mono with LD_PRELOAD. Mono finds the payload's native libraries by its own
   probing, so the directory is only accepted. */
int SetDllDirectoryW(const void *path)
{
    (void)path;
    return 1;
}
