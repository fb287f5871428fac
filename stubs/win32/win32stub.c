/*
 * Stand-in for the one user32.dll entry point DDC calls on its way to starting, for running
 * under Mono on a machine without Windows. Mono maps user32.dll's GetSystemMetrics here through
 * the dllmap in PriviRen.RC.dll.config; every other user32 call still fails as it would.
 *
 * GetSystemMetrics answers 0 for every index, which is what Windows answers for a metric it does
 * not have; for SM_CLEANBOOT (67) 0 means a normal boot.
 */
int GetSystemMetrics(int nIndex)
{
    (void)nIndex;
    return 0;
}
