// Dados de teste: clientes, produtos e notas inseridos no banco dos testes (a carga de db/ não traz notas).
namespace QuavoVex.Testes
{
    public static class Dados
    {
        /// <summary>
        /// The company CNPJ that the tests expect in keys and certificate data. CTeOS matches it
        /// literally inside the CT-e key pattern.
        /// </summary>
        public const string Cnpj = "11222333000181";

        /// <summary>Cliente 100 (completo, com e-mail), 101 (sem os dados que a NF-e exige),
        /// transportadora 200 e produto P1.</summary>
        public static void Cadastros()
        {
            // "on conflict do nothing" lets every test call this before inserting its own notes.
            // Rows that already exist are left as they are, not updated.
            Banco.Executar(
                "insert into sist_correntista (codigo, nome, cpf_cnpj, insc_estadual, endereco, numero, bairro, cidade, cep, ddd_fone, fone, e_mail) values " +
                "(100, 'CLIENTE TESTE S.A.', '33000167000101', '1234567890', 'RUA DA PRAIA', '50', 'CENTRO', 1, '90010000', '51', '30000000', 'cliente@cliente.example'), " +
                "(101, 'CLIENTE SEM DADOS', '123', null, null, null, null, null, null, null, null, null), " +
                "(200, 'TRANSPORTADORA TESTE', '11444777000161', 'ISENTO', 'RUA A', '1', 'B', 2, '95000000', null, null, 'transp@t.example') " +
                "on conflict do nothing",
                "insert into coml_cliente (codigo, email_nfe, email_nfse) values (100, 'nfe@cliente.example', 'nfse@cliente.example') on conflict do nothing",
                "insert into cust_produto (codigo, descricao, tipo_produto, unidade, classif_fiscal) values ('P1', 'PARAFUSO SEXTAVADO', 'P', 'UN', '73181500') on conflict do nothing");
        }

        /// <summary>Uma NF-e a enviar (série 1) com um item de R$ 100,00 e um título.</summary>
        public static void NotaNFe(int nota, int cliente = 100)
        {
            Cadastros();
            // The values agree with each other: 10 units at 10 give the 100.00 item and note
            // total, and 17% ICMS on a base of 100 gives 17. The title number is the note number.
            Banco.Executar(
                "insert into coml_nota (empresa, filial, nota_fiscal, serie, emissao, cliente, transp, natureza_operacao, cfop, valor_nota, frete, titulo_padrao) " +
                $"values (1, 1, {nota}, '1', localtimestamp(0), {cliente}, 200, 'VENDA DE MERCADORIA', 5102, 100.00, 0, '{nota}')",
                "insert into coml_nota_item (empresa, filial, nota_fiscal, serie, item, produto, qtde, preco_unitario, valor_item, base_icms, perc_icms, valor_icms) " +
                $"values (1, 1, {nota}, '1', 1, 'P1', 10, 10, 100, 100, 17, 17)",
                $"insert into coml_titulo values (1, 1, {nota}, '1', 1, current_date + 30, 100.00)");
        }
    }
}
