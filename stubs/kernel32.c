/*
 * Stand-in for Windows' kernel32 Beep (the PC speaker, a device), which the library calls
 * through DllImport("kernel32") when EnableBeep is on. Mono finds this library, built as
 * libkernel32.so, beside the assembly. There is no speaker here: the call sounds nothing and
 * reports success, as Beep does when the tone has played.
 */
int Beep(int frequency, int duration)
{
	(void)frequency;
	(void)duration;
	return 1;
}
