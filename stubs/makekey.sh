#!/bin/bash
# 生成一个钥匙目录供SKF替身库(stubs/skf)读取：SM2签名/加密密钥对及证书、口令、一个印章
# 用法：makekey.sh 钥匙类型目录 设备名 序列号 使用者CN [颁发者CN] [口令]
# 例：  makekey.sh bin/SKF/keys/FT3000GM KEY01 SN0001 张三
set -e
dir=$1/$2; serial=$3; cn=$4; issuer=${5:-国政通数字证书服务平台系统}; pin=${6:-12345678}
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$tmp/key/seals" "$tmp/key/files"
openssl genpkey -algorithm SM2 -out "$tmp/ca.key" 2>/dev/null
openssl req -new -x509 -utf8 -key "$tmp/ca.key" -sm3 -subj "/CN=$issuer" -days 3650 -out "$tmp/ca.crt"
for use in sign enc; do
    openssl genpkey -algorithm SM2 -out "$tmp/key/$use.key" 2>/dev/null
    openssl req -new -utf8 -key "$tmp/key/$use.key" -sm3 -subj "/CN=$cn" -out "$tmp/$use.csr"
    openssl x509 -req -in "$tmp/$use.csr" -CA "$tmp/ca.crt" -CAkey "$tmp/ca.key" -sm3 -days 3650 -set_serial "0x$(openssl rand -hex 8)" -outform DER -out "$tmp/key/$use.crt" 2>/dev/null
done
echo "$serial" > "$tmp/key/serial"
echo "$pin" > "$tmp/key/pin"
echo 6 > "$tmp/key/retry"
printf '%s\n%s\n1\n160\n160\n' "${cn}的印章" "$cn" > "$tmp/key/seals/0.info"
openssl rand 1024 > "$tmp/key/seals/0.pic"
mkdir -p "$1"
mv "$tmp/key" "$dir"
