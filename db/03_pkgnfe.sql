-- Banco belvebex: o pacote PKGNFE do Oracle como funções do esquema pkgnfe.
-- Cada procedimento que devolvia um REF CURSOR é aqui uma função RETURNS TABLE com as colunas do
-- cursor (nomes como o código as lê, em minúsculas), calculadas das tabelas de 01_esquema.sql.
-- A biblioteca OracleClient substituta chama  select * from pkgnfe.<proc>(p_a => ..., p_b => ...)
-- com todos os parâmetros de entrada que o código adiciona; NFE_CHAVE_ACESSO devolve numa linha as
-- colunas dos seus parâmetros de saída escalares.
-- Tipos: parâmetros Number -> numeric, VarChar -> varchar, DateTime -> timestamp; colunas de número
-- saem numeric, de texto saem text. Datas que o código corta com Substring ou converte com
-- Convert.ToDateTime saem como texto 'dd/mm/aaaa ...'; as datas dos leiautes 3.xx/4.00 saem como
-- 'aaaa-mm-ddThh:mi:ss+hh:mm' (fuso da sessão).

SET ROLE belvebex;
SET client_min_messages = warning;
SET search_path = public, pg_catalog;

-- =============================================================================================
-- Auxiliares
-- =============================================================================================

-- data e hora no formato dos leiautes NF-e 3.10/4.00 e CT-e 3.00 (com o fuso da sessão)
CREATE FUNCTION pkgnfe.aux_data_hora_tz(p_data timestamp) RETURNS text
    LANGUAGE sql STABLE AS $$
    SELECT pg_catalog.to_char(p_data::timestamptz, 'YYYY-MM-DD"T"HH24:MI:SSTZH:TZM') $$;

-- telefone só com algarismos (DDD + número)
CREATE FUNCTION pkgnfe.aux_fone(p_ddd text, p_fone text) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$
    SELECT f_sist_tira_char(coalesce(p_ddd, '') || coalesce(p_fone, '')) $$;

-- dígito verificador da chave de acesso (módulo 11, pesos 2 a 9 da direita para a esquerda)
CREATE FUNCTION pkgnfe.aux_digito_chave(p_chave43 text) RETURNS integer
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN soma % 11 < 2 THEN 0 ELSE 11 - soma % 11 END
      FROM (SELECT sum(substr(p_chave43, length(p_chave43) - i + 1, 1)::int * (2 + (i - 1) % 8)) AS soma
              FROM generate_series(1, length(p_chave43)) AS i) x $$;

-- código numérico da chave (cNF / cCT, 8 algarismos), tirado do número do documento e diferente dele
CREATE FUNCTION pkgnfe.aux_codigo_numerico(p_numero numeric) RETURNS text
    LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN c = pg_catalog.lpad(trim_scale(p_numero)::text, 8, '0')
                THEN pg_catalog.lpad(((c::numeric + 1) % 100000000)::text, 8, '0') ELSE c END
      FROM (SELECT pg_catalog.lpad(((p_numero * 7919 + 104729) % 100000000)::text, 8, '0') AS c) x $$;

-- CPF (11) ou CNPJ (14) com dígitos verificadores certos
CREATE FUNCTION pkgnfe.aux_cpf_cnpj_valido(p_documento text) RETURNS boolean
    LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
    d      text := f_sist_tira_char(p_documento);
    soma   int;
    resto  int;
    pesos1 int[] := ARRAY[5,4,3,2,9,8,7,6,5,4,3,2];
    pesos2 int[] := ARRAY[6,5,4,3,2,9,8,7,6,5,4,3,2];
BEGIN
    IF d IS NULL OR d ~ '^(.)\1*$' THEN
        RETURN false;
    END IF;
    IF length(d) = 11 THEN
        FOR k IN 0..1 LOOP
            soma := 0;
            FOR i IN 1..9 + k LOOP
                soma := soma + substr(d, i, 1)::int * (11 + k - i);
            END LOOP;
            resto := (soma * 10) % 11;
            IF resto = 10 THEN resto := 0; END IF;
            IF resto <> substr(d, 10 + k, 1)::int THEN RETURN false; END IF;
        END LOOP;
        RETURN true;
    ELSIF length(d) = 14 THEN
        soma := 0;
        FOR i IN 1..12 LOOP soma := soma + substr(d, i, 1)::int * pesos1[i]; END LOOP;
        resto := CASE WHEN soma % 11 < 2 THEN 0 ELSE 11 - soma % 11 END;
        IF resto <> substr(d, 13, 1)::int THEN RETURN false; END IF;
        soma := 0;
        FOR i IN 1..13 LOOP soma := soma + substr(d, i, 1)::int * pesos2[i]; END LOOP;
        resto := CASE WHEN soma % 11 < 2 THEN 0 ELSE 11 - soma % 11 END;
        RETURN resto = substr(d, 14, 1)::int;
    END IF;
    RETURN false;
END $$;

-- nota de NF-e ainda a enviar: ativa, sem autorização, fora de lote, não denegada nem inutilizada
CREATE FUNCTION pkgnfe.aux_nota_pendente(n coml_nota) RETURNS boolean
    LANGUAGE sql STABLE AS $$
    SELECT coalesce(n.situacao, 0) = 0
       AND coalesce(n.nfe_autorizada, 'N') = 'N'
       AND n.lote_numero IS NULL
       AND n.nfe_denegada IS NULL
       AND coalesce(n.nf_inutilizada, 'N') <> 'S' $$;

-- número que referencia o RPS: nota_servico, ou nota_mista com o parâmetro 922 = 'S'
CREATE FUNCTION pkgnfe.aux_referencia_rps(s coml_nota_servico) RETURNS numeric
    LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN coalesce(f_sist_valor_parametro(s.empresa, s.filial, 922), 'N') = 'N'
                THEN s.nota_servico ELSE s.nota_mista END $$;

-- RPS ainda a enviar à prefeitura
CREATE FUNCTION pkgnfe.aux_rps_pendente(s coml_nota_servico) RETURNS boolean
    LANGUAGE sql STABLE AS $$
    SELECT coalesce(s.situacao, 0) <> 1
       AND s.data_cancelamento IS NULL
       AND s.nfse_numero IS NULL
       AND (s.nota_validada IS NULL OR (s.nota_validada = 'N' AND s.protocolo IS NULL)) $$;

-- CT-e OS ainda a enviar: ativo e não autorizado
CREATE FUNCTION pkgnfe.aux_cte_pendente(c coml_cteos) RETURNS boolean
    LANGUAGE sql STABLE AS $$
    SELECT coalesce(c.situacao, 0) = 0 AND coalesce(c.cte_autorizada, 'N') = 'N' $$;

-- =============================================================================================
-- Parâmetros da empresa (os dois programas, no Load)
-- =============================================================================================
CREATE FUNCTION pkgnfe.nfe_server(p_empresa numeric, p_filial numeric)
RETURNS TABLE (
    nfe_tipo_ambiente numeric, cte_tipo_ambiente numeric, nfe_tipo_layout numeric, nfe_certificado text,
    nfe_sigla_ws text, nfe_estado text, nfe_proxy text, nfe_usuario_proxy text, nfe_senha_proxy text,
    nfe_licenca_biblioteca text, nfe_licenca_nota_servico text, nfe_licenca_cte text, serie_nf_servico text,
    cnpj_empresa_prestadora text, insc_municipal text, nfe_ambiente_servicos numeric,
    codigo_ibge_estado numeric, codigo_ibge_empresa numeric, obs_email text,
    versao_licenca text, versao_nfe text, versao_cte text)
LANGUAGE sql STABLE AS $$
    SELECT coalesce(e.nfe_tipo_ambiente, 2), coalesce(e.cte_tipo_ambiente, 2), coalesce(e.nfe_tipo_layout, 1),
           e.nfe_certificado, e.nfe_sigla_ws, e.nfe_estado, e.nfe_proxy, e.nfe_usuario_proxy, e.nfe_senha_proxy,
           e.nfe_licenca_biblioteca, e.nfe_licenca_nota_servico, e.nfe_licenca_cte, e.serie_nf_servico,
           f_sist_tira_char(e.cnpj), e.insc_municipal, coalesce(e.nfe_ambiente_servicos, 2),
           uf.codigo_ibge, ci.ibge, e.obs_email,
           e.versao_licenca, e.versao_nfe, e.versao_cte
      FROM sist_empresa e
      LEFT JOIN sist_cidade ci ON ci.codigo = e.cidade
      LEFT JOIN sist_estado uf ON uf.sigla = ci.estado
     WHERE e.empresa = p_empresa AND e.filial = p_filial $$;

-- =============================================================================================
-- NF-e: lote
-- =============================================================================================

-- próximas notas a enviar da série: menor, maior, última que cabe num lote (50 notas) e próximo lote
CREATE FUNCTION pkgnfe.nfe_intervalo(p_empresa numeric, p_filial numeric, p_serie varchar)
RETURNS TABLE (nota_min numeric, nota_max numeric, nota_media numeric, lote numeric)
LANGUAGE sql STABLE AS $$
    WITH pendentes AS (
        SELECT n.nota_fiscal
          FROM coml_nota n
         WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.serie = p_serie
           AND pkgnfe.aux_nota_pendente(n))
    SELECT min(p.nota_fiscal),
           max(p.nota_fiscal),
           coalesce((SELECT q.nota_fiscal FROM pendentes q ORDER BY q.nota_fiscal OFFSET 49 LIMIT 1),
                    max(p.nota_fiscal)),
           (SELECT coalesce(max(x.lote_numero), 0) + 1
              FROM coml_nota x
             WHERE x.empresa = p_empresa AND x.filial = p_filial)
      FROM pendentes p $$;

-- lotes enviados com notas ainda não autorizadas
CREATE FUNCTION pkgnfe.nfe_verifica_lote(p_empresa numeric, p_filial numeric, p_serie varchar)
RETURNS TABLE (lote_numero numeric)
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT n.lote_numero
      FROM coml_nota n
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.serie = p_serie
       AND n.lote_numero IS NOT NULL
       AND coalesce(n.nfe_autorizada, 'N') = 'N'
       AND n.nfe_denegada IS NULL
       AND coalesce(n.nf_inutilizada, 'N') <> 'S'
     ORDER BY 1 $$;

-- notas do intervalo a enviar (p_lote = 0) ou as notas não autorizadas do lote p_lote
CREATE FUNCTION pkgnfe.nfe_notas_intervalo(p_empresa numeric, p_filial numeric, p_nota_inicial numeric,
                                           p_nota_final numeric, p_serie varchar, p_lote numeric)
RETURNS TABLE (nota_fiscal numeric, serie text, cliente text, emissao text, titulo_padrao text, chave_nfe text)
LANGUAGE sql STABLE AS $$
    SELECT n.nota_fiscal, n.serie, c.nome, pg_catalog.to_char(n.emissao, 'DD/MM/YYYY'), n.titulo_padrao, n.chave_nfe
      FROM coml_nota n
      LEFT JOIN sist_correntista c ON c.codigo = n.cliente
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.serie = p_serie
       AND CASE WHEN coalesce(p_lote, 0) = 0
                THEN pkgnfe.aux_nota_pendente(n)
                     AND n.nota_fiscal BETWEEN coalesce(p_nota_inicial, 0) AND coalesce(nullif(p_nota_final, 0), 999999999)
                ELSE n.lote_numero = p_lote
                     AND coalesce(n.nfe_autorizada, 'N') = 'N'
                     AND n.nfe_denegada IS NULL END
     ORDER BY n.nota_fiscal $$;

-- dados do lote de uma nota para a busca do retorno
CREATE FUNCTION pkgnfe.nfe_busca_lote(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (xml_protocolo_nfe text, lote_recibo_id text, chave_nfe text)
LANGUAGE sql STABLE AS $$
    SELECT n.xml_protocolo_nfe, n.lote_recibo_id, n.chave_nfe
      FROM coml_nota n
     WHERE n.empresa = p_empresa AND n.filial = p_filial
       AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie $$;

-- =============================================================================================
-- NF-e: montagem da nota
-- =============================================================================================

-- confere se a nota tem o que a NF-e exige: retorno -1 e a mensagem quando falta algo, 0 quando está certa
CREATE FUNCTION pkgnfe.nfe_valida_nota(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (retorno numeric, mensagem text)
LANGUAGE plpgsql STABLE AS $$
#variable_conflict use_column
DECLARE
    v_nota     coml_nota;
    v_cli      sist_correntista;
    v_cid      sist_cidade;
    v_uf       sist_estado;
    v_erros    text[] := ARRAY[]::text[];
    v_doc      text;
    v_item     record;
    v_itens    int := 0;
BEGIN
    SELECT * INTO v_nota FROM coml_nota n
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie;
    IF NOT FOUND THEN
        RETURN QUERY SELECT -1::numeric, format('Nota fiscal %s série %s não encontrada.', p_nota_fiscal, p_serie);
        RETURN;
    END IF;

    IF coalesce(v_nota.situacao, 0) <> 0 THEN
        v_erros := v_erros || 'Nota fiscal cancelada no sistema.'::text;
    END IF;
    IF v_nota.nfe_autorizada = 'S' THEN
        v_erros := v_erros || 'Nota fiscal já autorizada.'::text;
    END IF;
    IF coalesce(v_nota.nf_inutilizada, 'N') = 'S' THEN
        v_erros := v_erros || 'Número de nota inutilizado.'::text;
    END IF;
    IF nullif(btrim(v_nota.natureza_operacao), '') IS NULL THEN
        v_erros := v_erros || 'Nota fiscal sem natureza de operação.'::text;
    END IF;
    IF coalesce(v_nota.valor_nota, 0) < 0 THEN
        v_erros := v_erros || 'Valor da nota negativo.'::text;
    END IF;

    -- destinatário
    SELECT * INTO v_cli FROM sist_correntista c WHERE c.codigo = v_nota.cliente;
    IF NOT FOUND THEN
        v_erros := v_erros || format('Cliente %s não cadastrado.', coalesce(v_nota.cliente::text, '(vazio)'));
    ELSE
        v_doc := f_sist_tira_char(v_cli.cpf_cnpj);
        IF coalesce(v_cli.codigo_pais, 1058) = 1058 THEN
            IF v_doc IS NULL THEN
                v_erros := v_erros || format('Cliente %s sem CPF/CNPJ.', v_cli.codigo);
            ELSIF NOT pkgnfe.aux_cpf_cnpj_valido(v_doc) THEN
                v_erros := v_erros || format('CPF/CNPJ %s do cliente %s inválido.', v_cli.cpf_cnpj, v_cli.codigo);
            END IF;
            IF f_sist_tira_char(v_cli.cep) IS NULL OR length(f_sist_tira_char(v_cli.cep)) <> 8 THEN
                v_erros := v_erros || format('Cliente %s sem CEP válido.', v_cli.codigo);
            END IF;
        END IF;
        IF nullif(btrim(v_cli.nome), '') IS NULL THEN
            v_erros := v_erros || format('Cliente %s sem nome.', v_cli.codigo);
        END IF;
        IF nullif(btrim(v_cli.endereco), '') IS NULL THEN
            v_erros := v_erros || format('Cliente %s sem endereço.', v_cli.codigo);
        END IF;
        IF nullif(btrim(v_cli.numero), '') IS NULL THEN
            v_erros := v_erros || format('Cliente %s sem número no endereço.', v_cli.codigo);
        END IF;
        IF nullif(btrim(v_cli.bairro), '') IS NULL THEN
            v_erros := v_erros || format('Cliente %s sem bairro.', v_cli.codigo);
        END IF;
        SELECT * INTO v_cid FROM sist_cidade ci WHERE ci.codigo = v_cli.cidade;
        IF NOT FOUND THEN
            v_erros := v_erros || format('Cliente %s sem cidade.', v_cli.codigo);
        ELSE
            IF v_cid.ibge IS NULL THEN
                v_erros := v_erros || format('Cidade %s do cliente %s sem código IBGE.', v_cid.nome, v_cli.codigo);
            END IF;
            SELECT * INTO v_uf FROM sist_estado uf WHERE uf.sigla = v_cid.estado;
            IF NOT FOUND THEN
                v_erros := v_erros || format('Cidade %s do cliente %s sem estado.', v_cid.nome, v_cli.codigo);
            END IF;
        END IF;
    END IF;

    -- itens
    FOR v_item IN
        SELECT i.item, i.produto, p.codigo AS cadastrado, p.tipo_produto, p.classif_fiscal,
               coalesce(i.cfop, v_nota.cfop) AS cfop, i.qtde, i.valor_item
          FROM coml_nota_item i
          LEFT JOIN cust_produto p ON p.codigo = i.produto
         WHERE i.empresa = v_nota.empresa AND i.filial = v_nota.filial
           AND i.nota_fiscal = v_nota.nota_fiscal AND i.serie = v_nota.serie
         ORDER BY i.item
    LOOP
        v_itens := v_itens + 1;
        IF v_item.cadastrado IS NULL THEN
            v_erros := v_erros || format('Item %s: produto %s não cadastrado.', v_item.item, v_item.produto);
            CONTINUE;
        END IF;
        IF coalesce(v_item.tipo_produto, 'P') <> 'S'
           AND (f_sist_tira_char(v_item.classif_fiscal) IS NULL OR length(f_sist_tira_char(v_item.classif_fiscal)) <> 8) THEN
            v_erros := v_erros || format('Item %s: produto %s sem classificação fiscal (NCM).', v_item.item, v_item.produto);
        END IF;
        IF v_item.cfop IS NULL THEN
            v_erros := v_erros || format('Item %s: sem CFOP.', v_item.item);
        END IF;
        IF coalesce(v_item.qtde, 0) <= 0 THEN
            v_erros := v_erros || format('Item %s: quantidade zerada.', v_item.item);
        END IF;
    END LOOP;
    IF v_itens = 0 THEN
        v_erros := v_erros || 'Nota fiscal sem itens.'::text;
    END IF;

    IF cardinality(v_erros) > 0 THEN
        RETURN QUERY SELECT -1::numeric, array_to_string(v_erros, ' ');
    ELSE
        RETURN QUERY SELECT 0::numeric, NULL::text;
    END IF;
END $$;

-- cabeçalho da nota: emitente, destinatário, entrega, transporte e totais
CREATE FUNCTION pkgnfe.nfe(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (
    chave_nfe text, recibo_nfe text, xml_nfe text, protocolo_nfe text, xml_protocolo_nfe text,
    situacao numeric, motivo_canc text, nfe_tipo_ambiente numeric, nfe_tipo_layout numeric,
    nfe_certificado text, nfe_sigla_ws text, nfe_estado text, nfe_proxy text, nfe_usuario_proxy text,
    nfe_senha_proxy text, nfe_licenca_biblioteca text, entrada_saida numeric, codigo_ibge_estado numeric,
    cnpj text, obs_email text, benef_fiscal text, uf_embarque text, local_embarque text,
    nome_empresa text, fantasia text, endereco_empresa text, numero_empresa text, complemento_empresa text,
    bairro_empresa text, codigo_ibge_empresa numeric, desc_cidade_empresa text, estado_empresa text,
    cep_empresa text, fone_empresa text, ie_empresa text, iest text, insc_municipal_empresa text,
    cnae text, regime_apuracao numeric,
    obs text, cod_obs text, desc_cod_obs text,
    endereco_ent text, bairro_ent text, codigo_ibge_cidade_ent numeric, cep_ent text, desc_cidade_ent text,
    sigla_estado_entrega text, obssemcortes text,
    cfop_produto numeric, cfop_servico numeric, codigo_ibge_iss text, cod_issqn numeric, valor_nota numeric,
    desc_nat_operacao text, indicacaopagto numeric,
    emissao text, data_saida_nfe text, emissao_310 text, data_saida_nfe_310 text,
    finalidade_nfe numeric, complemento_ref_nf numeric, complemento_ref_serie text,
    tipo_consumidor numeric, consumidor_presente numeric, cupom_fiscal text,
    cpf_cnpj_destinatario text, nome_cli text, fantasia_cli text, endereco_cli text, numero_cli text,
    complemento_cli text, bairro_cli text, codigo_ibge_cliente numeric, cidade_cli text, uf_cli text,
    cep_cli text, codigo_pais numeric, nome_pais text, fone_cli text, insc_estadual_cli text, e_mail text,
    rg_cliente text, tipo_insc_estadual text,
    frete numeric, cpf_cnpj_transp text, nome_transp text, insc_estadual_transp text, endereco_transp text,
    cidade_transp text, uf_transp text, placa text, qtde_especie numeric, especie text, marca_transp text,
    numeracao_transp text, peso_liquido numeric, peso_bruto numeric, valor_ii numeric)
LANGUAGE sql STABLE AS $$
    SELECT n.chave_nfe, n.recibo_nfe, n.xml_nfe, n.protocolo_nfe, n.xml_protocolo_nfe,
           n.situacao, n.motivo_canc, coalesce(e.nfe_tipo_ambiente, 2), coalesce(e.nfe_tipo_layout, 1),
           e.nfe_certificado, e.nfe_sigla_ws, e.nfe_estado, e.nfe_proxy, e.nfe_usuario_proxy,
           e.nfe_senha_proxy, e.nfe_licenca_biblioteca, coalesce(n.entrada_saida, 1), ue.codigo_ibge,
           f_sist_tira_char(e.cnpj), e.obs_email, e.benef_fiscal, n.uf_embarque, n.local_embarque,
           -- emitente
           e.razao_social, e.fantasia, e.endereco, e.numero, e.complemento,
           e.bairro, ce.ibge, ce.nome, ce.estado,
           f_sist_tira_char(e.cep), pkgnfe.aux_fone(e.ddd_fone, e.fone), f_sist_tira_char(e.insc_estadual),
           f_sist_tira_char(e.insc_estadual_st), e.insc_municipal,
           f_sist_tira_char(e.cnae), coalesce(e.regime_apuracao, 3),
           -- observações
           substr(n.obs, 1, 160), n.cod_obs, n.desc_cod_obs,
           -- entrega (a UF é a do destinatário quando não há endereço de entrega)
           n.endereco_entrega, n.bairro_entrega, cn.ibge, f_sist_tira_char(n.cep_entrega), cn.nome,
           coalesce(cn.estado, cc.estado), n.obs,
           -- operação
           coalesce(n.cfop, 0), coalesce(n.cfop_servico, 0), coalesce(n.cidade_iss, ce.ibge, 0)::text,
           coalesce(n.item_lista_servico, 0), coalesce(n.valor_nota, 0),
           n.natureza_operacao,
           CASE WHEN EXISTS (SELECT 1 FROM coml_titulo t
                              WHERE t.empresa = n.empresa AND t.filial = n.filial
                                AND t.nota_fiscal = n.nota_fiscal AND t.serie = n.serie) THEN 1 ELSE 0 END,
           pg_catalog.to_char(n.emissao, 'DD/MM/YYYY HH24:MI:SS'),
           pg_catalog.to_char(coalesce(n.data_saida, n.emissao), 'DD/MM/YYYY HH24:MI:SS'),
           pkgnfe.aux_data_hora_tz(n.emissao),
           pkgnfe.aux_data_hora_tz(coalesce(n.data_saida, n.emissao)),
           coalesce(n.finalidade_nfe, 1), coalesce(n.complemento_ref_nf, 0), n.complemento_ref_serie,
           coalesce(n.tipo_consumidor, 0), coalesce(n.consumidor_presente, 1), n.cupom_fiscal,
           -- destinatário (em homologação o nome exigido pela SEFAZ)
           f_sist_tira_char(c.cpf_cnpj),
           CASE WHEN coalesce(e.nfe_tipo_ambiente, 2) = 2
                THEN 'NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL' ELSE c.nome END,
           c.fantasia, c.endereco, c.numero, c.complemento, c.bairro, cc.ibge, cc.nome, cc.estado,
           f_sist_tira_char(c.cep), coalesce(c.codigo_pais, 1058), coalesce(c.nome_pais, 'BRASIL'),
           pkgnfe.aux_fone(c.ddd_fone, c.fone),
           CASE WHEN upper(btrim(c.insc_estadual)) = 'ISENTO' THEN 'ISENTO' ELSE f_sist_tira_char(c.insc_estadual) END,
           coalesce(nullif(cl.email_nfe, ''), c.e_mail), c.rg, coalesce(c.tipo_insc_estadual, 'C'),
           -- transporte
           coalesce(n.frete, 9), f_sist_tira_char(t.cpf_cnpj), t.nome,
           CASE WHEN upper(btrim(t.insc_estadual)) = 'ISENTO' THEN 'ISENTO' ELSE f_sist_tira_char(t.insc_estadual) END,
           t.endereco, ct.nome, ct.estado, n.placa, coalesce(n.qtde_especie, 0), n.especie, n.marca,
           n.numeracao, coalesce(n.peso_liquido, 0), coalesce(n.peso_bruto, 0), coalesce(n.valor_ii, 0)
      FROM coml_nota n
      JOIN sist_empresa e ON e.empresa = n.empresa AND e.filial = n.filial
      LEFT JOIN sist_cidade ce ON ce.codigo = e.cidade
      LEFT JOIN sist_estado ue ON ue.sigla = ce.estado
      LEFT JOIN sist_correntista c ON c.codigo = n.cliente
      LEFT JOIN coml_cliente cl ON cl.codigo = n.cliente
      LEFT JOIN sist_cidade cc ON cc.codigo = c.cidade
      LEFT JOIN sist_cidade cn ON cn.codigo = n.cidade_entrega
      LEFT JOIN sist_correntista t ON t.codigo = n.transp
      LEFT JOIN sist_cidade ct ON ct.codigo = t.cidade
     WHERE n.empresa = p_empresa AND n.filial = p_filial
       AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie $$;

-- nota referenciada por uma nota complementar ou de ajuste (p_nota_fiscal = complemento_ref_nf)
CREATE FUNCTION pkgnfe.nfe_complemetar(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (emissao text, cpf_cnpj text, modelo numeric, chave_nfe text)
LANGUAGE sql STABLE AS $$
    SELECT pg_catalog.to_char(n.emissao, 'YYMM'), f_sist_tira_char(e.cnpj),
           to_number(coalesce(n.modelo, e.modelo_nfe, '55')), n.chave_nfe
      FROM coml_nota n
      JOIN sist_empresa e ON e.empresa = n.empresa AND e.filial = n.filial
     WHERE n.empresa = p_empresa AND n.filial = p_filial
       AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie $$;

-- documentos devolvidos por uma nota de devolução (finalidade 4)
CREATE FUNCTION pkgnfe.nfe_devolucao(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (emissao text, cpf_cnpj text, modelo numeric, chave_nfe_devolucao text)
LANGUAGE sql STABLE AS $$
    SELECT pg_catalog.to_char(r.emissao, 'YYMM'), f_sist_tira_char(r.cpf_cnpj),
           to_number(coalesce(r.modelo, '55')), r.chave_nfe_devolucao
      FROM coml_nota_referencia r
     WHERE r.empresa = p_empresa AND r.filial = p_filial
       AND r.nota_fiscal = p_nota_fiscal AND r.serie = p_serie
     ORDER BY r.sequencia $$;

-- chave de acesso de emitente pessoa física (devolve numa linha os parâmetros de saída)
CREATE FUNCTION pkgnfe.nfe_chave_acesso(p_codigo_uf numeric, p_ano_mes_emissao varchar, p_cnpj_cpf varchar,
                                        p_modelo varchar, p_serie varchar, p_nota_fiscal varchar)
RETURNS TABLE (chave_nfe text, digito_chave text, chave_digito_nfe text)
LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
    v_cnf    text := pkgnfe.aux_codigo_numerico(to_number(p_nota_fiscal));
    v_chave  text;
    v_dv     int;
BEGIN
    v_chave := pg_catalog.lpad(trim_scale(p_codigo_uf)::text, 2, '0')
            || pg_catalog.lpad(coalesce(f_sist_tira_char(p_ano_mes_emissao), ''), 4, '0')
            || pg_catalog.lpad(coalesce(f_sist_tira_char(p_cnpj_cpf), ''), 14, '0')
            || pg_catalog.lpad(coalesce(f_sist_tira_char(p_modelo), '55'), 2, '0')
            || pg_catalog.lpad(coalesce(f_sist_tira_char(p_serie), '0'), 3, '0')
            || pg_catalog.lpad(coalesce(f_sist_tira_char(p_nota_fiscal), '0'), 9, '0')
            || '1'
            || v_cnf;
    v_dv := pkgnfe.aux_digito_chave(v_chave);
    RETURN QUERY SELECT v_cnf, v_dv::text, v_chave || v_dv::text;
END $$;

-- grava a chave de acesso na nota
CREATE FUNCTION pkgnfe.nfe_grava_chave(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric,
                                       p_serie varchar, p_chave_nfe varchar)
RETURNS TABLE (mensagem text, retorno numeric)
LANGUAGE plpgsql VOLATILE AS $$
#variable_conflict use_column
DECLARE
    v_nota coml_nota;
BEGIN
    SELECT * INTO v_nota FROM coml_nota n
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie
       FOR UPDATE;
    IF NOT FOUND THEN
        RETURN QUERY SELECT format('Nota fiscal %s série %s não encontrada.', p_nota_fiscal, p_serie), -1::numeric;
        RETURN;
    END IF;
    IF f_sist_tira_char(p_chave_nfe) IS NULL OR length(p_chave_nfe) <> 44 OR f_sist_tira_char(p_chave_nfe) <> p_chave_nfe THEN
        RETURN QUERY SELECT format('Chave de acesso inválida: %s', coalesce(p_chave_nfe, '(vazia)')), -1::numeric;
        RETURN;
    END IF;
    IF v_nota.nfe_autorizada = 'S' AND v_nota.chave_nfe IS DISTINCT FROM p_chave_nfe THEN
        RETURN QUERY SELECT format('Nota fiscal já autorizada com a chave %s.', v_nota.chave_nfe), -1::numeric;
        RETURN;
    END IF;
    UPDATE coml_nota n SET chave_nfe = p_chave_nfe
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie;
    RETURN QUERY SELECT 'Chave gravada.'::text, 0::numeric;
END $$;

-- itens da nota com os impostos
CREATE FUNCTION pkgnfe.nfe_itens_venda(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (
    tipo_produto text, produto text, codigo_barra text, descricao text, classif_fiscal text,
    perc_icms_sn numeric, extipi text, genero_produto_ncm numeric, cfop numeric, unidade_com text,
    qtde_com text, preco_unitario_com text, preco_unitario numeric, valor_item numeric, base_icms numeric,
    preco_unitario_2 text, unidade text, qtde_2 text, qtde numeric, valor_frete numeric, valor_seguro numeric,
    valor_desconto numeric, valor_outras_despesas numeric, ordem_compra text, item_ordem_compra text,
    drawback text, reg_exportacao text, chave_exportacao text, qtde_exportacao text, cest_opc text,
    lote_estoque text, lote_validade text, lote_fabricacao text,
    situacao_tributaria text, benef_fiscal text, perc_icms numeric, valor_icms numeric,
    perc_reducao_base_icms numeric, base_icms_sub numeric, perc_icms_sub numeric, valor_icms_sub numeric,
    retem_st text, valor_icms_sn numeric, valor_icmsdeson numeric, valor_icmsoperacao numeric,
    perc_diferimento numeric, valor_icmsdiferido numeric, valor_ipi numeric, valor_total_tributos numeric,
    vbcufdest numeric, pfcpufdest numeric, picmsufdest numeric, picmsinter numeric, picmsinterpart numeric,
    vfcpufdest numeric, vicmsufdest numeric, vicmsufremet numeric, origem_situacao_tributaria text,
    vbcfcpst numeric, pfcpst numeric, vfcpst numeric,
    cod_st_pis text, base_pis numeric, perc_pis numeric, valor_pis numeric,
    cod_st_cofins text, base_cofins numeric, perc_cofins numeric, valor_cofins numeric,
    base_cofins_st numeric, perc_cofins_st numeric, valor_cofins_st numeric,
    enquad_ipi text, cod_st_ipi text, base_ipi numeric, perc_ipi numeric, retorno_cfop text,
    perc_iss numeric, valor_iss numeric, base_calculo_ii numeric, despesa_aduaneira numeric,
    valor_ii numeric, valor_iof_ii numeric)
LANGUAGE sql STABLE AS $$
    SELECT coalesce(p.tipo_produto, 'P'), i.produto, coalesce(nullif(p.codigo_barra, ''), 'SEM GTIN'),
           coalesce(nullif(i.descricao, ''), p.descricao), f_sist_tira_char(p.classif_fiscal),
           coalesce(i.perc_icms_sn, 0), p.extipi,
           coalesce(to_number(substr(f_sist_tira_char(p.classif_fiscal), 1, 2)), 0),
           coalesce(i.cfop, n.cfop, 0), coalesce(i.unidade, p.unidade, 'UN'),
           -- quantidade e valor unitário comerciais/tributáveis em texto com ponto decimal (vão ao XML)
           pg_catalog.to_char(coalesce(i.qtde, 0), 'FM99999999990.0000'),
           pg_catalog.to_char(coalesce(i.preco_unitario, 0), 'FM99999999990.0000000000'),
           coalesce(i.preco_unitario, 0), coalesce(i.valor_item, 0),
           coalesce(i.base_icms, 0),
           pg_catalog.to_char(coalesce(i.preco_unitario, 0), 'FM99999999990.0000000000'),
           coalesce(i.unidade, p.unidade, 'UN'),
           pg_catalog.to_char(coalesce(i.qtde, 0), 'FM99999999990.0000'),
           coalesce(i.qtde, 0), coalesce(i.valor_frete, 0), coalesce(i.valor_seguro, 0),
           coalesce(i.valor_desconto, 0), coalesce(i.valor_outras_despesas, 0), i.ordem_compra, i.item_ordem_compra,
           i.drawback, i.reg_exportacao, i.chave_exportacao, to_char(i.qtde_exportacao), p.cest,
           i.lote_estoque, pg_catalog.to_char(i.lote_validade, 'DD/MM/YYYY'), pg_catalog.to_char(i.lote_fabricacao, 'DD/MM/YYYY'),
           -- ICMS: origem + CST (regime normal) ou o CSOSN (simples nacional)
           CASE WHEN length(coalesce(i.cst_icms, '00')) >= 3 THEN i.cst_icms
                ELSE coalesce(i.origem, 0)::text || pg_catalog.lpad(coalesce(i.cst_icms, '00'), 2, '0') END,
           coalesce(i.benef_fiscal, e.benef_fiscal), coalesce(i.perc_icms, 0), coalesce(i.valor_icms, 0),
           coalesce(i.perc_reducao_base_icms, 0), coalesce(i.base_icms_sub, 0), coalesce(i.perc_icms_sub, 0),
           coalesce(i.valor_icms_sub, 0), coalesce(i.retem_st, 'N'), coalesce(i.valor_icms_sn, 0),
           coalesce(i.valor_icms_deson, 0), coalesce(i.valor_icms_operacao, 0), coalesce(i.perc_diferimento, 0),
           coalesce(i.valor_icms_diferido, 0), coalesce(i.valor_ipi, 0), coalesce(i.valor_total_tributos, 0),
           coalesce(i.base_icms_uf_dest, 0), coalesce(i.perc_fcp_uf_dest, 0), coalesce(i.perc_icms_uf_dest, 0),
           coalesce(i.perc_icms_inter, 0), coalesce(i.perc_icms_inter_part, 0), coalesce(i.valor_fcp_uf_dest, 0),
           coalesce(i.valor_icms_uf_dest, 0), coalesce(i.valor_icms_uf_remet, 0), coalesce(i.origem, 0)::text,
           coalesce(i.base_fcp_st, 0), coalesce(i.perc_fcp_st, 0), coalesce(i.valor_fcp_st, 0),
           coalesce(i.cst_pis, '07'), coalesce(i.base_pis, 0), coalesce(i.perc_pis, 0), coalesce(i.valor_pis, 0),
           coalesce(i.cst_cofins, '07'), coalesce(i.base_cofins, 0), coalesce(i.perc_cofins, 0), coalesce(i.valor_cofins, 0),
           coalesce(i.base_cofins_st, 0), coalesce(i.perc_cofins_st, 0), coalesce(i.valor_cofins_st, 0),
           coalesce(i.enquad_ipi, '999'), coalesce(i.cst_ipi, '99'), coalesce(i.base_ipi, 0), coalesce(i.perc_ipi, 0),
           coalesce(i.retorno_cfop, 'N'),
           coalesce(i.perc_iss, 0), coalesce(i.valor_iss, 0), coalesce(i.base_ii, 0), coalesce(i.despesa_aduaneira, 0),
           coalesce(i.valor_ii, 0), coalesce(i.valor_iof, 0)
      FROM coml_nota_item i
      JOIN coml_nota n ON n.empresa = i.empresa AND n.filial = i.filial
                      AND n.nota_fiscal = i.nota_fiscal AND n.serie = i.serie
      JOIN sist_empresa e ON e.empresa = i.empresa AND e.filial = i.filial
      LEFT JOIN cust_produto p ON p.codigo = i.produto
     WHERE i.empresa = p_empresa AND i.filial = p_filial
       AND i.nota_fiscal = p_nota_fiscal AND i.serie = p_serie
     ORDER BY i.item $$;

-- declarações de importação de um item
CREATE FUNCTION pkgnfe.nfe_di(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar,
                              p_produto varchar)
RETURNS TABLE (numero_di text, data_registro text, local_desembaraco text, uf_desembaraco text,
               data_desembaraco text, codigo_exportador text, data_registro310 text, data_desembaraco310 text,
               via_transporte numeric, valor_afrmm numeric, tipo_intermedio numeric, cnpj_encomendante text,
               sigla_uf_encomendante text)
LANGUAGE sql STABLE AS $$
    SELECT d.numero_di, pg_catalog.to_char(d.data_registro, 'DD/MM/YYYY'), d.local_desembaraco, d.uf_desembaraco,
           pg_catalog.to_char(d.data_desembaraco, 'DD/MM/YYYY'), d.codigo_exportador,
           pg_catalog.to_char(d.data_registro, 'YYYY-MM-DD'), pg_catalog.to_char(d.data_desembaraco, 'YYYY-MM-DD'),
           coalesce(d.via_transporte, 1), coalesce(d.valor_afrmm, 0), coalesce(d.tipo_intermedio, 1),
           f_sist_tira_char(d.cnpj_encomendante), d.sigla_uf_encomendante
      FROM coml_nota_di d
     WHERE d.empresa = p_empresa AND d.filial = p_filial AND d.nota_fiscal = p_nota_fiscal
       AND d.serie = p_serie AND d.produto = p_produto
     ORDER BY d.numero_di $$;

CREATE FUNCTION pkgnfe.nfe_di_adicao(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar,
                                     p_produto varchar, p_numero_di varchar)
RETURNS TABLE (numero_adicao numeric, sequencia numeric, codigo_fabricante text, valor_desconto numeric, drawback text)
LANGUAGE sql STABLE AS $$
    SELECT a.numero_adicao, a.sequencia, a.codigo_fabricante, coalesce(a.valor_desconto, 0), a.drawback
      FROM coml_nota_di_adicao a
     WHERE a.empresa = p_empresa AND a.filial = p_filial AND a.nota_fiscal = p_nota_fiscal
       AND a.serie = p_serie AND a.produto = p_produto AND a.numero_di = p_numero_di
     ORDER BY a.numero_adicao, a.sequencia $$;

-- combustível (produto com código ANP) de um item
CREATE FUNCTION pkgnfe.nfe_comb(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar,
                                p_produto varchar)
RETURNS TABLE (prod_anp text, reg_codif text, qtde_temp numeric, uf_consumo text,
               base_cide numeric, perc_cide numeric, valor_cide numeric)
LANGUAGE sql STABLE AS $$
    SELECT p.prod_anp, p.reg_codif, coalesce(i.qtde, 0), cc.estado, 0::numeric, 0::numeric, 0::numeric
      FROM coml_nota_item i
      JOIN cust_produto p ON p.codigo = i.produto
      JOIN coml_nota n ON n.empresa = i.empresa AND n.filial = i.filial
                      AND n.nota_fiscal = i.nota_fiscal AND n.serie = i.serie
      LEFT JOIN sist_correntista c ON c.codigo = n.cliente
      LEFT JOIN sist_cidade cc ON cc.codigo = c.cidade
     WHERE i.empresa = p_empresa AND i.filial = p_filial AND i.nota_fiscal = p_nota_fiscal
       AND i.serie = p_serie AND i.produto = p_produto
       AND nullif(p.prod_anp, '') IS NOT NULL
     ORDER BY i.item $$;

-- títulos (duplicatas): valor em texto com duas decimais (o código tira as vírgulas e divide por 100)
CREATE FUNCTION pkgnfe.nfe_titulos(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (valor_titulo text, vencimento text)
LANGUAGE sql STABLE AS $$
    SELECT pg_catalog.to_char(t.valor, 'FM999999999990.00'), pg_catalog.to_char(t.vencimento, 'DD/MM/YYYY')
      FROM coml_titulo t
     WHERE t.empresa = p_empresa AND t.filial = p_filial
       AND t.nota_fiscal = p_nota_fiscal AND t.serie = p_serie
     ORDER BY t.parcela $$;

-- =============================================================================================
-- NF-e: cancelamento, inutilização, carta de correção, consultas
-- =============================================================================================

-- dados para cancelar a nota ou inutilizar o número (a linha sai mesmo sem nota: dados da empresa)
CREATE FUNCTION pkgnfe.nfe_cancto(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (chave_nfe text, protocolo text, nfe_autorizada text, situacao numeric, motivo_canc text,
               codigo_ibge numeric, ano_canc text, cnpj text, modelo_nfe text, nota_fiscal numeric,
               nfe_denegada text)
LANGUAGE sql STABLE AS $$
    SELECT n.chave_nfe,
           -- protocolo_nfe guarda "nProt data": o número do protocolo é o primeiro termo
           split_part(btrim(n.protocolo_nfe), ' ', 1),
           n.nfe_autorizada, coalesce(n.situacao, 0), n.motivo_canc,
           ue.codigo_ibge, pg_catalog.to_char(coalesce(n.emissao, localtimestamp(0)), 'YY'),
           f_sist_tira_char(e.cnpj), coalesce(n.modelo, e.modelo_nfe, '55'),
           p_nota_fiscal, n.nfe_denegada
      FROM sist_empresa e
      LEFT JOIN sist_cidade ce ON ce.codigo = e.cidade
      LEFT JOIN sist_estado ue ON ue.sigla = ce.estado
      LEFT JOIN coml_nota n ON n.empresa = e.empresa AND n.filial = e.filial
                           AND n.nota_fiscal = p_nota_fiscal AND n.serie = p_serie
     WHERE e.empresa = p_empresa AND e.filial = p_filial $$;

-- carta de correção mais recente da nota (situacao 0 a enviar, 9 registrada)
CREATE FUNCTION pkgnfe.nfe_cce(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (chave_nfe text, descricao text, data_cce text, numero_correcao numeric, nota_fiscal numeric,
               situacao numeric, cnpj text)
LANGUAGE sql STABLE AS $$
    SELECT n.chave_nfe, f.descricao, pg_catalog.to_char(f.data_cce, 'DD/MM/YYYY HH24:MI:SS'), f.numero_correcao,
           f.nota_fiscal, coalesce(f.situacao, 0), f_sist_tira_char(e.cnpj)
      FROM fisc_carta_correcao_eletronica f
      JOIN coml_nota n ON n.empresa = f.empresa AND n.filial = f.filial
                      AND n.nota_fiscal = f.nota_fiscal AND n.serie = f.serie
      JOIN sist_empresa e ON e.empresa = f.empresa AND e.filial = f.filial
     WHERE f.empresa = p_empresa AND f.filial = p_filial
       AND f.nota_fiscal = p_nota_fiscal AND f.serie = p_serie
     ORDER BY f.numero_correcao DESC
     LIMIT 1 $$;

-- notas autorizadas do intervalo (0 = sem limite) ou do lote, para imprimir, gerar PDF/XML e mandar e-mail
CREATE FUNCTION pkgnfe.nfe_consulta_impresao(p_empresa numeric, p_filial numeric, p_nota_inicial numeric,
                                             p_nota_final numeric, p_serie varchar, p_lote numeric)
RETURNS TABLE (nota_fiscal numeric, serie text, cliente text, emissao text, chave_nfe text, obs text,
               impressa text, titulo_padrao text, email text)
LANGUAGE sql STABLE AS $$
    SELECT n.nota_fiscal, n.serie, c.nome, pg_catalog.to_char(n.emissao, 'DD/MM/YYYY'), n.chave_nfe,
           -- 21 posições de e-mail no início: o envio troca-as por "E-mail:   <data>." (Substring(21))
           CASE WHEN n.envio_email IS NULL THEN 'E-mail: Não enviado. '
                ELSE 'E-mail:   ' || pg_catalog.to_char(n.envio_email, 'DD/MM/YYYY') || '.' END
             || '   Lote Nº: ' || coalesce(n.lote_numero, 0)::text || '.   '
             || CASE WHEN coalesce(n.situacao, 0) = 1 THEN 'Cancelada' ELSE 'Autorizada' END || '.   '
             || CASE WHEN n.impressa = 'S' THEN 'Impressa: Sim.' ELSE 'Impressa: Não.' END,
           coalesce(n.impressa, 'N'), n.titulo_padrao,
           pg_catalog.to_char(n.envio_email, 'DD/MM/YYYY')
      FROM coml_nota n
      LEFT JOIN sist_correntista c ON c.codigo = n.cliente
     WHERE n.empresa = p_empresa AND n.filial = p_filial AND n.serie = p_serie
       AND n.nfe_autorizada = 'S'
       AND (coalesce(p_nota_inicial, 0) = 0 OR n.nota_fiscal >= p_nota_inicial)
       AND (coalesce(p_nota_final, 0) = 0 OR n.nota_fiscal <= p_nota_final)
       AND (coalesce(p_lote, 0) = 0 OR n.lote_numero = p_lote)
     ORDER BY n.nota_fiscal $$;

-- notas com XML autorizado do período, para o backup e o envio à Onvio (parâmetros vazios = todas)
CREATE FUNCTION pkgnfe.backup_nfe(p_empresa numeric DEFAULT NULL, p_filial numeric DEFAULT NULL,
                                  p_cliente numeric DEFAULT NULL, p_data_inicial timestamp DEFAULT NULL,
                                  p_data_final timestamp DEFAULT NULL)
RETURNS TABLE (empresa numeric, filial numeric, situacao numeric, nota_fiscal numeric, serie text,
               xml_nfe text, xml_cancelamento text, cliente numeric)
LANGUAGE sql STABLE AS $$
    SELECT n.empresa, n.filial, coalesce(n.situacao, 0), n.nota_fiscal, n.serie,
           n.xml_nfe, n.xml_cancelamento, n.cliente
      FROM coml_nota n
     WHERE (p_empresa IS NULL OR n.empresa = p_empresa)
       AND (p_filial IS NULL OR n.filial = p_filial)
       AND (p_cliente IS NULL OR n.cliente = p_cliente)
       AND trunc(n.emissao) >= coalesce(trunc(p_data_inicial), '-infinity'::timestamp)
       AND trunc(n.emissao) <= coalesce(trunc(p_data_final), 'infinity'::timestamp)
       AND length(n.xml_protocolo_nfe) > 0
       AND n.nfe_autorizada = 'S'
       AND length(n.xml_nfe) > 0
     ORDER BY n.empresa, n.filial, n.serie, n.nota_fiscal $$;

-- =============================================================================================
-- NFS-e
-- =============================================================================================

-- intervalo de RPS a enviar da série
CREATE FUNCTION pkgnfe.nfe_servico_intervalo(p_empresa numeric, p_filial numeric, p_serie varchar)
RETURNS TABLE (nota_inicial numeric, nota_final numeric)
LANGUAGE sql STABLE AS $$
    SELECT min(pkgnfe.aux_referencia_rps(s)), max(pkgnfe.aux_referencia_rps(s))
      FROM coml_nota_servico s
     WHERE s.empresa = p_empresa AND s.filial = p_filial AND s.serie = p_serie
       AND pkgnfe.aux_rps_pendente(s) $$;

-- RPS a enviar do intervalo; valores em centavos e alíquota em centésimos de ponto percentual
CREATE FUNCTION pkgnfe.nfe_servico(p_empresa numeric, p_filial numeric, p_nota_inicial numeric,
                                   p_nota_final numeric, p_serie varchar)
RETURNS TABLE (
    cpf_cnpj_tomador text, cpf_cnpj_intermediario text, nota_rps numeric, discriminacao_servico text, obs text,
    serie_rps text, tipo_rps numeric, emissao text, natureza_operacao_servico numeric,
    regime_tributacao_servico numeric, optante_simples_nacional numeric, incentivo_cultural numeric,
    status_rps numeric, numero_rps_substituto numeric, serie_rps_substituto text, tipo_rps_substituto numeric,
    valor_servico numeric, valor_deducoes numeric, valor_pis numeric, valor_cofins numeric, valor_inss numeric,
    valor_ir numeric, valor_csll numeric, iss_retido numeric, valor_iss numeric, valor_iss_retido numeric,
    outras_retencoes numeric, base_calculo numeric, aliquota_iss numeric, valor_liquido_nfse numeric,
    desconto_incondicionado numeric, desconto_condicionado numeric, codigo_servico text, cnae text,
    codigo_tributacao_municipio text, codigo_municipio numeric, cnpj_prestador text, insc_municipal text,
    insc_municipal_tomador text, nome_cli text, endereco_cli text, numero_cli text, complemento_cli text,
    bairro_cli text, codigo_municipio_tomador numeric, codigo_ibge_uf_tomador numeric, cep_tomador text,
    fone_tomador text, e_mail text, razao_social_intermediario text, insc_municipal_intermediario text,
    codigo_obra text, art_construcao_civil text, cidade_prestador numeric, sigla_estado_entrega text,
    nota_servico numeric, serie text)
LANGUAGE sql STABLE AS $$
    SELECT f_sist_tira_char(c.cpf_cnpj), f_sist_tira_char(m.cpf_cnpj), s.nota_servico,
           coalesce(s.discriminacao, ''), coalesce(s.obs, ''),
           s.serie, coalesce(s.tipo_rps, 1), pg_catalog.to_char(s.emissao, 'YYYY-MM-DD"T"HH24:MI:SS'),
           coalesce(s.natureza_operacao, 1), s.regime_especial_tributacao,
           coalesce(s.optante_simples_nacional, CASE WHEN e.regime_apuracao = 1 THEN 1 ELSE 2 END),
           coalesce(s.incentivo_cultural, 2), coalesce(s.status_rps, 1),
           s.numero_rps_substituto, s.serie_rps_substituto, s.tipo_rps_substituto,
           round(v.servico * 100), round(v.deducoes * 100), round(coalesce(s.valor_pis, 0) * 100),
           round(coalesce(s.valor_cofins, 0) * 100), round(coalesce(s.valor_inss, 0) * 100),
           round(coalesce(s.valor_ir, 0) * 100), round(coalesce(s.valor_csll, 0) * 100),
           coalesce(s.iss_retido, 2), round(v.iss * 100),
           round(CASE WHEN s.iss_retido = 1 THEN coalesce(nullif(s.valor_iss_retido, 0), v.iss)
                      ELSE coalesce(s.valor_iss_retido, 0) END * 100),
           round(coalesce(s.outras_retencoes, 0) * 100), round(v.base * 100),
           round(coalesce(s.aliquota_iss, 0) * 100),
           round((v.servico - coalesce(s.valor_pis, 0) - coalesce(s.valor_cofins, 0) - coalesce(s.valor_inss, 0)
                  - coalesce(s.valor_ir, 0) - coalesce(s.valor_csll, 0) - coalesce(s.outras_retencoes, 0)
                  - CASE WHEN s.iss_retido = 1 THEN v.iss ELSE 0 END
                  - coalesce(s.desconto_incondicionado, 0) - coalesce(s.desconto_condicionado, 0)) * 100),
           round(coalesce(s.desconto_incondicionado, 0) * 100), round(coalesce(s.desconto_condicionado, 0) * 100),
           s.item_lista_servico, f_sist_tira_char(e.cnae), s.codigo_tributacao_municipio,
           coalesce(s.cidade_prestacao, ce.ibge), f_sist_tira_char(e.cnpj), e.insc_municipal,
           c.insc_municipal, c.nome, c.endereco, c.numero, c.complemento,
           c.bairro, cc.ibge, uc.codigo_ibge, f_sist_tira_char(c.cep),
           pkgnfe.aux_fone(c.ddd_fone, c.fone), coalesce(nullif(cl.email_nfse, ''), c.e_mail),
           m.nome, m.insc_municipal, s.codigo_obra, s.art_construcao_civil, ce.ibge, cc.estado,
           s.nota_servico, s.serie
      FROM coml_nota_servico s
      JOIN sist_empresa e ON e.empresa = s.empresa AND e.filial = s.filial
      LEFT JOIN sist_cidade ce ON ce.codigo = e.cidade
      LEFT JOIN sist_correntista c ON c.codigo = s.cliente
      LEFT JOIN coml_cliente cl ON cl.codigo = s.cliente
      LEFT JOIN sist_cidade cc ON cc.codigo = c.cidade
      LEFT JOIN sist_estado uc ON uc.sigla = cc.estado
      LEFT JOIN sist_correntista m ON m.codigo = s.intermediario
      CROSS JOIN LATERAL (
          SELECT coalesce(s.valor_servico, 0) AS servico,
                 coalesce(s.valor_deducoes, 0) AS deducoes,
                 coalesce(s.valor_servico, 0) - coalesce(s.valor_deducoes, 0)
                     - coalesce(s.desconto_incondicionado, 0) AS base,
                 coalesce(nullif(s.valor_iss, 0),
                          round((coalesce(s.valor_servico, 0) - coalesce(s.valor_deducoes, 0)
                                 - coalesce(s.desconto_incondicionado, 0)) * coalesce(s.aliquota_iss, 0) / 100, 2)) AS iss
      ) v
     WHERE s.empresa = p_empresa AND s.filial = p_filial AND s.serie = p_serie
       AND pkgnfe.aux_referencia_rps(s) BETWEEN p_nota_inicial AND p_nota_final
       AND pkgnfe.aux_rps_pendente(s)
     ORDER BY pkgnfe.aux_referencia_rps(s) $$;

-- dados para cancelar a NFS-e da nota p_nota_fiscal (coml_nota_servico.nota_mista)
CREATE FUNCTION pkgnfe.nfse_cancto(p_empresa numeric, p_filial numeric, p_nota_fiscal numeric, p_serie varchar)
RETURNS TABLE (nota_validada text, situacao numeric, insc_municipal text, nfse_numero text, cliente numeric,
               data_cancelamento text, rps numeric)
LANGUAGE sql STABLE AS $$
    SELECT s.nota_validada,
           greatest(coalesce(n.situacao, 0), coalesce(s.situacao, 0)),
           e.insc_municipal, s.nfse_numero, s.cliente,
           pg_catalog.to_char(s.data_cancelamento, 'DD/MM/YYYY HH24:MI:SS'), s.nota_servico
      FROM coml_nota_servico s
      JOIN sist_empresa e ON e.empresa = s.empresa AND e.filial = s.filial
      LEFT JOIN coml_nota n ON n.empresa = s.empresa AND n.filial = s.filial
                           AND n.nota_fiscal = s.nota_mista AND n.serie = s.serie_mista
     WHERE s.empresa = p_empresa AND s.filial = p_filial
       AND s.nota_mista = p_nota_fiscal AND s.serie = p_serie
     ORDER BY s.nota_servico DESC
     LIMIT 1 $$;

-- =============================================================================================
-- CT-e OS (programa 1)
-- =============================================================================================

-- próximos conhecimentos a enviar da série
CREATE FUNCTION pkgnfe.nfe_intervalo_cteos(p_empresa numeric, p_filial numeric, p_serie varchar)
RETURNS TABLE (nota_min numeric, nota_max numeric, nota_media numeric, lote numeric)
LANGUAGE sql STABLE AS $$
    WITH pendentes AS (
        SELECT c.conhecimento
          FROM coml_cteos c
         WHERE c.empresa = p_empresa AND c.filial = p_filial AND c.serie = p_serie
           AND pkgnfe.aux_cte_pendente(c))
    SELECT min(p.conhecimento),
           max(p.conhecimento),
           coalesce((SELECT q.conhecimento FROM pendentes q ORDER BY q.conhecimento OFFSET 49 LIMIT 1),
                    max(p.conhecimento)),
           (SELECT coalesce(max(x.lote_numero), 0) + 1
              FROM coml_cteos x
             WHERE x.empresa = p_empresa AND x.filial = p_filial)
      FROM pendentes p $$;

CREATE FUNCTION pkgnfe.nfe_notas_intervalo_cteos(p_empresa numeric, p_filial numeric,
                                                 p_conhecimento_inicial numeric, p_conhecimento_final numeric,
                                                 p_serie varchar, p_lote numeric)
RETURNS TABLE (conhecimento numeric, serie text, emissao text)
LANGUAGE sql STABLE AS $$
    SELECT c.conhecimento, c.serie, pg_catalog.to_char(c.data_emissao, 'DD/MM/YYYY')
      FROM coml_cteos c
     WHERE c.empresa = p_empresa AND c.filial = p_filial AND c.serie = p_serie
       AND CASE WHEN coalesce(p_lote, 0) = 0
                THEN pkgnfe.aux_cte_pendente(c)
                     AND c.conhecimento BETWEEN coalesce(p_conhecimento_inicial, 0)
                                            AND coalesce(nullif(p_conhecimento_final, 0), 999999999)
                ELSE c.lote_numero = p_lote AND coalesce(c.cte_autorizada, 'N') = 'N' END
     ORDER BY c.conhecimento $$;

-- partes da chave de acesso do CT-e OS (modelo 67)
CREATE FUNCTION pkgnfe.cteos_chave(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar)
RETURNS TABLE (cuf text, ano text, mes text, cnpj text, modelo text, serie text, numero text, tpemis text,
               codigoseguranca text)
LANGUAGE sql STABLE AS $$
    SELECT ue.codigo_ibge::text, pg_catalog.to_char(c.data_emissao, 'YY'), pg_catalog.to_char(c.data_emissao, 'MM'),
           f_sist_tira_char(e.cnpj), '67', trim_scale(to_number(c.serie))::text, c.conhecimento::text, '1',
           pkgnfe.aux_codigo_numerico(c.conhecimento)
      FROM coml_cteos c
      JOIN sist_empresa e ON e.empresa = c.empresa AND e.filial = c.filial
      LEFT JOIN sist_cidade ce ON ce.codigo = e.cidade
      LEFT JOIN sist_estado ue ON ue.sigla = ce.estado
     WHERE c.empresa = p_empresa AND c.filial = p_filial
       AND c.conhecimento = p_conhecimento AND c.serie = p_serie $$;

-- dados do CT-e OS: identificação, emitente, prestação, impostos, seguro e fatura
CREATE FUNCTION pkgnfe.cteos(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar)
RETURNS TABLE (
    cuf numeric, cfop numeric, natop text, forpag numeric, mod numeric, serie numeric, nct numeric,
    dhemi text, dhemi_300 text, tpimp numeric, tpemis numeric, tpcte numeric, procemi numeric, verproc text,
    cmunenv numeric, xmunenv text, ufenv text, modal text, tpserv numeric,
    cmunini numeric, xmunini text, ufini text, cmunfim numeric, xmunfim text, uffim text,
    retira numeric, xdetretira text, placa_veiculo text,
    cnpj text, ie text, xnome text, xfant_opc text, xlgr text, nro text, xcpl_opc text, xbairro text,
    cmun numeric, xmun text, cep_opc text, uf text, fone_opc text, email_opc text,
    toma numeric, obs_contribuinte text, obs_fiscal text, obs_geral text,
    remetente text, expedidor text, recebedor text, destinatario text, taf text, nroregestadual text,
    tomador numeric, valor_prestacao numeric, valor_receber numeric,
    cst text, base_icms numeric, perc_icms numeric, valor_icms numeric, cred_icms numeric,
    perc_reduc_icms numeric, valor_tributos numeric,
    base_icms_uf_dest numeric, perc_fcp_uf_dest numeric, perc_icms_uf_dest numeric, perc_icms_inter numeric,
    perc_icms_inter_part numeric, valor_fcp_uf_dest numeric, valor_icms_uf_dest numeric, valor_icms_uf_remet numeric,
    seguro_respons numeric, seguro_seguradora text, seguro_apolice text, seguro_averbacao text, rntrc text,
    fatura_numero text, fatura_valor_orig numeric, fatura_valor_desc numeric, fatura_valor_liq numeric,
    desc_produto_predom text)
LANGUAGE sql STABLE AS $$
    SELECT ue.codigo_ibge, coalesce(c.cfop, 0), coalesce(c.natureza_operacao, 'PRESTACAO DE SERVICO DE TRANSPORTE'),
           coalesce(c.forma_pagamento, 0), 67, coalesce(to_number(c.serie), 0), c.conhecimento,
           pg_catalog.to_char(c.data_emissao, 'DD/MM/YYYY HH24:MI:SS'), pkgnfe.aux_data_hora_tz(c.data_emissao),
           coalesce(e.nfe_tipo_layout, 1), 1, 0, 0, '3.00',
           ce.ibge, ce.nome, ce.estado, coalesce(c.modal, '01'), coalesce(c.tipo_servico, 6),
           coalesce(ci.ibge, ce.ibge), coalesce(ci.nome, ce.nome), coalesce(ci.estado, c.uf_carrega, ce.estado),
           cf.ibge, cf.nome, coalesce(cf.estado, c.uf_descarrega),
           coalesce(c.retira, 1), c.detalhe_retira, c.placa_veiculo,
           -- emitente
           f_sist_tira_char(e.cnpj), f_sist_tira_char(e.insc_estadual), e.razao_social, e.fantasia, e.endereco,
           e.numero, e.complemento, e.bairro, ce.ibge, ce.nome, f_sist_tira_char(e.cep), ce.estado,
           pkgnfe.aux_fone(e.ddd_fone, e.fone), e.email,
           4, c.obs_contribuinte, c.obs_fiscal, c.obs_geral,
           rem.nome, exp.nome, rec.nome, des.nome, e.taf, e.nro_reg_estadual,
           c.tomador, coalesce(c.valor_prestacao, 0), coalesce(c.valor_receber, c.valor_prestacao, 0),
           coalesce(c.cst_icms, '00'), coalesce(c.base_icms, 0), coalesce(c.perc_icms, 0), coalesce(c.valor_icms, 0),
           coalesce(c.cred_icms, 0), coalesce(c.perc_reduc_icms, 0), coalesce(c.valor_tributos, 0),
           coalesce(c.base_icms_uf_dest, 0), coalesce(c.perc_fcp_uf_dest, 0), coalesce(c.perc_icms_uf_dest, 0),
           coalesce(c.perc_icms_inter, 0), coalesce(c.perc_icms_inter_part, 0), coalesce(c.valor_fcp_uf_dest, 0),
           coalesce(c.valor_icms_uf_dest, 0), coalesce(c.valor_icms_uf_remet, 0),
           coalesce(c.seguro_respons, 4), c.seguradora, c.apolice, c.averbacao, e.rntrc,
           coalesce(c.fatura_numero, c.conhecimento::text), f.orig, coalesce(c.fatura_valor_desc, 0),
           f.orig - coalesce(c.fatura_valor_desc, 0),
           coalesce(c.descricao_servico, 'TRANSPORTE DE PESSOAS')
      FROM coml_cteos c
      JOIN sist_empresa e ON e.empresa = c.empresa AND e.filial = c.filial
      LEFT JOIN sist_cidade ce ON ce.codigo = e.cidade
      LEFT JOIN sist_estado ue ON ue.sigla = ce.estado
      LEFT JOIN sist_cidade ci ON ci.codigo = c.cidade_carrega
      LEFT JOIN sist_cidade cf ON cf.codigo = c.cidade_descarrega
      LEFT JOIN sist_correntista rem ON rem.codigo = c.remetente
      LEFT JOIN sist_correntista exp ON exp.codigo = c.expedidor
      LEFT JOIN sist_correntista rec ON rec.codigo = c.recebedor
      LEFT JOIN sist_correntista des ON des.codigo = c.destinatario
      CROSS JOIN LATERAL (
          SELECT coalesce((SELECT sum(t.valor) FROM coml_cteos_titulo t
                            WHERE t.empresa = c.empresa AND t.filial = c.filial
                              AND t.conhecimento = c.conhecimento AND t.serie = c.serie),
                          c.valor_receber, c.valor_prestacao, 0) AS orig
      ) f
     WHERE c.empresa = p_empresa AND c.filial = p_filial
       AND c.conhecimento = p_conhecimento AND c.serie = p_serie $$;

-- tomador do serviço (o CPF/CNPJ sai nas duas colunas; o código escolhe pelo tamanho)
CREATE FUNCTION pkgnfe.cteos_cliente(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar,
                                     p_cliente numeric)
RETURNS TABLE (cnpj text, cpf text, ie text, xnome text, xfant_opc text, fone_opc text, xlgr text, nro text,
               xcpl_opc text, xbairro text, cmun numeric, xmun text, cep_opc text, uf text, cpais_opc numeric,
               xpais_opc text, email_opc text)
LANGUAGE sql STABLE AS $$
    SELECT f_sist_tira_char(t.cpf_cnpj), f_sist_tira_char(t.cpf_cnpj),
           CASE WHEN upper(btrim(t.insc_estadual)) = 'ISENTO' THEN 'ISENTO' ELSE f_sist_tira_char(t.insc_estadual) END,
           t.nome, t.fantasia, pkgnfe.aux_fone(t.ddd_fone, t.fone), t.endereco, t.numero, t.complemento, t.bairro,
           ct.ibge, ct.nome, f_sist_tira_char(t.cep), ct.estado, coalesce(t.codigo_pais, 1058),
           coalesce(t.nome_pais, 'BRASIL'), coalesce(nullif(cl.email_nfe, ''), t.e_mail)
      FROM sist_correntista t
      LEFT JOIN coml_cliente cl ON cl.codigo = t.codigo
      LEFT JOIN sist_cidade ct ON ct.codigo = t.cidade
     WHERE t.codigo = p_cliente
       AND EXISTS (SELECT 1 FROM coml_cteos c
                    WHERE c.empresa = p_empresa AND c.filial = p_filial
                      AND c.conhecimento = p_conhecimento AND c.serie = p_serie) $$;

-- UFs do percurso
CREATE FUNCTION pkgnfe.cteos_percurso(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar)
RETURNS TABLE (ufper text)
LANGUAGE sql STABLE AS $$
    SELECT p.uf
      FROM coml_cteos_percurso p
     WHERE p.empresa = p_empresa AND p.filial = p_filial
       AND p.conhecimento = p_conhecimento AND p.serie = p_serie
     ORDER BY p.sequencia $$;

-- NF-e ligadas ao conhecimento
CREATE FUNCTION pkgnfe.cteos_notas(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar)
RETURNS TABLE (chave text, suframa text)
LANGUAGE sql STABLE AS $$
    SELECT n.chave_nfe, coalesce(n.suframa, cl.suframa)
      FROM coml_cteos_nota n
      JOIN coml_cteos c ON c.empresa = n.empresa AND c.filial = n.filial
                       AND c.conhecimento = n.conhecimento AND c.serie = n.serie
      LEFT JOIN coml_cliente cl ON cl.codigo = c.tomador
     WHERE n.empresa = p_empresa AND n.filial = p_filial
       AND n.conhecimento = p_conhecimento AND n.serie = p_serie
     ORDER BY n.chave_nfe $$;

-- duplicatas do conhecimento (vencimento em texto dd/mm/aaaa)
CREATE FUNCTION pkgnfe.cteos_duplicatas(p_empresa numeric, p_filial numeric, p_conhecimento numeric, p_serie varchar)
RETURNS TABLE (numero text, data_vencimento text, valor numeric)
LANGUAGE sql STABLE AS $$
    SELECT pg_catalog.lpad(t.parcela::text, 3, '0'), pg_catalog.to_char(t.vencimento, 'DD/MM/YYYY'), t.valor
      FROM coml_cteos_titulo t
     WHERE t.empresa = p_empresa AND t.filial = p_filial
       AND t.conhecimento = p_conhecimento AND t.serie = p_serie
     ORDER BY t.parcela $$;

-- =============================================================================================
-- Caminho de busca fixo nas funções (public antes de pg_catalog, como o banco): elas funcionam
-- qualquer que seja o search_path de quem as chama.
-- =============================================================================================
DO $$
DECLARE
    f regprocedure;
BEGIN
    FOR f IN
        SELECT p.oid::regprocedure
          FROM pg_proc p
          JOIN pg_namespace s ON s.oid = p.pronamespace
         WHERE s.nspname = 'pkgnfe' AND p.prokind = 'f'
    LOOP
        EXECUTE format('ALTER FUNCTION %s SET search_path = public, pg_catalog', f);
    END LOOP;
END
$$;
