-- Banco belvebex: carga inicial. Uma empresa/filial (1/1) e um usuário (25, "teste") com os
-- parâmetros que os dois programas leem ao abrir, a conta SMTP (servidor substituto em
-- 127.0.0.1:2525) e uma conta bancária para o boleto. Licenças das bibliotecas ficam vazias.
-- Notas, conhecimentos, clientes e produtos não fazem parte da carga: são dados de teste.

SET ROLE belvebex;
SET client_min_messages = warning;
SET search_path = public, pg_catalog;

-- estados (código IBGE da UF) e cidades (código interno, nome, UF, código IBGE do município)
INSERT INTO sist_estado (sigla, nome, codigo_ibge) VALUES
    ('RO', 'RONDONIA', 11), ('AC', 'ACRE', 12), ('AM', 'AMAZONAS', 13), ('RR', 'RORAIMA', 14),
    ('PA', 'PARA', 15), ('AP', 'AMAPA', 16), ('TO', 'TOCANTINS', 17), ('MA', 'MARANHAO', 21),
    ('PI', 'PIAUI', 22), ('CE', 'CEARA', 23), ('RN', 'RIO GRANDE DO NORTE', 24), ('PB', 'PARAIBA', 25),
    ('PE', 'PERNAMBUCO', 26), ('AL', 'ALAGOAS', 27), ('SE', 'SERGIPE', 28), ('BA', 'BAHIA', 29),
    ('MG', 'MINAS GERAIS', 31), ('ES', 'ESPIRITO SANTO', 32), ('RJ', 'RIO DE JANEIRO', 33),
    ('SP', 'SAO PAULO', 35), ('PR', 'PARANA', 41), ('SC', 'SANTA CATARINA', 42),
    ('RS', 'RIO GRANDE DO SUL', 43), ('MS', 'MATO GROSSO DO SUL', 50), ('MT', 'MATO GROSSO', 51),
    ('GO', 'GOIAS', 52), ('DF', 'DISTRITO FEDERAL', 53), ('EX', 'EXTERIOR', 99);

INSERT INTO sist_cidade (codigo, nome, estado, ibge) VALUES
    (1, 'PORTO ALEGRE',   'RS', 4314902),
    (2, 'CAXIAS DO SUL',  'RS', 4305108),
    (3, 'CANOAS',         'RS', 4304606),
    (4, 'FLORIANOPOLIS',  'SC', 4205407),
    (5, 'CURITIBA',       'PR', 4106902),
    (6, 'SAO PAULO',      'SP', 3550308),
    (7, 'RIO DE JANEIRO', 'RJ', 3304557),
    (9999, 'EXTERIOR',    'EX', 9999999);

-- empresa 1 / filial 1
INSERT INTO sist_empresa (
    empresa, filial, razao_social, fantasia, cnpj, insc_estadual, insc_municipal, cnae, regime_apuracao,
    endereco, numero, complemento, bairro, cidade, cep, ddd_fone, fone, email,
    pasta_xml_nfe, modelo_nfe, nfe_certificado,
    nfe_tipo_ambiente, cte_tipo_ambiente, nfe_tipo_layout, nfe_sigla_ws, nfe_estado,
    nfe_licenca_biblioteca, nfe_licenca_nota_servico, nfe_licenca_cte,
    serie_nf_servico, nfe_ambiente_servicos, versao_licenca, versao_nfe, versao_cte,
    rntrc, taf, nro_reg_estadual)
VALUES (
    1, 1, 'EMPRESA TESTE LTDA', 'EMPRESA TESTE', '11222333000181', '0960000018', '123456', '4929901', 3,
    'AVENIDA BORGES DE MEDEIROS', '1000', 'SALA 101', 'CENTRO HISTORICO', 1, '90020025', '51', '32120000',
    'nfe@empresa.example',
    '/tmp/belvebex/NFe/', '55', 'EMPRESA TESTE LTDA:11222333000181',
    2, 2, 1, 'RS', 'RS',
    NULL, NULL, NULL,
    '2', 2, '4.00', NULL, NULL,
    '12345678', '123456789012', NULL);

-- cliente da empresa na Onvio (credenciais Basic do token OAuth; o substituto aceita onvio-teste:segredo-teste)
UPDATE sist_empresa SET id_onvio = 'onvio-teste', senha_onvio = 'segredo-teste' WHERE empresa = 1 AND filial = 1;

-- usuário 25 ("teste") com acesso à empresa 1/1
INSERT INTO sist_usuario (codigo, login, nome, email) VALUES
    (25, 'teste', 'USUARIO TESTE', 'teste@empresa.example');

INSERT INTO sist_empresa_usuario (empresa, filial, usuario) VALUES (1, 1, 25);

-- conta de e-mail do usuário: servidor SMTP substituto
INSERT INTO sist_chat_contatos (contato, usuario_email, senha_email, smtp_email, ssl_email, porta_smtp) VALUES
    ('teste@empresa.example', 'teste@empresa.example', 'teste', '127.0.0.1', 'N', 2525);

-- parâmetros lidos pelos programas
INSERT INTO sist_parametro_item (empresa, filial, campo, valor) VALUES
    (1, 1,  160, '1'),    -- série padrão da NF-e
    (1, 1,  921, 'S'),    -- permite boleto (colunas de título e boleto na grade)
    (1, 1,  922, 'N'),    -- NFS-e referenciada por nota_servico ('S': por nota_mista)
    (1, 1,  923, 'N'),    -- avisar ao abrir quando não há NFS-e a enviar
    (1, 1,  955, '1'),    -- outra série aceita na inutilização
    (1, 1,  962, '-1'),   -- e-mail em cópia das notas ('-1' nenhum)
    (1, 1,  998, 'N'),    -- escolha da conta do boleto entre todas as filiais ('N' só a filial)
    (1, 1, 1035, '0'),    -- conta padrão do boleto ('0' nenhuma)
    (1, 1, 1084, 'N'),    -- pedir confirmação de entrega do e-mail
    (1, 1, 1179, '1'),    -- emissor da NFS-e: 1 web service da prefeitura, 2 Focus NFe
    (1, 1, 1243, 'N');    -- crédito presumido (cBenef) nos itens

-- conta bancária para o boleto (Banco do Brasil, convênio de 7 posições)
INSERT INTO cont_conta_banco (empresa, filial, codigo, nome, cnb, agencia, conta, carteira, convenio, data_inativo) VALUES
    (1, 1, 1, 'BANCO DO BRASIL - CONTA MOVIMENTO', 1, '1234-3', '12345-6', '17', '1234567', NULL);
