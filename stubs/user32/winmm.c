/*
 * Stand-in for Windows' winmm.dll timer calls (built as libwinmm.so beside Mimic.exe, with
 * libuser32.so). Linux timers need no raising, so both calls succeed and change nothing.
 */
#include <stdint.h>

uint32_t timeBeginPeriod(uint32_t period) { (void)period; return 0; }

uint32_t timeEndPeriod(uint32_t period) { (void)period; return 0; }
