/*
 * Stand-in for kernel32's AttachConsole, which the self-tests call. Mono maps kernel32.dll
 * to its own internals, so stubs/run preloads this library (LD_PRELOAD). The process
 * already has its terminal: nothing to attach.
 */
int AttachConsole(unsigned int process_id)
{
    (void)process_id;
    return 1;
}
