-- Banco belvebex (PostgreSQL 15 no lugar do Oracle): tabelas e colunas que os programas
-- zenthicte.exe (001_cTe) e QuavoVex.exe (002_QuavoVex) usam, mais as que as funções do
-- esquema pkgnfe (03_pkgnfe.sql) precisam para montar os seus cursores.
-- Tipos: NUMBER -> numeric, VARCHAR2 -> varchar, DATE -> timestamp (o DATE do Oracle guarda a hora),
-- CLOB -> text, BLOB -> bytea. Chaves: empresa, filial + número do documento + série.
-- Recarregar apaga tudo (esquemas public e pkgnfe) e recria: os dados voltam a ser só os da carga.

SET ROLE belvebex;
SET client_min_messages = warning;

DROP SCHEMA IF EXISTS pkgnfe CASCADE;
DROP SCHEMA IF EXISTS public CASCADE;
CREATE SCHEMA public;
CREATE SCHEMA pkgnfe;

SET search_path = public, pg_catalog;

-- ---------------------------------------------------------------------------------------------
-- Cadastros gerais
-- ---------------------------------------------------------------------------------------------
CREATE TABLE sist_estado (
    sigla        varchar(2)  PRIMARY KEY,
    nome         varchar(60),
    codigo_ibge  numeric(2)  NOT NULL
);

CREATE TABLE sist_cidade (
    codigo  numeric(7)  PRIMARY KEY,     -- código interno da cidade (sist_empresa.cidade, sist_correntista.cidade, ...)
    nome    varchar(60) NOT NULL,
    estado  varchar(2)  NOT NULL,        -- sist_estado.sigla
    ibge    numeric(7)                   -- código IBGE do município
);

CREATE TABLE sist_empresa (
    empresa                   numeric(3)  NOT NULL,
    filial                    numeric(3)  NOT NULL,
    razao_social              varchar(60),
    fantasia                  varchar(60),
    cnpj                      varchar(14),
    insc_estadual             varchar(20),
    insc_estadual_st          varchar(20),
    insc_municipal            varchar(20),
    cnae                      varchar(7),
    regime_apuracao           numeric(1)  DEFAULT 3,      -- CRT: 1 simples nacional, 3 regime normal
    endereco                  varchar(60),
    numero                    varchar(10),
    complemento               varchar(60),
    bairro                    varchar(60),
    cidade                    numeric(7),                 -- sist_cidade.codigo
    cep                       varchar(8),
    ddd_fone                  varchar(3),
    fone                      varchar(15),
    email                     varchar(100),
    benef_fiscal              varchar(10),                -- cBenef padrão dos itens
    pasta_xml_nfe             varchar(200),
    modelo_nfe                varchar(2)  DEFAULT '55',
    nfe_certificado           varchar(200),
    nfe_tipo_ambiente         numeric(1)  DEFAULT 2,      -- 1 produção, 2 homologação
    cte_tipo_ambiente         numeric(1)  DEFAULT 2,
    nfe_tipo_layout           numeric(1)  DEFAULT 1,      -- DANFE 1 retrato (rel_danfe_lote), 2 (rel_danfe_2)
    nfe_sigla_ws              varchar(2),
    nfe_estado                varchar(2),
    nfe_proxy                 varchar(100),
    nfe_usuario_proxy         varchar(60),
    nfe_senha_proxy           varchar(60),
    nfe_licenca_biblioteca    varchar(200),               -- licenças das bibliotecas fiscais (vazias na carga)
    nfe_licenca_nota_servico  varchar(200),
    nfe_licenca_cte           varchar(200),
    serie_nf_servico          varchar(5),
    nfe_ambiente_servicos     numeric(1)  DEFAULT 2,      -- Focus NFe: 1 produção, 2 homologação
    obs_email                 varchar(2000),
    versao_licenca            varchar(10),                -- leiaute da NF-e: 2.00, 3.10, 4.00
    versao_nfe                varchar(20),                -- última versão do QuavoVex.exe registrada
    versao_cte                varchar(20),                -- última versão do zenthicte.exe registrada
    proximo_lote_servico      varchar(20),
    rntrc                     varchar(20),
    taf                       varchar(12),
    nro_reg_estadual          varchar(25),
    id_onvio                  varchar(200),
    senha_onvio               varchar(200),
    refresh_token             text,
    access_token              text,
    data_token                timestamp,
    PRIMARY KEY (empresa, filial)
);

CREATE TABLE sist_usuario (
    codigo  numeric(7)   PRIMARY KEY,
    login   varchar(30)  NOT NULL,
    nome    varchar(60),
    email   varchar(100)                  -- liga com sist_chat_contatos.contato
);

CREATE TABLE sist_empresa_usuario (
    empresa  numeric(3) NOT NULL,
    filial   numeric(3) NOT NULL,
    usuario  numeric(7) NOT NULL,
    PRIMARY KEY (empresa, filial, usuario)
);

CREATE TABLE sist_chat_contatos (
    contato        varchar(100) PRIMARY KEY,  -- e-mail do usuário (sist_usuario.email)
    usuario_email  varchar(100),              -- login SMTP
    senha_email    varchar(100),
    smtp_email     varchar(100),              -- servidor SMTP
    ssl_email      varchar(1)  DEFAULT 'N',
    porta_smtp     numeric(5)
);

CREATE TABLE sist_parametro_item (
    empresa  numeric(3)    NOT NULL,
    filial   numeric(3)    NOT NULL,
    campo    numeric(6)    NOT NULL,
    valor    varchar(2000),
    PRIMARY KEY (empresa, filial, campo)
);

-- clientes, representantes e transportadoras
CREATE TABLE sist_correntista (
    codigo              numeric(10)  PRIMARY KEY,
    nome                varchar(60)  NOT NULL,
    fantasia            varchar(60),
    cpf_cnpj            varchar(14),
    insc_estadual       varchar(20),                   -- 'ISENTO' ou vazio quando não há
    tipo_insc_estadual  varchar(1)   DEFAULT 'C',      -- 'N' não contribuinte do ICMS
    insc_municipal      varchar(20),
    rg                  varchar(20),
    endereco            varchar(60),
    numero              varchar(10),
    complemento         varchar(60),
    bairro              varchar(60),
    cidade              numeric(7),                    -- sist_cidade.codigo
    cep                 varchar(8),
    ddd_fone            varchar(3),
    fone                varchar(15),
    e_mail              varchar(100),
    codigo_pais         numeric(4)   DEFAULT 1058,
    nome_pais           varchar(60)  DEFAULT 'BRASIL'
);

CREATE TABLE coml_cliente (
    codigo       numeric(10)  PRIMARY KEY,             -- sist_correntista.codigo
    email_nfe    varchar(200),
    email_nfse   varchar(200),
    suframa      varchar(9)
);

CREATE TABLE cont_conta_banco (
    empresa       numeric(3)  NOT NULL,
    filial        numeric(3)  NOT NULL,
    codigo        numeric(6)  NOT NULL,
    nome          varchar(60),
    cnb           numeric(3)  DEFAULT 0,               -- código do banco (0 = conta sem banco)
    agencia       varchar(10),
    conta         varchar(20),
    carteira      varchar(5),
    convenio      varchar(20),
    data_inativo  timestamp,
    PRIMARY KEY (empresa, filial, codigo)
);

CREATE TABLE cust_produto (
    codigo          varchar(20)  PRIMARY KEY,
    descricao       varchar(120) NOT NULL,
    tipo_produto    varchar(1)   DEFAULT 'P',          -- 'S' serviço
    unidade         varchar(6)   DEFAULT 'UN',
    codigo_barra    varchar(14),                       -- GTIN
    classif_fiscal  varchar(8),                        -- NCM
    extipi          varchar(3),
    cest            varchar(7),
    prod_anp        varchar(9),                        -- combustíveis
    reg_codif       varchar(21)
);

CREATE TABLE cust_produto_compra (
    empresa           numeric(3)    NOT NULL,
    filial            numeric(3)    NOT NULL,
    produto           varchar(20)   NOT NULL,
    base_icms_subst   numeric(15,4) DEFAULT 0,
    valor_icms        numeric(15,4) DEFAULT 0,
    perc_icms_subst   numeric(7,4)  DEFAULT 0,
    valor_icms_subst  numeric(15,4) DEFAULT 0,
    PRIMARY KEY (empresa, filial, produto)
);

-- ---------------------------------------------------------------------------------------------
-- NF-e (programa 2)
-- ---------------------------------------------------------------------------------------------
CREATE TABLE coml_nota (
    empresa                  numeric(3)    NOT NULL,
    filial                   numeric(3)    NOT NULL,
    nota_fiscal              numeric(9)    NOT NULL,
    serie                    varchar(3)    NOT NULL,
    modelo                   varchar(2),                         -- gravado na impressão (sist_empresa.modelo_nfe)
    emissao                  timestamp     DEFAULT localtimestamp(0),
    data_saida               timestamp,
    cliente                  numeric(10),                        -- sist_correntista.codigo
    repres                   numeric(10),
    transp                   numeric(10),
    entrada_saida            numeric(1)    DEFAULT 1,            -- tpNF: 0 entrada, 1 saída
    natureza_operacao        varchar(60),
    cfop                     numeric(4),                         -- CFOP dos produtos
    cfop_servico             numeric(4),
    finalidade_nfe           numeric(1)    DEFAULT 1,            -- 1 normal, 2 complementar, 3 ajuste, 4 devolução
    tipo_consumidor          numeric(1)    DEFAULT 0,            -- indFinal
    consumidor_presente      numeric(1)    DEFAULT 1,            -- indPres
    complemento_ref_nf       numeric(9),                         -- nota complementada / ajustada
    complemento_ref_serie    varchar(3),
    cupom_fiscal             varchar(10),
    item_lista_servico       numeric(5),                         -- ISSQN: item da lista (1401 = 14.01)
    cidade_iss               numeric(7),                         -- ISSQN: município (IBGE)
    valor_nota               numeric(15,2) DEFAULT 0,
    frete                    numeric(1)    DEFAULT 9,            -- modFrete
    placa                    varchar(8),
    qtde_especie             numeric(10)   DEFAULT 0,
    especie                  varchar(30),
    marca                    varchar(30),
    numeracao                varchar(30),
    peso_liquido             numeric(15,3) DEFAULT 0,
    peso_bruto               numeric(15,3) DEFAULT 0,
    valor_ii                 numeric(15,2) DEFAULT 0,
    obs                      varchar(4000),
    cod_obs                  varchar(20),                        -- observação do fisco
    desc_cod_obs             varchar(2000),
    endereco_entrega         varchar(60),
    bairro_entrega           varchar(60),
    cidade_entrega           numeric(7),                         -- sist_cidade.codigo
    cep_entrega              varchar(8),
    uf_embarque              varchar(2),
    local_embarque           varchar(60),
    pedido                   varchar(30),
    titulo_padrao            varchar(20),
    situacao                 numeric(1)    DEFAULT 0,            -- 0 normal, 1 cancelada no sistema
    motivo_canc              varchar(255),
    chave_nfe                varchar(44),
    recibo_nfe               varchar(20),
    lote_numero              numeric(10),
    lote_recibo_id           varchar(50),
    lote_recibo_data         varchar(500),
    lote_nfe_autorizado      varchar(1),
    nome_certificado_nfe     varchar(200),
    nfe_autorizada           varchar(1),                         -- 'S' autorizada, 'N' enviada e não autorizada
    nfe_denegada             varchar(1),
    protocolo_nfe            varchar(100),
    xml_nfe                  text,
    xml_protocolo_nfe        text,
    xml_cancelamento         text,
    data_retorno_cancto_nfe  timestamp,
    nf_inutilizada           varchar(1),
    nf_inutilizada_data      timestamp,
    obs_servico              varchar(2000),
    codigo_barras_nfe        bytea,
    impressa                 varchar(1),
    login                    numeric(7),
    envio_email              timestamp,
    PRIMARY KEY (empresa, filial, nota_fiscal, serie)
);

CREATE TABLE coml_nota_item (
    empresa                 numeric(3)    NOT NULL,
    filial                  numeric(3)    NOT NULL,
    nota_fiscal             numeric(9)    NOT NULL,
    serie                   varchar(3)    NOT NULL,
    item                    numeric(4)    NOT NULL,
    produto                 varchar(20)   NOT NULL,      -- cust_produto.codigo
    descricao               varchar(120),                -- quando vazia, a do produto
    cfop                    numeric(4),                  -- quando vazio, o da nota
    unidade                 varchar(6),                  -- quando vazia, a do produto
    qtde                    numeric(15,4) DEFAULT 0,
    preco_unitario          numeric(21,10) DEFAULT 0,
    valor_item              numeric(15,2) DEFAULT 0,
    valor_frete             numeric(15,2) DEFAULT 0,
    valor_seguro            numeric(15,2) DEFAULT 0,
    valor_desconto          numeric(15,2) DEFAULT 0,
    valor_outras_despesas   numeric(15,2) DEFAULT 0,
    ordem_compra            varchar(15),
    item_ordem_compra       varchar(6),
    origem                  numeric(1)    DEFAULT 0,
    cst_icms                varchar(3)    DEFAULT '00',  -- CST (2 algarismos) ou CSOSN (3, simples nacional)
    base_icms               numeric(15,2) DEFAULT 0,
    perc_icms               numeric(7,4)  DEFAULT 0,
    valor_icms              numeric(15,2) DEFAULT 0,
    perc_reducao_base_icms  numeric(7,4)  DEFAULT 0,
    base_icms_sub           numeric(15,2) DEFAULT 0,
    perc_icms_sub           numeric(7,4)  DEFAULT 0,
    valor_icms_sub          numeric(15,2) DEFAULT 0,
    retem_st                varchar(1)    DEFAULT 'N',
    perc_icms_sn            numeric(7,4)  DEFAULT 0,
    valor_icms_sn           numeric(15,2) DEFAULT 0,
    valor_icms_deson        numeric(15,2) DEFAULT 0,
    valor_icms_operacao     numeric(15,2) DEFAULT 0,
    perc_diferimento        numeric(7,4)  DEFAULT 0,
    valor_icms_diferido     numeric(15,2) DEFAULT 0,
    base_fcp_st             numeric(15,2) DEFAULT 0,
    perc_fcp_st             numeric(7,4)  DEFAULT 0,
    valor_fcp_st            numeric(15,2) DEFAULT 0,
    base_icms_uf_dest       numeric(15,2) DEFAULT 0,
    perc_fcp_uf_dest        numeric(7,4)  DEFAULT 0,
    perc_icms_uf_dest       numeric(7,4)  DEFAULT 0,
    perc_icms_inter         numeric(7,4)  DEFAULT 0,
    perc_icms_inter_part    numeric(7,4)  DEFAULT 0,
    valor_fcp_uf_dest       numeric(15,2) DEFAULT 0,
    valor_icms_uf_dest      numeric(15,2) DEFAULT 0,
    valor_icms_uf_remet     numeric(15,2) DEFAULT 0,
    cst_pis                 varchar(2)    DEFAULT '07',
    base_pis                numeric(15,2) DEFAULT 0,
    perc_pis                numeric(7,4)  DEFAULT 0,
    valor_pis               numeric(15,2) DEFAULT 0,
    cst_cofins              varchar(2)    DEFAULT '07',
    base_cofins             numeric(15,2) DEFAULT 0,
    perc_cofins             numeric(7,4)  DEFAULT 0,
    valor_cofins            numeric(15,2) DEFAULT 0,
    base_cofins_st          numeric(15,2) DEFAULT 0,
    perc_cofins_st          numeric(7,4)  DEFAULT 0,
    valor_cofins_st         numeric(15,2) DEFAULT 0,
    enquad_ipi              varchar(3)    DEFAULT '999',
    cst_ipi                 varchar(2)    DEFAULT '99',  -- '99' sem grupo IPI quando o valor é zero
    base_ipi                numeric(15,2) DEFAULT 0,
    perc_ipi                numeric(7,4)  DEFAULT 0,
    valor_ipi               numeric(15,2) DEFAULT 0,
    retorno_cfop            varchar(1)    DEFAULT 'N',
    perc_iss                numeric(7,4)  DEFAULT 0,
    valor_iss               numeric(15,2) DEFAULT 0,
    base_ii                 numeric(15,2) DEFAULT 0,
    despesa_aduaneira       numeric(15,2) DEFAULT 0,
    valor_ii                numeric(15,2) DEFAULT 0,
    valor_iof               numeric(15,2) DEFAULT 0,
    valor_total_tributos    numeric(15,2) DEFAULT 0,
    drawback                varchar(20),
    reg_exportacao          varchar(12),
    chave_exportacao        varchar(44),
    qtde_exportacao         numeric(15,4),
    lote_estoque            varchar(20),
    lote_validade           timestamp,
    lote_fabricacao         timestamp,
    benef_fiscal            varchar(10),
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, item)
);

-- títulos (parcelas) da nota: NFE_TITULOS e o boleto (Belvebex.FormBoleto)
CREATE TABLE coml_titulo (
    empresa      numeric(3)    NOT NULL,
    filial       numeric(3)    NOT NULL,
    nota_fiscal  numeric(9)    NOT NULL,
    serie        varchar(3)    NOT NULL,
    parcela      numeric(3)    NOT NULL,
    vencimento   timestamp     NOT NULL,
    valor        numeric(15,2) NOT NULL,
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, parcela)
);

CREATE TABLE coml_cupom (
    empresa       numeric(3)  NOT NULL,
    filial        numeric(3)  NOT NULL,
    nota_fiscal   numeric(9)  NOT NULL,
    serie         varchar(3)  NOT NULL,
    numero_cupom  numeric(9)  NOT NULL,
    PRIMARY KEY (empresa, filial, nota_fiscal, serie)
);

-- documentos referenciados por uma nota de devolução (nfe_devolucao)
CREATE TABLE coml_nota_referencia (
    empresa              numeric(3)  NOT NULL,
    filial               numeric(3)  NOT NULL,
    nota_fiscal          numeric(9)  NOT NULL,
    serie                varchar(3)  NOT NULL,
    sequencia            numeric(3)  NOT NULL,
    emissao              timestamp,
    cpf_cnpj             varchar(14),
    modelo               varchar(2)  DEFAULT '55',
    chave_nfe_devolucao  varchar(44),
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, sequencia)
);

-- declarações de importação por item
CREATE TABLE coml_nota_di (
    empresa                numeric(3)    NOT NULL,
    filial                 numeric(3)    NOT NULL,
    nota_fiscal            numeric(9)    NOT NULL,
    serie                  varchar(3)    NOT NULL,
    produto                varchar(20)   NOT NULL,
    numero_di              varchar(12)   NOT NULL,
    data_registro          timestamp,
    local_desembaraco      varchar(60),
    uf_desembaraco         varchar(2),
    data_desembaraco       timestamp,
    codigo_exportador      varchar(60),
    via_transporte         numeric(2)    DEFAULT 1,
    valor_afrmm            numeric(15,2) DEFAULT 0,
    tipo_intermedio        numeric(1)    DEFAULT 1,
    cnpj_encomendante      varchar(14),
    sigla_uf_encomendante  varchar(2),
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, produto, numero_di)
);

CREATE TABLE coml_nota_di_adicao (
    empresa            numeric(3)    NOT NULL,
    filial             numeric(3)    NOT NULL,
    nota_fiscal        numeric(9)    NOT NULL,
    serie              varchar(3)    NOT NULL,
    produto            varchar(20)   NOT NULL,
    numero_di          varchar(12)   NOT NULL,
    numero_adicao      numeric(3)    NOT NULL,
    sequencia          numeric(3)    NOT NULL,
    codigo_fabricante  varchar(60),
    valor_desconto     numeric(15,2) DEFAULT 0,
    drawback           varchar(20),
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, produto, numero_di, numero_adicao, sequencia)
);

-- carta de correção eletrônica
CREATE TABLE fisc_carta_correcao_eletronica (
    empresa           numeric(3)    NOT NULL,
    filial            numeric(3)    NOT NULL,
    nota_fiscal       numeric(9)    NOT NULL,
    serie             varchar(3)    NOT NULL,
    numero_correcao   numeric(3)    NOT NULL,
    descricao         varchar(1000) NOT NULL,
    data_cce          timestamp     DEFAULT localtimestamp(0),
    situacao          numeric(1)    DEFAULT 0,     -- 0 a enviar, 9 registrada na SEFAZ
    numero_protocolo  varchar(4000),
    data_protocolo    timestamp,
    xml_retorno       varchar(4000),
    xml_cce           text,
    PRIMARY KEY (empresa, filial, nota_fiscal, serie, numero_correcao)
);

-- ---------------------------------------------------------------------------------------------
-- NFS-e (programa 2)
-- ---------------------------------------------------------------------------------------------
CREATE TABLE coml_nota_servico (
    empresa                      numeric(3)    NOT NULL,
    filial                       numeric(3)    NOT NULL,
    nota_servico                 numeric(9)    NOT NULL,    -- número do RPS
    serie                        varchar(5)    NOT NULL,    -- série do RPS
    nota_mista                   numeric(9),                -- coml_nota.nota_fiscal
    serie_mista                  varchar(3),                -- coml_nota.serie
    cliente                      numeric(10),
    emissao                      timestamp     DEFAULT localtimestamp(0),
    situacao                     numeric(1)    DEFAULT 0,   -- 0 normal, 1 cancelada no sistema
    tipo_rps                     numeric(1)    DEFAULT 1,
    natureza_operacao            numeric(2)    DEFAULT 1,
    regime_especial_tributacao   numeric(2),
    optante_simples_nacional     numeric(1)    DEFAULT 2,   -- 1 sim, 2 não
    incentivo_cultural           numeric(1)    DEFAULT 2,
    status_rps                   numeric(1)    DEFAULT 1,
    numero_rps_substituto        numeric(9),
    serie_rps_substituto         varchar(5),
    tipo_rps_substituto          numeric(1),
    item_lista_servico           varchar(5),                -- 1401
    codigo_tributacao_municipio  varchar(20),
    cidade_prestacao             numeric(7),                -- IBGE; vazio = município do prestador
    discriminacao                varchar(2000),
    obs                          varchar(2000),
    valor_servico                numeric(15,2) DEFAULT 0,
    valor_deducoes               numeric(15,2) DEFAULT 0,
    valor_pis                    numeric(15,2) DEFAULT 0,
    valor_cofins                 numeric(15,2) DEFAULT 0,
    valor_inss                   numeric(15,2) DEFAULT 0,
    valor_ir                     numeric(15,2) DEFAULT 0,
    valor_csll                   numeric(15,2) DEFAULT 0,
    iss_retido                   numeric(1)    DEFAULT 2,   -- 1 sim, 2 não
    valor_iss                    numeric(15,2) DEFAULT 0,
    valor_iss_retido             numeric(15,2) DEFAULT 0,
    outras_retencoes             numeric(15,2) DEFAULT 0,
    aliquota_iss                 numeric(5,2)  DEFAULT 0,   -- percentual
    desconto_incondicionado      numeric(15,2) DEFAULT 0,
    desconto_condicionado        numeric(15,2) DEFAULT 0,
    intermediario                numeric(10),
    codigo_obra                  varchar(15),
    art_construcao_civil         varchar(15),
    nfse_numero                  varchar(20),
    nfse_verificacao             varchar(50),
    nfse_data_emissao            varchar(50),
    nota_validada                varchar(1),                -- 'S' processada, 'N' enviada sem processar
    protocolo                    varchar(50),
    lote_controle                varchar(20),
    data_recebimento             varchar(50),
    login_nfe                    varchar(10),
    xml_envio_lote               text,
    xml_consulta_lote            text,
    cancelada                    varchar(1),
    data_cancelamento            timestamp,
    url_xml                      varchar(1000),
    url_pdf                      varchar(1000),
    PRIMARY KEY (empresa, filial, nota_servico, serie)
);

CREATE TABLE coml_contrato (
    empresa   numeric(3)  NOT NULL,
    filial    numeric(3)  NOT NULL,
    contrato  numeric(10) NOT NULL,
    cliente   numeric(10),
    PRIMARY KEY (empresa, filial, contrato)
);

CREATE TABLE coml_contrato_arquivos (
    empresa   numeric(3)   NOT NULL,
    filial    numeric(3)   NOT NULL,
    contrato  numeric(10)  NOT NULL,
    ref       timestamp    NOT NULL,     -- competência
    arquivo   varchar(500) NOT NULL,
    faturado  varchar(1),
    PRIMARY KEY (empresa, filial, contrato, ref, arquivo)
);

-- ---------------------------------------------------------------------------------------------
-- CT-e OS (programa 1)
-- ---------------------------------------------------------------------------------------------
CREATE TABLE coml_cteos (
    empresa                     numeric(3)    NOT NULL,
    filial                      numeric(3)    NOT NULL,
    conhecimento                numeric(9)    NOT NULL,
    serie                       varchar(3)    NOT NULL,
    data_emissao                timestamp     DEFAULT localtimestamp(0),
    tomador                     numeric(10),                -- sist_correntista.codigo
    cfop                        numeric(4),
    natureza_operacao           varchar(60),
    forma_pagamento             numeric(1)    DEFAULT 0,
    tipo_servico                numeric(1)    DEFAULT 6,    -- 6 transporte de pessoas, 7 valores, 8 excesso de bagagem
    modal                       varchar(2)    DEFAULT '01',
    cidade_carrega              numeric(7),                 -- sist_cidade.codigo (início da prestação)
    uf_carrega                  varchar(2),
    cidade_descarrega           numeric(7),                 -- sist_cidade.codigo (fim da prestação)
    uf_descarrega               varchar(2),
    retira                      numeric(1)    DEFAULT 1,
    detalhe_retira              varchar(160),
    placa_veiculo               varchar(8),
    valor_prestacao             numeric(15,2) DEFAULT 0,
    valor_receber               numeric(15,2) DEFAULT 0,
    valor_total_carga           numeric(15,2) DEFAULT 0,
    cst_icms                    varchar(2)    DEFAULT '00',
    base_icms                   numeric(15,2) DEFAULT 0,
    perc_icms                   numeric(7,4)  DEFAULT 0,
    valor_icms                  numeric(15,2) DEFAULT 0,
    cred_icms                   numeric(15,2) DEFAULT 0,
    perc_reduc_icms             numeric(7,4)  DEFAULT 0,
    valor_tributos              numeric(15,2) DEFAULT 0,
    base_icms_uf_dest           numeric(15,2) DEFAULT 0,
    perc_fcp_uf_dest            numeric(7,4)  DEFAULT 0,
    perc_icms_uf_dest           numeric(7,4)  DEFAULT 0,
    perc_icms_inter             numeric(7,4)  DEFAULT 0,
    perc_icms_inter_part        numeric(7,4)  DEFAULT 0,
    valor_fcp_uf_dest           numeric(15,2) DEFAULT 0,
    valor_icms_uf_dest          numeric(15,2) DEFAULT 0,
    valor_icms_uf_remet         numeric(15,2) DEFAULT 0,
    obs_contribuinte            varchar(2000),
    obs_fiscal                  varchar(2000),
    obs_geral                   varchar(2000),
    remetente                   numeric(10),
    expedidor                   numeric(10),
    recebedor                   numeric(10),
    destinatario                numeric(10),
    seguro_respons              numeric(1)    DEFAULT 4,
    seguradora                  varchar(30),
    apolice                     varchar(20),
    averbacao                   varchar(20),
    descricao_servico           varchar(30),               -- xDescServ
    fatura_numero               varchar(60),
    fatura_valor_desc           numeric(15,2) DEFAULT 0,
    titulo_padrao               varchar(20),
    situacao                    numeric(1)    DEFAULT 0,   -- 0 ativo, 1 cancelado, 2 encerrado
    chave_cte                   varchar(44),
    qrcode                      varchar(1000),
    recibo                      varchar(100),
    data_recibo                 timestamp,
    lote_numero                 numeric(10),
    cte_autorizada              varchar(1),
    protocolo                   text,
    numero_protocolo            varchar(100),
    data_protocolo              varchar(50),
    xml_assinado                text,
    xml_proccte                 text,
    xml_canccte                 text,
    xml_encerramento            text,
    codigo_barras_cte           bytea,
    qrcode_img                  bytea,
    impressa                    varchar(1),
    envio_email                 timestamp,
    data_cancelamento           timestamp,
    data_protocolo_canc         varchar(50),
    protocolo_cancelamento      varchar(100),
    justificativa_cancelamento  varchar(255),
    data_encerramento           timestamp,
    data_protocolo_encerra      varchar(50),
    protocolo_encerramento      varchar(100),
    PRIMARY KEY (empresa, filial, conhecimento, serie)
);

CREATE TABLE coml_cteos_percurso (
    empresa       numeric(3) NOT NULL,
    filial        numeric(3) NOT NULL,
    conhecimento  numeric(9) NOT NULL,
    serie         varchar(3) NOT NULL,
    sequencia     numeric(3) NOT NULL,
    uf            varchar(2) NOT NULL,
    PRIMARY KEY (empresa, filial, conhecimento, serie, sequencia)
);

CREATE TABLE coml_cteos_nota (
    empresa       numeric(3)  NOT NULL,
    filial        numeric(3)  NOT NULL,
    conhecimento  numeric(9)  NOT NULL,
    serie         varchar(3)  NOT NULL,
    chave_nfe     varchar(44) NOT NULL,
    suframa       varchar(9),
    PRIMARY KEY (empresa, filial, conhecimento, serie, chave_nfe)
);

CREATE TABLE coml_cteos_titulo (
    empresa       numeric(3)    NOT NULL,
    filial        numeric(3)    NOT NULL,
    conhecimento  numeric(9)    NOT NULL,
    serie         varchar(3)    NOT NULL,
    parcela       numeric(3)    NOT NULL,
    vencimento    timestamp     NOT NULL,
    valor         numeric(15,2) NOT NULL,
    PRIMARY KEY (empresa, filial, conhecimento, serie, parcela)
);
