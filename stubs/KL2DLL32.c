/* Stand-in for the key driver KL2DLL32.DLL, with no key attached: KFUNC answers 0 to every call, so the handshake is always refused. */

unsigned int KFUNC(int Command, int Arg1, int Arg2, int Arg3)
{
    (void)Command;
    (void)Arg1;
    (void)Arg2;
    (void)Arg3;
    return 0;
}
