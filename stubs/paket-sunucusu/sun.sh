#!/usr/bin/env bash
# Paket sunucusunun (paket-sunucusu.example) yerine geçen sahte sunucu: buradaki daha yeni paketi
# kurucunun beklediği düzende (her şey uyap-evrak-indirici/ altında) zip'ler ve python3'ün
# http.server'ıyla 127.0.0.1'de sunar. Kurucuya verilecek adresi yazar.
# Kullanım: stubs/paket-sunucusu/sun.sh [kapı]   (öntanımlı kapı 8765)
set -euo pipefail
cd "$(dirname "$0")"
kapi="${1:-8765}"
klasor=$(mktemp -d)
python3 -m zipfile -c "$klasor/uyap-evrak-indirici.zip" uyap-evrak-indirici
echo "--paket-adresi http://127.0.0.1:$kapi/uyap-evrak-indirici.zip"
exec python3 -m http.server "$kapi" --bind 127.0.0.1 --directory "$klasor"
