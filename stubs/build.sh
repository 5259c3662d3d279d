#!/bin/bash
# 生成本机替身库(stubs/)到输出目录 $1：ole32、kernel32 与 SKF 钥匙库(七种钥匙类型各一份)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=$1
mkdir -p "$out/SKF"
gcc -shared -fPIC -O2 -o "$out/libole32.so" "$here/ole32.c"
gcc -shared -fPIC -O2 -o "$out/libkernel32.so" "$here/kernel32.c" -ldl
gcc -shared -fPIC -O2 -o "$out/SKF/FT3000GM.dll" "$here/skf/skf.c" -lcrypto
for type in HK20044 HK20045 HK20066 LMGM3000 UltraSec218 eSecuKeyK2; do cp "$out/SKF/FT3000GM.dll" "$out/SKF/$type.dll"; done
