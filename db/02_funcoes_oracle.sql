-- Banco belvebex: o que o SQL dos programas pede ao Oracle e o PostgreSQL consegue ter.
--  * Oracle: dual, nvl, decode, to_char de um argumento, to_number, trunc(data), lpad de número,
--    aritmética de datas (data - data = número de dias; data +/- número de dias), comparação
--    de texto com número ("serie = 1"), literais 'dd/mm/aaaa' comparados com datas (DateStyle DMY).
--  * Funções do sistema: f_sist_valor_parametrodef, f_sist_valor_parametro,
--    F_SIST_RETORNA_SIGLA_ESTADO, F_SIST_NOME_CORRENTISTA, f_sist_tira_char.
-- A palavra sysdate e os :binds são traduzidos pela biblioteca OracleClient substituta (stubs/).
-- Os operadores de data ficam em public e o banco procura public antes de pg_catalog
-- (search_path abaixo), para que "data - data" dê número de dias como no Oracle.

SET ROLE belvebex;
SET client_min_messages = warning;
SET search_path = public, pg_catalog;

DO $$ BEGIN
    EXECUTE format('ALTER DATABASE %I SET DateStyle = ''ISO, DMY''', current_database());
    EXECUTE format('ALTER DATABASE %I SET search_path = "$user", public, pg_catalog', current_database());
END $$;

-- ---------------------------------------------------------------------------------------------
-- dual
-- ---------------------------------------------------------------------------------------------
CREATE TABLE dual (dummy varchar(1));
INSERT INTO dual VALUES ('X');

-- ---------------------------------------------------------------------------------------------
-- nvl: texto vazio conta como nulo, como no Oracle
-- ---------------------------------------------------------------------------------------------
CREATE FUNCTION nvl(text, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(nullif($1, ''), $2) $$;
CREATE FUNCTION nvl(numeric, numeric) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce($1, $2) $$;
CREATE FUNCTION nvl(timestamp, timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce($1, $2) $$;
-- nvl(texto, 0): o Oracle converte o número para texto
CREATE FUNCTION nvl(text, numeric) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(nullif($1, ''), $2::text) $$;

-- ---------------------------------------------------------------------------------------------
-- decode(expr, busca1, resultado1 [, busca2, resultado2 ...] [, padrão]); nulo casa com nulo.
-- Uma versão para cada tipo da expressão (texto, número, data) e cada número de argumentos (3 a 10);
-- os resultados são anycompatible (literais sem tipo viram texto, número inteiro e numeric se juntam).
-- ---------------------------------------------------------------------------------------------
DO $$
DECLARE
    tipo   text;
    n      int;
    args   text;
    corpo  text;
    i      int;
BEGIN
    FOREACH tipo IN ARRAY ARRAY['text', 'numeric', 'timestamp'] LOOP
        FOR n IN 3..10 LOOP
            args := tipo;
            corpo := 'SELECT CASE';
            i := 2;
            WHILE i + 1 <= n LOOP
                args := args || ', ' || tipo || ', anycompatible';
                corpo := corpo || format(' WHEN $1 IS NOT DISTINCT FROM $%s THEN $%s', i, i + 1);
                i := i + 2;
            END LOOP;
            IF i = n THEN
                args := args || ', anycompatible';
                corpo := corpo || format(' ELSE $%s', n);
            END IF;
            corpo := corpo || ' END';
            EXECUTE format('CREATE FUNCTION decode(%s) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS %L',
                           args, corpo);
        END LOOP;
    END LOOP;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- to_char de um argumento (sessão Oracle em português do Brasil: vírgula decimal, data DD/MM/YYYY)
-- ---------------------------------------------------------------------------------------------
CREATE FUNCTION to_char(numeric) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN $1 IS NULL THEN NULL
                ELSE replace(trim_scale($1)::text, '.', ',') END $$;
CREATE FUNCTION to_char(timestamp) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN $1 IS NULL THEN NULL
                WHEN $1 = pg_catalog.date_trunc('day', $1) THEN pg_catalog.to_char($1, 'DD/MM/YYYY')
                ELSE pg_catalog.to_char($1, 'DD/MM/YYYY HH24:MI:SS') END $$;
CREATE FUNCTION to_char(text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT $1 $$;

-- to_number: aceita vírgula ou ponto decimal; texto vazio é nulo
CREATE FUNCTION to_number(text) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN nullif(btrim($1), '') IS NULL THEN NULL
                WHEN position(',' in $1) > 0 THEN replace(replace(btrim($1), '.', ''), ',', '.')::numeric
                ELSE btrim($1)::numeric END $$;
CREATE FUNCTION to_number(numeric) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS $$ SELECT $1 $$;

-- trunc(data): meia-noite do dia
CREATE FUNCTION trunc(timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$ SELECT pg_catalog.date_trunc('day', $1) $$;

-- lpad(número, n, '0')
CREATE FUNCTION lpad(numeric, integer, text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$ SELECT pg_catalog.lpad(trim_scale($1)::text, $2, $3) $$;

-- ---------------------------------------------------------------------------------------------
-- Aritmética de datas como no Oracle
-- ---------------------------------------------------------------------------------------------
CREATE FUNCTION oracle_data_menos_data(timestamp, timestamp) RETURNS numeric
    LANGUAGE sql IMMUTABLE AS $$
    SELECT extract(epoch FROM ($1 OPERATOR(pg_catalog.-) $2)) / 86400 $$;
CREATE FUNCTION oracle_data_menos_dias(timestamp, numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT $1 OPERATOR(pg_catalog.-) ($2::double precision OPERATOR(pg_catalog.*) interval '1 day') $$;
CREATE FUNCTION oracle_data_mais_dias(timestamp, numeric) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT $1 OPERATOR(pg_catalog.+) ($2::double precision OPERATOR(pg_catalog.*) interval '1 day') $$;
CREATE FUNCTION oracle_dias_mais_data(numeric, timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT $2 OPERATOR(pg_catalog.+) ($1::double precision OPERATOR(pg_catalog.*) interval '1 day') $$;

CREATE OPERATOR public.- (LEFTARG = timestamp, RIGHTARG = timestamp, FUNCTION = oracle_data_menos_data);
CREATE OPERATOR public.- (LEFTARG = timestamp, RIGHTARG = numeric,   FUNCTION = oracle_data_menos_dias);
CREATE OPERATOR public.+ (LEFTARG = timestamp, RIGHTARG = numeric,   FUNCTION = oracle_data_mais_dias,
                          COMMUTATOR = OPERATOR(public.+));
CREATE OPERATOR public.+ (LEFTARG = numeric,   RIGHTARG = timestamp, FUNCTION = oracle_dias_mais_data,
                          COMMUTATOR = OPERATOR(public.+));

-- ---------------------------------------------------------------------------------------------
-- texto = número (o Oracle converte o texto para número: "n.serie = 1")
-- ---------------------------------------------------------------------------------------------
CREATE FUNCTION oracle_texto_igual_numero(text, numeric) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN $1 IS NULL OR $2 IS NULL THEN NULL
                WHEN btrim($1) ~ '^[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)$' THEN btrim($1)::numeric OPERATOR(pg_catalog.=) $2
                ELSE false END $$;
CREATE FUNCTION oracle_numero_igual_texto(numeric, text) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT oracle_texto_igual_numero($2, $1) $$;
CREATE FUNCTION oracle_texto_diferente_numero(text, numeric) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT NOT oracle_texto_igual_numero($1, $2) $$;
CREATE FUNCTION oracle_numero_diferente_texto(numeric, text) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS $$ SELECT NOT oracle_texto_igual_numero($2, $1) $$;

CREATE OPERATOR public.= (LEFTARG = text, RIGHTARG = numeric, FUNCTION = oracle_texto_igual_numero,
                          COMMUTATOR = OPERATOR(public.=), NEGATOR = OPERATOR(public.<>));
CREATE OPERATOR public.= (LEFTARG = numeric, RIGHTARG = text, FUNCTION = oracle_numero_igual_texto,
                          COMMUTATOR = OPERATOR(public.=), NEGATOR = OPERATOR(public.<>));
CREATE OPERATOR public.<> (LEFTARG = text, RIGHTARG = numeric, FUNCTION = oracle_texto_diferente_numero,
                           COMMUTATOR = OPERATOR(public.<>), NEGATOR = OPERATOR(public.=));
CREATE OPERATOR public.<> (LEFTARG = numeric, RIGHTARG = text, FUNCTION = oracle_numero_diferente_texto,
                           COMMUTATOR = OPERATOR(public.<>), NEGATOR = OPERATOR(public.=));

-- ---------------------------------------------------------------------------------------------
-- Funções do sistema
-- ---------------------------------------------------------------------------------------------

-- valor do parâmetro (sist_parametro_item.valor); nulo quando não cadastrado
CREATE FUNCTION f_sist_valor_parametro(p_empresa numeric, p_filial numeric, p_campo numeric)
    RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT nullif(i.valor, '')::varchar
      FROM sist_parametro_item i
     WHERE i.empresa = p_empresa AND i.filial = p_filial AND i.campo = p_campo $$;

-- valor do parâmetro, ou o padrão (texto ou número) quando não cadastrado
CREATE FUNCTION f_sist_valor_parametrodef(p_empresa numeric, p_filial numeric, p_campo numeric, p_padrao anycompatible)
    RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT coalesce(f_sist_valor_parametro(p_empresa, p_filial, p_campo),
                    p_padrao::text)::varchar $$;

-- sigla da UF de uma cidade (sist_cidade.codigo)
CREATE FUNCTION f_sist_retorna_sigla_estado(p_cidade numeric)
    RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT c.estado FROM sist_cidade c WHERE c.codigo = p_cidade $$;

-- nome do correntista (cliente, representante, transportadora)
CREATE FUNCTION f_sist_nome_correntista(p_empresa numeric, p_correntista numeric)
    RETURNS varchar LANGUAGE sql STABLE AS $$
    SELECT c.nome FROM sist_correntista c WHERE c.codigo = p_correntista $$;

-- só os algarismos do texto; nulo quando não há nenhum
CREATE FUNCTION f_sist_tira_char(p_texto text)
    RETURNS varchar LANGUAGE sql IMMUTABLE AS $$
    SELECT nullif(regexp_replace(coalesce(p_texto, ''), '[^0-9]', '', 'g'), '')::varchar $$;
