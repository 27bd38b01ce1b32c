/* Stand-in for the maker's native LibCripto.dll, which is not to be had: only XTEAEncrypt, the one
   member that Serial calls. Standard XTEA (32 cycles) over 8 bytes in place, key of four uint32.
   Built as libLibCripto.so, the name Mono looks for when the code asks for "LibCripto.dll". */
#include <stdint.h>
#include <string.h>

void XTEAEncrypt(uint8_t *mem_in, const uint32_t *chave)
{
    uint32_t v[2], soma = 0, delta = 0x9E3779B9;
    memcpy(v, mem_in, 8);
    for (int i = 0; i < 32; i++) {
        v[0] += (((v[1] << 4) ^ (v[1] >> 5)) + v[1]) ^ (soma + chave[soma & 3]);
        soma += delta;
        v[1] += (((v[0] << 4) ^ (v[0] >> 5)) + v[0]) ^ (soma + chave[(soma >> 11) & 3]);
    }
    memcpy(mem_in, v, 8);
}
