# Prepara o que os programas precisam para rodar aqui: PostgreSQL com o banco de db/, o certificado de teste,
# os substitutos de servidores (stubs/Servidores) e do rwrun60, e o local.config que aponta os serviços
# para 127.0.0.1. Usado por scripts/quavovex, scripts/zenthicte e scripts/testes (com "source").
RAIZ="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export DADOS="${BELVEBEX_DADOS:-/tmp/belvebex}"
export LANG=pt_BR.UTF-8
SAIDA=bin/Debug/net48
mkdir -p "$DADOS/NFe" "$DADOS/servidores" "$DADOS/spool"

compilar() {
  dotnet build "$RAIZ/QuavoVex.sln" -v q -nologo || exit 1
}

banco() {
  if ! pg_isready -q -h 127.0.0.1 -p 5432; then
    pg_ctlcluster 15 main start 2>/dev/null || service postgresql start >/dev/null
    for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
  fi
  bash "$RAIZ/db/carregar.sh" --se-faltar || exit 1
}

servidores() {
  bash "$RAIZ/stubs/certificado/gera-certificado.sh" || exit 1
  if ! (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null; then
    nohup mono "$RAIZ/stubs/Servidores/bin/Debug/Servidores.exe" --pasta "$DADOS/servidores" \
      > "$DADOS/servidores.log" 2>&1 &
    for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/18080) 2>/dev/null && break; sleep 1; done
  fi
  export PATH="$RAIZ/stubs/rwrun60/lancador:$PATH"
  export RWRUN60_SPOOL="$DADOS/spool"
}

# local.config ao lado de cada executável: os serviços externos passam a ser os substitutos locais.
configurar() {
  for pasta in "$@"; do
    cat > "$pasta/local.config" <<FIM
<appSettings>
  <add key="SefazUrl" value="http://127.0.0.1:18080/sefaz/" />
  <add key="NFSeUrl" value="http://127.0.0.1:18080/nfse/" />
  <add key="FocusUrl" value="http://127.0.0.1:18080/focus/" />
  <add key="FocusHomologacaoUrl" value="http://127.0.0.1:18080/focus/" />
  <add key="OnvioTokenUrl" value="http://127.0.0.1:18080/onvio/oauth/token" />
  <add key="OnvioBatchUrl" value="http://127.0.0.1:18080/onvio/dominio/invoice/v2/batches" />
</appSettings>
FIM
  done
}

# Roda um comando com tela: a do usuário, ou um Xvfb quando não há DISPLAY.
comTela() {
  if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1366x768x24" "$@"; fi
}
