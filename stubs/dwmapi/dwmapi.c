/* Stand-in for Windows' dwmapi.dll, which Mono on Linux lacks. DarkForm asks it for a dark title
   bar: the request is accepted (0, so no retry) and nothing changes. */
int DwmSetWindowAttribute(void *window, int attribute, void *value, int size)
{
	return 0;
}
