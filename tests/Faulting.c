/* Test program: reads address 0x10, after waiting for a byte on its standard input when it is
   given an argument. */
#include <unistd.h>

int main(int Count, char **Arguments)
{
    char Byte;
    if (Count > 1)
        read(0, &Byte, 1);
    return *(volatile int *)0x10;
}
