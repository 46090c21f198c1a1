// Stand-in da biblioteca NFSe_Util (componente de terceiros para a NFS-e municipal, modelo ABRASF 1.00):
// classe Util com só os membros que o programa 002 chama. geraLoteRPS converte os registros RPS de largura
// fixa (montados por NotasServico) num EnviarLoteRpsEnvio assinado; as demais funções enviam as mensagens
// ABRASF ao serviço municipal stand-in (appSetting NFSeUrl) e preenchem os ref com a resposta.
// Códigos de retorno: 5800 lote gerado (5801 erro no leiaute, 5802 erro de certificado/assinatura);
// 5000 serviço respondeu (ConsultaNFSeRPS: NFS-e encontrada), 5001 resposta com ListaMensagemRetorno,
// 5002 falha de comunicação.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace NFSe_Util
{
    public class Util
    {
        public Util() { }

        const string NsAbrasf = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        const int Ok = 5000, ComMensagem = 5001, FalhaComunicacao = 5002;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // Leiaute do registro RPS de NotasServico (002 NFe/FormEnvioNF.cs): nome e largura de cada campo, em ordem.
        static readonly (string Nome, int Largura)[] Leiaute =
        {
            ("Numero", 15), ("Serie", 5), ("Tipo", 1), ("DataEmissao", 19), ("NaturezaOperacao", 1), ("RegimeEspecialTributacao", 1),
            ("OptanteSimplesNacional", 1), ("IncentivadorCultural", 1), ("Status", 1), ("SubstNumero", 15), ("SubstSerie", 5), ("SubstTipo", 1),
            ("ValorServicos", 15), ("ValorDeducoes", 15), ("ValorPis", 15), ("ValorCofins", 15), ("ValorInss", 15), ("ValorIr", 15),
            ("ValorCsll", 15), ("IssRetido", 1), ("ValorIss", 15), ("ValorIssRetido", 15), ("OutrasRetencoes", 15), ("BaseCalculo", 15),
            ("Aliquota", 5), ("ValorLiquidoNfse", 15), ("DescontoIncondicionado", 15), ("DescontoCondicionado", 15),
            ("ItemListaServico", 4), ("Separador", 1), ("CodigoCnae", 7), ("CodigoTributacaoMunicipio", 20), ("Discriminacao", 2000),
            ("CodigoMunicipio", 7), ("Cnpj", 14), ("InscricaoMunicipal", 15), ("TomadorCpf", 11), ("TomadorCnpj", 14),
            ("TomadorInscricaoMunicipal", 15), ("TomadorRazaoSocial", 115), ("TomadorEndereco", 125), ("TomadorNumero", 10),
            ("TomadorComplemento", 60), ("TomadorBairro", 60), ("TomadorCodigoMunicipio", 7), ("TomadorUf", 2), ("TomadorCep", 8),
            ("TomadorTelefone", 11), ("TomadorEmail", 80), ("IntermediarioRazaoSocial", 115), ("IntermediarioCpf", 11),
            ("IntermediarioCnpj", 14), ("IntermediarioInscricaoMunicipal", 15), ("CodigoObra", 15), ("Art", 15),
        };

        static readonly string[] Valores = { "ValorServicos", "ValorDeducoes", "ValorPis", "ValorCofins", "ValorInss", "ValorIr", "ValorCsll",
            "IssRetido", "ValorIss", "ValorIssRetido", "OutrasRetencoes", "BaseCalculo", "Aliquota", "ValorLiquidoNfse",
            "DescontoIncondicionado", "DescontoCondicionado" };

        // Códigos IBGE de UF -> sigla (o registro traz o código no campo da UF do tomador).
        static readonly Dictionary<string, string> Ufs = new Dictionary<string, string>
        {
            ["11"] = "RO", ["12"] = "AC", ["13"] = "AM", ["14"] = "RR", ["15"] = "PA", ["16"] = "AP", ["17"] = "TO", ["21"] = "MA", ["22"] = "PI",
            ["23"] = "CE", ["24"] = "RN", ["25"] = "PB", ["26"] = "PE", ["27"] = "AL", ["28"] = "SE", ["29"] = "BA", ["31"] = "MG", ["32"] = "ES",
            ["33"] = "RJ", ["35"] = "SP", ["41"] = "PR", ["42"] = "SC", ["43"] = "RS", ["50"] = "MS", ["51"] = "MT", ["52"] = "GO", ["53"] = "DF",
        };

        #region Apoio
        static string T(string nome, string v) => "<" + nome + ">" + Assinatura.Esc(v) + "</" + nome + ">";
        static string E(string nome, string v) => string.IsNullOrWhiteSpace(v) ? "" : T(nome, v);
        static string Digitos(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
        /// <summary>
        /// Every service call goes to the NFSeUrl appSetting, or to a local loopback address when
        /// that setting is blank. The codigoMunicipio, tpAmb and versao arguments of the public
        /// methods never reach it, so this stub does not choose a service by municipality or by
        /// environment (production or homologation).
        /// </summary>
        static string Url(string servico) => Assinatura.Url("NFSeUrl", "http://127.0.0.1:18080/nfse/", servico);
        static string Prestador(string cnpj, string im) => "<Prestador>" + T("Cnpj", Digitos(cnpj)) + E("InscricaoMunicipal", im) + "</Prestador>";

        /// <summary>Valor do registro: só dígitos = centavos; com vírgula/ponto = decimal.</summary>
        static decimal Numero(string v)
        {
            v = (v ?? "").Trim();
            if (v.Length == 0) return 0m;
            if (v.All(char.IsDigit)) return decimal.Parse(v, Inv) / 100m;
            if (v.Contains(",")) v = v.Replace(".", "").Replace(",", ".");
            return decimal.Parse(v.TrimStart('0').Length == 0 ? "0" : v, NumberStyles.Number, Inv);
        }

        static string Data(string v)
        {
            string[] formatos = { "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "yyyy-MM-dd" };
            v = (v ?? "").Trim();
            if (DateTime.TryParseExact(v, formatos, Inv, DateTimeStyles.None, out var d)
                || DateTime.TryParse(v, new CultureInfo("pt-BR"), DateTimeStyles.None, out d))
                return d.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv);
            throw new FormatException("data de emissão inválida '" + v + "'");
        }

        /// <summary>Envia e lê a resposta; devolve null em falha de comunicação (mensagem em 'falha').</summary>
        static XmlDocument Consultar(string servico, string xml, string proxy, string usuario, string senha, out string resposta, out string falha)
        {
            resposta = falha = "";
            try
            {
                resposta = Assinatura.Enviar(Url(servico), xml, proxy, usuario, senha);
                return Assinatura.Ler(resposta);
            }
            catch (Exception e)
            {
                falha = "Falha na comunicação com o web service da NFS-e (" + servico + "): " + e.Message;
                return null;
            }
        }

        /// <summary>Mensagens de ListaMensagemRetorno como "Codigo - Mensagem" (separadas por "; "), ou "".</summary>
        static string Mensagens(XmlDocument resposta)
        {
            var lista = Assinatura.Elemento(resposta, "ListaMensagemRetorno");
            if (lista == null) return "";
            return string.Join("; ", lista.ChildNodes.OfType<XmlElement>().Where(m => m.LocalName == "MensagemRetorno")
                .Select(m => (Assinatura.Valor(m, "Codigo") + " - " + Assinatura.Valor(m, "Mensagem")).Trim()));
        }

        static void Assinar(XmlDocument doc, string nomeAlvo, string nomeDestino, string nomeCertificado)
        {
            var cert = Assinatura.Certificado(nomeCertificado);
            if (cert == null) throw new Exception("Certificado digital não encontrado: " + nomeCertificado);
            foreach (var alvo in doc.SelectNodes("//*[local-name()='" + nomeAlvo + "']").OfType<XmlElement>().ToList())
            {
                var destino = nomeDestino == null ? (XmlElement)alvo.ParentNode : Assinatura.Elemento(alvo.ParentNode, nomeDestino);
                Assinatura.Assinar(alvo, destino, cert);
            }
        }
        #endregion

        #region Lote RPS
        static List<Dictionary<string, string>> LerRegistros(string texto, List<string> erros)
        {
            var registros = new List<Dictionary<string, string>>();
            int tamanho = Leiaute.Sum(c => c.Largura), pos = 0;
            texto = (texto ?? "").Replace("\r\n", "\n");
            while (pos < texto.Length && texto.Substring(pos).Trim().Length > 0)
            {
                if (texto.Length - pos < tamanho)
                {
                    erros.Add("Registro RPS " + (registros.Count + 1) + " com " + (texto.Length - pos) + " posições; o leiaute tem " + tamanho);
                    break;
                }
                var r = new Dictionary<string, string>();
                foreach (var c in Leiaute)
                {
                    r[c.Nome] = texto.Substring(pos, c.Largura).Trim();
                    pos += c.Largura;
                }
                registros.Add(r);
                if (pos < texto.Length && texto[pos] != '\n')
                {
                    erros.Add("Registro RPS " + r["Numero"] + " não termina na posição " + tamanho + " do leiaute (campo maior que o previsto)");
                    break;
                }
                pos++;
            }
            return registros;
        }

        static string InfRps(Dictionary<string, string> r, string codigoMunicipio, List<string> erros)
        {
            string numero = r["Numero"].TrimStart('0');
            string rotulo = "RPS " + numero + ": ";
            if (numero.Length == 0) erros.Add(rotulo + "número do RPS não informado");
            if (Digitos(r["Cnpj"]).Length != 14) erros.Add(rotulo + "CNPJ do prestador inválido '" + r["Cnpj"] + "'");
            var v = new Dictionary<string, decimal>();
            foreach (var nome in Valores.Where(n => n != "IssRetido"))
            {
                try { v[nome] = Numero(r[nome]); }
                catch { erros.Add(rotulo + nome + " inválido '" + r[nome] + "'"); v[nome] = 0; }
            }
            string data = "";
            try { data = Data(r["DataEmissao"]); } catch (Exception e) { erros.Add(rotulo + e.Message); }

            string valor(string nome) => v[nome] == 0 ? "" : T(nome, v[nome].ToString("0.00", Inv));
            string opcao(string s, string padrao) => s.Length == 1 && s != "0" ? s : padrao;
            var sb = new StringBuilder();
            sb.Append("<InfRps Id=\"rps" + numero + "\">");
            sb.Append("<IdentificacaoRps>" + T("Numero", numero) + T("Serie", r["Serie"]) + T("Tipo", opcao(r["Tipo"], "1")) + "</IdentificacaoRps>");
            sb.Append(T("DataEmissao", data) + T("NaturezaOperacao", opcao(r["NaturezaOperacao"], "1")));
            sb.Append(r["RegimeEspecialTributacao"] == "0" ? "" : E("RegimeEspecialTributacao", r["RegimeEspecialTributacao"]));
            sb.Append(T("OptanteSimplesNacional", opcao(r["OptanteSimplesNacional"], "2")) + T("IncentivadorCultural", opcao(r["IncentivadorCultural"], "2")));
            sb.Append(T("Status", opcao(r["Status"], "1")));
            if (r["SubstNumero"].TrimStart('0').Length > 0)
                sb.Append("<RpsSubstituido>" + T("Numero", r["SubstNumero"].TrimStart('0')) + T("Serie", r["SubstSerie"])
                    + T("Tipo", opcao(r["SubstTipo"], "1")) + "</RpsSubstituido>");
            sb.Append("<Servico><Valores>" + T("ValorServicos", v["ValorServicos"].ToString("0.00", Inv)) + valor("ValorDeducoes")
                + valor("ValorPis") + valor("ValorCofins") + valor("ValorInss") + valor("ValorIr") + valor("ValorCsll")
                + T("IssRetido", r["IssRetido"] == "1" ? "1" : "2") + valor("ValorIss") + valor("ValorIssRetido") + valor("OutrasRetencoes")
                + valor("BaseCalculo") + (v["Aliquota"] == 0 ? "" : T("Aliquota", (v["Aliquota"] / 100m).ToString("0.0000", Inv)))
                + valor("ValorLiquidoNfse") + valor("DescontoIncondicionado") + valor("DescontoCondicionado") + "</Valores>");
            sb.Append(T("ItemListaServico", r["ItemListaServico"]) + E("CodigoCnae", Digitos(r["CodigoCnae"]))
                + E("CodigoTributacaoMunicipio", r["CodigoTributacaoMunicipio"]) + T("Discriminacao", r["Discriminacao"])
                + T("CodigoMunicipio", r["CodigoMunicipio"].Length > 0 ? r["CodigoMunicipio"] : codigoMunicipio) + "</Servico>");
            sb.Append(Prestador(r["Cnpj"], r["InscricaoMunicipal"]));

            string cpfCnpj = r["TomadorCnpj"].Length > 0 ? T("Cnpj", Digitos(r["TomadorCnpj"])) : E("Cpf", Digitos(r["TomadorCpf"]));
            string uf = Ufs.TryGetValue(r["TomadorUf"], out var sigla) ? sigla : r["TomadorUf"];
            string endereco = r["TomadorEndereco"].Length == 0 ? "" : "<Endereco>" + T("Endereco", r["TomadorEndereco"])
                + E("Numero", r["TomadorNumero"]) + E("Complemento", r["TomadorComplemento"]) + E("Bairro", r["TomadorBairro"])
                + E("CodigoMunicipio", r["TomadorCodigoMunicipio"]) + E("Uf", uf) + E("Cep", Digitos(r["TomadorCep"])) + "</Endereco>";
            string contato = E("Telefone", Digitos(r["TomadorTelefone"])) + E("Email", r["TomadorEmail"]);
            string tomador = (cpfCnpj.Length == 0 ? "" : "<IdentificacaoTomador><CpfCnpj>" + cpfCnpj + "</CpfCnpj>"
                    + E("InscricaoMunicipal", r["TomadorInscricaoMunicipal"]) + "</IdentificacaoTomador>")
                + E("RazaoSocial", r["TomadorRazaoSocial"]) + endereco + (contato.Length == 0 ? "" : "<Contato>" + contato + "</Contato>");
            if (tomador.Length > 0) sb.Append("<Tomador>" + tomador + "</Tomador>");
            if (r["IntermediarioRazaoSocial"].Length > 0)
                sb.Append("<IntermediarioServico>" + T("RazaoSocial", r["IntermediarioRazaoSocial"]) + "<CpfCnpj>"
                    + (r["IntermediarioCnpj"].Length > 0 ? T("Cnpj", Digitos(r["IntermediarioCnpj"])) : T("Cpf", Digitos(r["IntermediarioCpf"])))
                    + "</CpfCnpj>" + E("InscricaoMunicipal", r["IntermediarioInscricaoMunicipal"]) + "</IntermediarioServico>");
            if (r["CodigoObra"].Length > 0)
                sb.Append("<ConstrucaoCivil>" + T("CodigoObra", r["CodigoObra"]) + T("Art", r["Art"]) + "</ConstrucaoCivil>");
            sb.Append("</InfRps>");
            return sb.ToString();
        }

        /// <summary>Monta o EnviarLoteRpsEnvio (ABRASF 1.00) dos registros RPS e assina cada InfRps e o LoteRps.
        /// ref retorno 5800 = gerado; ref mensagem / errosEsquema explicam a falha.</summary>
        public string geraLoteRPS(string registrosRps, string numeroLote, string nomeCertificado, string codigoMunicipio,
            ref int retorno, ref string mensagem, ref string errosEsquema, string licenca)
        {
            // The licenca argument is not read anywhere in this stub, so no licence check can stop
            // a lot from being generated.
            retorno = 5801;
            mensagem = errosEsquema = "";
            var erros = new List<string>();
            var registros = LerRegistros(registrosRps, erros);
            if (registros.Count == 0 && erros.Count == 0) erros.Add("Nenhum registro RPS informado");
            var infs = registros.Select(r => InfRps(r, codigoMunicipio, erros)).ToList();
            if (erros.Count > 0)
            {
                mensagem = "Erro na estrutura do arquivo RPS";
                errosEsquema = string.Join("\n", erros);
                return "";
            }
            var primeiro = registros[0];
            string xml = "<EnviarLoteRpsEnvio xmlns=\"" + NsAbrasf + "\"><LoteRps Id=\"lote" + Digitos(numeroLote) + "\">"
                + T("NumeroLote", Digitos(numeroLote)) + T("Cnpj", Digitos(primeiro["Cnpj"])) + E("InscricaoMunicipal", primeiro["InscricaoMunicipal"])
                + T("QuantidadeRps", registros.Count.ToString()) + "<ListaRps>" + string.Concat(infs.Select(i => "<Rps>" + i + "</Rps>"))
                + "</ListaRps></LoteRps></EnviarLoteRpsEnvio>";
            try
            {
                var doc = Assinatura.Ler(xml);
                Assinar(doc, "InfRps", null, nomeCertificado);
                Assinar(doc, "LoteRps", null, nomeCertificado);
                retorno = 5800;
                mensagem = "Lote RPS " + Digitos(numeroLote) + " gerado com " + registros.Count + " RPS";
                return doc.DocumentElement.OuterXml;
            }
            catch (Exception e)
            {
                retorno = 5802;
                mensagem = "Erro na assinatura do lote RPS: " + e.Message;
                return "";
            }
        }

        /// <summary>Envia o lote (RecepcionarLoteRps). ref retornoWS 5000 = recebido; slots: 9 número do lote,
        /// 10 data de recebimento, 11 protocolo, 12 mensagens. ref 7 = XML de resposta. Devolve o XML enviado.</summary>
        public string EnviaLoteRPS(string codigoMunicipio, string nomeCertificado, int tpAmb, string versao, ref string xmlLote,
            ref int retornoWS, ref string xmlResposta, string cnpj, ref string numeroLote, ref string dataRecebimento,
            ref string protocolo, ref string mensagem, string proxy, string usuario, string senha, string licenca)
        {
            numeroLote = dataRecebimento = protocolo = mensagem = "";
            var resp = Consultar("RecepcionarLoteRps", xmlLote, proxy, usuario, senha, out xmlResposta, out string falha);
            if (resp == null)
            {
                retornoWS = FalhaComunicacao;
                xmlResposta = mensagem = falha;
                return xmlLote;
            }
            mensagem = Mensagens(resp);
            protocolo = Assinatura.Valor(resp, "Protocolo");
            numeroLote = Assinatura.Valor(resp, "NumeroLote");
            dataRecebimento = Assinatura.Valor(resp, "DataRecebimento");
            retornoWS = protocolo.Length > 0 ? Ok : ComMensagem;
            return xmlLote;
        }
        #endregion

        #region Consultas e cancelamento
        /// <summary>ConsultarSituacaoLoteRps pelo protocolo. ref situacao: "1" não recebido, "2" não processado,
        /// "3" processado com erro, "4" processado com sucesso, "" sem resposta; ref mensagemRetorno: "E92 ..."
        /// enquanto não processado, os erros do lote no caso "3". Devolve o XML de resposta.</summary>
        public string ConsultaSituacaoLoteRPS(string codigoMunicipio, string nomeCertificado, int tpAmb, string versao,
            ref string xmlEnvio, ref int retorno, ref string mensagem, string cnpj, string inscricaoMunicipal, string protocolo,
            ref string numeroLote, ref string situacao, ref string mensagemRetorno, string proxy, string usuario, string senha, string licenca)
        {
            string consulta = Prestador(cnpj, inscricaoMunicipal) + T("Protocolo", protocolo);
            xmlEnvio = "<ConsultarSituacaoLoteRpsEnvio xmlns=\"" + NsAbrasf + "\">" + consulta + "</ConsultarSituacaoLoteRpsEnvio>";
            var resp = Consultar("ConsultarSituacaoLoteRps", xmlEnvio, proxy, usuario, senha, out string xml, out string falha);
            situacao = mensagemRetorno = "";
            if (resp == null)
            {
                retorno = FalhaComunicacao;
                mensagem = falha;
                return "";
            }
            situacao = Assinatura.Valor(resp, "Situacao");
            if (Assinatura.Valor(resp, "NumeroLote").Length > 0) numeroLote = Assinatura.Valor(resp, "NumeroLote");
            mensagemRetorno = Mensagens(resp);
            retorno = situacao.Length > 0 ? Ok : ComMensagem;
            mensagem = situacao.Length > 0 ? "Situação do lote: " + situacao : mensagemRetorno;
            if (situacao == "1" || situacao == "2")
            {
                if (mensagemRetorno.Length == 0)
                    mensagemRetorno = "E92 - Esse RPS foi enviado para a nossa base de dados, mas ainda não foi processado";
                Thread.Sleep(300);
            }
            else if (situacao == "3" && mensagemRetorno.Length == 0)
            {
                // os erros de um lote processado com erro vêm na consulta do lote
                var lote = Consultar("ConsultarLoteRps", "<ConsultarLoteRpsEnvio xmlns=\"" + NsAbrasf + "\">" + consulta + "</ConsultarLoteRpsEnvio>",
                    proxy, usuario, senha, out _, out _);
                if (lote != null) mensagemRetorno = Mensagens(lote);
            }
            return xml;
        }

        /// <summary>ConsultarLoteRps pelo protocolo. ref retorno 5000 = o serviço respondeu (NFS-e em
        /// ListaNfse/ComplNfse ou mensagens); ref mensagemRetorno = "Codigo - Mensagem" (ex.: "E10 ..."). Devolve a resposta.</summary>
        public string ConsultaLoteRPS(string codigoMunicipio, string nomeCertificado, int tpAmb, string versao, ref string xmlEnvio,
            ref int retorno, ref string mensagem, string cnpj, string inscricaoMunicipal, string protocolo, ref string mensagemRetorno,
            string proxy, string usuario, string senha, string licenca)
        {
            xmlEnvio = "<ConsultarLoteRpsEnvio xmlns=\"" + NsAbrasf + "\">" + Prestador(cnpj, inscricaoMunicipal) + T("Protocolo", protocolo)
                + "</ConsultarLoteRpsEnvio>";
            var resp = Consultar("ConsultarLoteRps", xmlEnvio, proxy, usuario, senha, out string xml, out string falha);
            mensagemRetorno = "";
            if (resp == null)
            {
                retorno = FalhaComunicacao;
                mensagem = falha;
                return "";
            }
            retorno = Ok;
            mensagemRetorno = Mensagens(resp);
            int notas = resp.SelectNodes("//*[local-name()='InfNfse']").Count;
            mensagem = notas > 0 ? "Lote processado: " + notas + " NFS-e" : mensagemRetorno;
            return xml;
        }

        /// <summary>ConsultarNfsePorRps (número, série, tipo). ref retorno 5000 = NFS-e encontrada (resposta com
        /// ComplNfse); senão 5001 e ref mensagem = "Codigo - Mensagem". ref dataHora = DataEmissao; ref 13 = XML enviado.</summary>
        public string ConsultaNFSeRPS(string codigoMunicipio, string nomeCertificado, int tpAmb, string versao, ref string dataHora,
            ref int retorno, ref string mensagem, string cnpj, string inscricaoMunicipal, string numeroRps, string serieRps,
            string tipoRps, ref string xmlEnvio, string proxy, string usuario, string senha, string licenca)
        {
            xmlEnvio = "<ConsultarNfseRpsEnvio xmlns=\"" + NsAbrasf + "\"><IdentificacaoRps>" + T("Numero", Digitos(numeroRps).TrimStart('0'))
                + T("Serie", serieRps) + T("Tipo", string.IsNullOrWhiteSpace(tipoRps) ? "1" : tipoRps) + "</IdentificacaoRps>"
                + Prestador(cnpj, inscricaoMunicipal) + "</ConsultarNfseRpsEnvio>";
            var resp = Consultar("ConsultarNfsePorRps", xmlEnvio, proxy, usuario, senha, out string xml, out string falha);
            dataHora = "";
            if (resp == null)
            {
                retorno = FalhaComunicacao;
                mensagem = falha;
                return "";
            }
            var inf = Assinatura.Elemento(resp, "InfNfse");
            retorno = inf != null ? Ok : ComMensagem;
            mensagem = inf != null ? "NFS-e " + Assinatura.Valor(inf, "Numero") + " encontrada" : Mensagens(resp);
            dataHora = inf != null ? Assinatura.Valor(inf, "DataEmissao") : "";
            return xml;
        }

        /// <summary>CancelarNfseEnvio assinado. ref retorno 5000 = transmitido (o serviço respondeu); ref 5 = XML de
        /// resposta; ref mensagemCompleta começa por "E79" quando a NFS-e está cancelada (a confirmação do cancelamento
        /// também é dada como "E79 - ..."); outros códigos = erro.</summary>
        public string CancelaNFSe(string codigoMunicipio, string nomeCertificado, int tpAmb, string versao, ref string xmlResposta,
            ref int retorno, ref string mensagem, string cnpj, string inscricaoMunicipal, string numeroNfse, string codigoMunicipioNfse,
            string codigoCancelamento, string motivo, ref string codigoRetorno, ref string dataHora, ref string mensagemCompleta,
            string proxy, string usuario, string senha, string licenca)
        {
            codigoRetorno = dataHora = mensagemCompleta = "";
            string numero = Digitos(numeroNfse);
            string xml = "<CancelarNfseEnvio xmlns=\"" + NsAbrasf + "\"><Pedido><InfPedidoCancelamento Id=\"canc" + numero + "\">"
                + "<IdentificacaoNfse>" + T("Numero", numero) + T("Cnpj", Digitos(cnpj)) + E("InscricaoMunicipal", inscricaoMunicipal)
                + T("CodigoMunicipio", codigoMunicipioNfse) + "</IdentificacaoNfse>" + T("CodigoCancelamento", codigoCancelamento)
                + "</InfPedidoCancelamento></Pedido></CancelarNfseEnvio>";
            try
            {
                var doc = Assinatura.Ler(xml);
                Assinar(doc, "InfPedidoCancelamento", null, nomeCertificado);
                xml = doc.DocumentElement.OuterXml;
            }
            catch (Exception e)
            {
                retorno = 5802;
                xmlResposta = xml;
                mensagem = mensagemCompleta = "Erro na assinatura do pedido de cancelamento: " + e.Message;
                return "";
            }
            var resp = Consultar("CancelarNfse", xml, proxy, usuario, senha, out string resposta, out string falha);
            if (resp == null)
            {
                retorno = FalhaComunicacao;
                xmlResposta = xml;
                mensagem = mensagemCompleta = falha;
                return "";
            }
            retorno = Ok;
            xmlResposta = resposta;
            var confirmacao = Assinatura.Elemento(resp, "InfConfirmacaoCancelamento");
            if (confirmacao != null && Assinatura.Valor(confirmacao, "Sucesso") == "true")
            {
                codigoRetorno = "E79";
                dataHora = Assinatura.Valor(confirmacao, "DataHora");
                mensagemCompleta = "E79 - NFS-e " + numero + " cancelada em " + dataHora;
            }
            else
            {
                var primeira = Assinatura.Elemento(resp, "MensagemRetorno");
                codigoRetorno = Assinatura.Valor(primeira, "Codigo");
                mensagemCompleta = Mensagens(resp);
            }
            mensagem = mensagemCompleta;
            return resposta;
        }
        #endregion
    }
}
