/* Stand-in for Windows' Ole32.dll, the COM task allocator: CoTaskMemAlloc and CoTaskMemFree on the
   C heap, for the library's DllImport of "Ole32.dll" on Linux, where it loads as Ole32.dll.so. */
#include <stdlib.h>

void *CoTaskMemAlloc( int cb )
{
	return malloc( cb );
}

void CoTaskMemFree( void *ptr )
{
	free( ptr );
}
