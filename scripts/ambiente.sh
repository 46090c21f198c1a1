# Prepara o que os programas precisam para rodar aqui: PostgreSQL com o banco de db/, o certificado de teste,
# os substitutos de servidores (stubs/Servidores) e do rwrun60, e o local.config que aponta os serviços
# para 127.0.0.1. Usado por scripts/quavovex, scripts/zenthicte e scripts/testes (com "source").
# Variáveis opcionais: BELVEBEX_DADOS (pasta de trabalho), BELVEBEX_BANCO, BELVEBEX_PORTA (HTTP dos
# substitutos) e BELVEBEX_PORTA_SMTP.
RAIZ="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export DADOS="${BELVEBEX_DADOS:-/tmp/belvebex}"
BANCO="${BELVEBEX_BANCO:-belvebex}"
PORTA="${BELVEBEX_PORTA:-18080}"
PORTA_SMTP="${BELVEBEX_PORTA_SMTP:-2525}"
SAIDA=bin/Debug/net48
mkdir -p "$DADOS/NFe" "$DADOS/servidores" "$DADOS/spool"
# O código monta caminhos do Windows (pasta + "\\" + arquivo, C:\Belvebex\...): o mono trata '\' como separador.
export MONO_IOMAP=all

compilar() {
  dotnet build "$RAIZ/QuavoVex.sln" -v q -nologo || exit 1
}

psqlBanco() {
  PGPASSWORD=belvebex psql -X -q -h 127.0.0.1 -U belvebex -d "$BANCO" -v ON_ERROR_STOP=1 "$@"
}

banco() {
  if ! pg_isready -q -h 127.0.0.1 -p 5432; then
    pg_ctlcluster 15 main start 2>/dev/null || service postgresql start >/dev/null
    for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
  fi
  if [ -n "${RECARREGAR:-}" ]; then opcao=""; else opcao=--se-faltar; fi
  bash "$RAIZ/db/carregar.sh" $opcao "$BANCO" > /dev/null || exit 1
  # a empresa grava os arquivos na pasta de trabalho e o e-mail sai pelo SMTP substituto desta execução
  psqlBanco -c "update sist_empresa set pasta_xml_nfe = '$DADOS/NFe/'" \
            -c "update sist_chat_contatos set smtp_email = '127.0.0.1', porta_smtp = $PORTA_SMTP" || exit 1
}

servidores() {
  bash "$RAIZ/stubs/certificado/gera-certificado.sh" > /dev/null || exit 1
  if ! (exec 3<>/dev/tcp/127.0.0.1/$PORTA) 2>/dev/null; then
    nohup mono "$RAIZ/stubs/Servidores/bin/Debug/Servidores.exe" --pasta "$DADOS/servidores" \
      --porta-http "$PORTA" --porta-smtp "$PORTA_SMTP" > "$DADOS/servidores.log" 2>&1 &
    for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/$PORTA) 2>/dev/null && break; sleep 1; done
  fi
  export PATH="$RAIZ/stubs/rwrun60/lancador:$PATH"
  export RWRUN60_SPOOL="$DADOS/spool"
  pastaFixa "$DADOS"
}

# Pasta fixa C:\Belvebex\ do código, relativa à pasta corrente (a de trabalho nos scripts, a do executor nos testes).
pastaFixa() {
  mkdir -p "$1/C:/Belvebex" "$1/C:/belvebex"
}

# local.config ao lado de cada executável: os serviços externos passam a ser os substitutos locais.
configurar() {
  local url="http://127.0.0.1:$PORTA"
  for pasta in "$@"; do
    pastaFixa "$pasta"
    cat > "$pasta/local.config" <<FIM
<appSettings>
  <add key="DBBanco" value="$BANCO" />
  <add key="SefazUrl" value="$url/sefaz/" />
  <add key="NFSeUrl" value="$url/nfse/" />
  <add key="FocusUrl" value="$url/focus/" />
  <add key="FocusHomologacaoUrl" value="$url/focus/" />
  <add key="OnvioTokenUrl" value="$url/onvio/oauth/token" />
  <add key="OnvioBatchUrl" value="$url/onvio/dominio/invoice/v2/batches" />
</appSettings>
FIM
  done
}

# Roda um comando com tela (a do usuário, ou um Xvfb quando não há DISPLAY) e a cultura pt-BR.
comTela() {
  if [ -n "${DISPLAY:-}" ]; then LANG=pt_BR.UTF-8 "$@"
  else LANG=pt_BR.UTF-8 xvfb-run -a -s "-screen 0 1366x768x24" "$@"; fi
}
