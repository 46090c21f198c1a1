// Classes próprias do projeto (ausentes do código original), escritas de novo: objetos JSON da API
// REST da Focus NFe (emissão, retorno da consulta/cancelamento e justificativa de cancelamento de NFS-e).
// Os nomes das propriedades são os nomes dos campos JSON.
namespace QuavoVex
{
    /// <summary>
    /// Top-level body for issuing a service invoice; prestador, tomador and servico hold the nested
    /// provider, taker and service objects.
    /// </summary>
    public class Nfse
    {
        public string notaRPS { get; set; }
        public string serie_rps { get; set; }
        public string numero_rps { get; set; }
        public string informacoes_adicionais_contribuinte { get; set; }
        public string data_emissao { get; set; }
        public string natureza_operacao { get; set; }
        public string regime_especial_tributacao { get; set; }
        public string codigo_obra { get; set; }
        /// <summary>
        /// The one bool here, so it always carries true or false, while every string left unset
        /// stays null.
        /// </summary>
        public bool optante_simples_nacional { get; set; }
        public Prestador prestador { get; set; }
        public Tomador tomador { get; set; }
        public servico servico { get; set; }
    }

    public class Prestador
    {
        public string cnpj { get; set; }
        public string codigo_municipio { get; set; }
        public string inscricao_municipal { get; set; }
    }

    public class Tomador
    {
        /// <summary>
        /// Separate fields for an individual's or a company's tax ID; this class neither requires
        /// one nor forbids both.
        /// </summary>
        public string cpf { get; set; }
        public string cnpj { get; set; }
        public string email { get; set; }
        public string razao_social { get; set; }
        public string inscricao_municipal { get; set; }
        public string telefone { get; set; }
        /// <summary>
        /// Nested address object, with its own municipality code separate from the one in servico.
        /// </summary>
        public endereco endereco { get; set; }
    }

    /// <summary>
    /// Lowercase class name, the same as the Tomador property that holds it.
    /// </summary>
    public class endereco
    {
        public string codigo_municipio { get; set; }
        public string bairro { get; set; }
        public string cep { get; set; }
        public string complemento { get; set; }
        public string logradouro { get; set; }
        public string numero { get; set; }
        public string uf { get; set; }
    }

    public class servico
    {
        /// <summary>
        /// The only numeric amount; the other values and rates below are strings and carry whatever
        /// text the caller puts in them.
        /// </summary>
        public double valor_servicos { get; set; }
        public string aliquota { get; set; }
        public string codigo_tributario_municipio { get; set; }
        public string discriminacao { get; set; }
        /// <summary>
        /// Municipality of the service itself, separate from the codigo_municipio fields of the
        /// provider and of the address.
        /// </summary>
        public string codigo_municipio { get; set; }
        public string iss_retido { get; set; }
        public string item_lista_servico { get; set; }
        public string valor_deducoes { get; set; }
        public string valor_pis { get; set; }
        public string valor_cofins { get; set; }
        public string valor_inss { get; set; }
        public string valor_ir { get; set; }
        public string valor_csll { get; set; }
        public string valor_iss { get; set; }
        public string valor_iss_retido { get; set; }
        public string outras_retencoes { get; set; }
        public string base_calculo { get; set; }
        public string desconto_incondicionado { get; set; }
        public string desconto_condicionado { get; set; }
        public string codigo_cnae { get; set; }
    }

    /// <summary>
    /// Reply to a query or cancellation; every field is a string, including status and codigo.
    /// </summary>
    public class retorno
    {
        public string status { get; set; }
        public string numero { get; set; }
        public string codigo_verificacao { get; set; }
        public string data_emissao { get; set; }
        public string url { get; set; }
        public string caminho_xml_nota_fiscal { get; set; }
        public string codigo { get; set; }
    }

    /// <summary>
    /// Body of a cancellation request, holding only the reason for cancelling.
    /// </summary>
    public class cancelamento
    {
        public string justificativa { get; set; }
    }
}
