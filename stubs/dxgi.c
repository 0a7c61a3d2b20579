/*
 * Stand-in for dxgi.dll's CreateDXGIFactory1, which the GPU encoder probe calls to list graphics
 * adapters. There is no DXGI off Windows, so the factory is refused with DXGI_ERROR_UNSUPPORTED and
 * the probe reports that no adapter can be enumerated; streams then use the CPU encoder. Built as
 * dxgi.dll.so next to the app.
 */
#include <stdint.h>

int32_t CreateDXGIFactory1(const void *riid, void **factory)
{
    if (factory) *factory = 0;
    return (int32_t)0x887A0004; /* DXGI_ERROR_UNSUPPORTED */
}
