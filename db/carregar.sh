#!/bin/sh
# Carrega o banco belvebex no PostgreSQL local (cluster Debian, como root ou como postgres):
# cria o papel belvebex (senha belvebex) e o banco belvebex quando faltam e roda, em ordem,
# os arquivos db/0*.sql. Pode ser rodado de novo: os esquemas são apagados e recriados,
# e os dados voltam a ser só os da carga. Uso: carregar.sh [--se-faltar] [banco]
# (--se-faltar: não recarrega um banco que já tem o esquema; banco: outro nome que não belvebex).
set -eu
SE_FALTAR=""
if [ "${1:-}" = "--se-faltar" ]; then SE_FALTAR=1; shift; fi
BANCO="${1:-belvebex}"

PASTA=$(cd "$(dirname "$0")" && pwd)

# roda psql como o usuário postgres (superusuário do cluster)
psql_pg() {
    if [ "$(id -un)" = "postgres" ]; then
        psql -X -q -v ON_ERROR_STOP=1 "$@"
    elif command -v runuser >/dev/null 2>&1; then
        runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 "$@"
    else
        su postgres -s /bin/sh -c 'psql -X -q -v ON_ERROR_STOP=1 "$@"' psql "$@"
    fi
}

if [ "$(psql_pg -d postgres -Atc "select 1 from pg_roles where rolname = 'belvebex'")" != "1" ]; then
    psql_pg -d postgres -c "create role belvebex login password 'belvebex'"
else
    psql_pg -d postgres -c "alter role belvebex login password 'belvebex'"
fi

if [ "$(psql_pg -d postgres -Atc "select 1 from pg_database where datname = '$BANCO'")" != "1" ]; then
    psql_pg -d postgres -c "create database $BANCO owner belvebex encoding 'UTF8' template template0"
else
    psql_pg -d postgres -c "alter database $BANCO owner to belvebex"
    if [ -n "$SE_FALTAR" ] && [ "$(psql_pg -d "$BANCO" -Atc "select 1 from pg_proc where proname = 'nfe_server'")" = "1" ]; then
        exit 0
    fi
fi

for arquivo in "$PASTA"/0*.sql; do
    echo "carregando $(basename "$arquivo")"
    # o arquivo é lido aqui e passado pela entrada padrão: o usuário postgres pode não ler esta pasta
    psql_pg -d "$BANCO" -f - < "$arquivo"
done
echo "banco $BANCO carregado"
