#!/usr/bin/env bash
# Stand-in: gera o certificado digital de TESTE (e-CNPJ A1 autoassinado) que faz as vezes do
# certificado ICP-Brasil da empresa, e o importa, com a chave privada, no repositório
# CurrentUser "My" do mono (o que X509Store(StoreName.My, StoreLocation.CurrentUser) lê).
#   Assunto: CN=EMPRESA TESTE LTDA:11222333000181, O=ICP-Brasil, C=BR  (RSA 2048, SHA-256, 1 ano)
#   (CERT_CN e CERT_DIAS mudam o CN e a validade: os testes fazem assim um certificado a vencer)
# Uso: gera-certificado.sh [pasta-de-saida]   (padrão: /tmp/belvebex-certificado; senha do .pfx
#      em CERT_SENHA, padrão "belvebex")
# Idempotente: se a loja "My" já tem um certificado com esse assunto e o par de chaves dele está
# em ~/.config/.mono/keypairs, não faz nada.
set -euo pipefail

ASSUNTO_CN="${CERT_CN:-EMPRESA TESTE LTDA:11222333000181}"
ASSUNTO="/C=BR/O=ICP-Brasil/CN=${ASSUNTO_CN}"
SENHA="${CERT_SENHA:-belvebex}"
PASTA="${1:-/tmp/belvebex-certificado}"
PASTA_MONO="${XDG_CONFIG_HOME:-$HOME/.config}/.mono"
LOJA="${PASTA_MONO}/certs/My"
CHAVES="${PASTA_MONO}/keypairs"

command -v openssl >/dev/null || { echo "openssl não encontrado" >&2; exit 1; }
command -v certmgr >/dev/null || { echo "certmgr (pacote mono-devel) não encontrado" >&2; exit 1; }

# Módulo RSA de um certificado DER, em base64 (a forma em que o mono grava o par de chaves).
modulo_b64() {
    openssl x509 -inform DER -in "$1" -noout -modulus | sed 's/^Modulus=//' | awk '
    BEGIN { b = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/"; h = "0123456789ABCDEF" }
    { s = toupper($0); out = ""
      for (i = 1; i <= length(s); i += 6) {
        pedaco = substr(s, i, 6); nb = length(pedaco) / 2; v = 0
        for (j = 1; j <= 6; j++) v = v * 16 + (j <= length(pedaco) ? index(h, substr(pedaco, j, 1)) - 1 : 0)
        c1 = int(v / 262144) % 64; c2 = int(v / 4096) % 64; c3 = int(v / 64) % 64; c4 = v % 64
        out = out substr(b, c1 + 1, 1) substr(b, c2 + 1, 1)
        out = out (nb > 1 ? substr(b, c3 + 1, 1) : "=") (nb > 2 ? substr(b, c4 + 1, 1) : "=")
      }
      print out }'
}

# Certificados da loja "My" com o assunto de teste.
certificados_do_assunto() {
    local f
    for f in "$LOJA"/*.cer; do
        [ -e "$f" ] || continue
        if openssl x509 -inform DER -in "$f" -noout -subject -nameopt RFC2253 2>/dev/null \
             | grep -qF "CN=${ASSUNTO_CN}"; then
            echo "$f"
        fi
    done
}

ok=0
while IFS= read -r f; do
    [ -n "$f" ] || continue
    m="$(modulo_b64 "$f")"
    if grep -lqF "$m" "$CHAVES"/*.xml 2>/dev/null; then ok=1; fi
done < <(certificados_do_assunto)
if [ "$ok" = 1 ]; then
    echo "Certificado '${ASSUNTO_CN}' já está no repositório My do mono, com a chave privada."
    exit 0
fi

# Limpa restos de importações anteriores desse assunto (certificado sem chave, chave órfã).
while IFS= read -r f; do
    [ -n "$f" ] || continue
    m="$(modulo_b64 "$f")"
    for k in "$CHAVES"/*.xml; do
        [ -e "$k" ] && grep -qF "$m" "$k" && rm -f "$k"
    done
    rm -f "$f"
done < <(certificados_do_assunto)

mkdir -p "$PASTA"
cd "$PASTA"
# O mono não liga ao certificado a chave em que o expoente privado ou um dos números do CRT tem menos bytes
# que o tamanho cheio (cerca de uma chave em oito do OpenSSL 3): gera outra até que todos o tenham.
bytes() {   # bytes do número $1 do texto da chave, sem o zero de sinal
    openssl rsa -in chave.pem -noout -text | sed -n "/^$1:/,/^[a-z]/{/^ /p}" | tr -d ' :\n' | sed 's/^00//' \
        | awk '{ print length($0) / 2 }'
}
while :; do
    openssl req -x509 -newkey rsa:2048 -sha256 -days "${CERT_DIAS:-365}" -nodes \
        -subj "$ASSUNTO" -keyout chave.pem -out certificado.pem 2>/dev/null
    n="$(bytes modulus)"; m=$((n / 2))
    [ "$(bytes privateExponent) $(bytes exponent1) $(bytes exponent2) $(bytes coefficient)" = "$n $m $m $m" ] && break
done
# PKCS#12 com algoritmos que o mono 6.8 lê (3DES/SHA1; o padrão AES do OpenSSL 3 ele não lê).
openssl pkcs12 -export -in certificado.pem -inkey chave.pem -out certificado.pfx \
    -passout "pass:${SENHA}" -name "$ASSUNTO_CN" \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 2>/dev/null \
 || openssl pkcs12 -export -in certificado.pem -inkey chave.pem -out certificado.pfx \
    -passout "pass:${SENHA}" -name "$ASSUNTO_CN"

certmgr -add -c -p "$SENHA" My certificado.pfx >/dev/null      # o certificado na loja "My"
certmgr -importKey -p "$SENHA" My certificado.pfx >/dev/null   # a chave privada (keypairs)
echo "Certificado '${ASSUNTO_CN}' importado no repositório My do mono (arquivos em ${PASTA})."
