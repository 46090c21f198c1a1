// Stand-in: a API REST v2 da Focus NFe para NFS-e (api.focusnfe.com.br / homologacao.focusnfe.com.br),
// em <base>/focus/. POST v2/nfse?ref=<ref> recebe o JSON da nota (202 processando_autorizacao);
// GET v2/nfse/<ref> devolve a situação calculada do JSON guardado (autorizado, com número, código de
// verificação, data, url e caminho_xml_nota_fiscal) ou 404 nao_encontrado; DELETE v2/nfse/<ref> cancela.
// O XML da nota é servido em GET <caminho_xml_nota_fiscal> (= /arquivos/...), na raiz do servidor e
// também em /focus/arquivos/.... Autenticação Basic: aceita o token como vier (o programa manda
// base64(token) sem ":"; vazio quando a empresa não tem licença), e cada ref só é vista com o token que a enviou.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servidores
{
    /// <summary>
    /// Imitates the Focus NFe NFS-e endpoints on top of the program's shared state. Atender routes
    /// each request, and Enviar stores the posted JSON in E.Focus as pending. ProcessarPendentes
    /// runs after each post, on every status query or cancellation, and on file requests. It turns
    /// pending notes older than Programa.AtrasoNfse seconds either into erro_autorizacao with a
    /// list of errors, or into authorized notes through Emitir. Emitir takes the next number from
    /// NfseMunicipal, builds the NFS-e XML and adds a NotaServico with Origem "focus" to
    /// E.NotasServico. NotaDe later finds that NotaServico by CNPJ and number for status,
    /// cancellation, file and page responses.
    /// </summary>
    public static class Focus
    {
        static Estado E => Programa.Estado;
        static readonly XNamespace a = NfseMunicipal.Ns;

        static Resposta Json(object o, int status = 200) => Resposta.Json(JsonConvert.SerializeObject(o), status);
        static Resposta ErroJson(int status, string codigo, string mensagem) => Json(new { codigo, mensagem }, status);

        static string Token(Requisicao req)
        {
            var h = req.Cabecalho("Authorization") ?? "";
            if (!h.StartsWith("Basic", StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                var t = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(5).Trim()));
                if (t.EndsWith(":")) t = t.Substring(0, t.Length - 1);   // forma usual "token:" (senha vazia)
                return t;   // também vazio: o token é a licença da empresa, que a carga deixa em branco
            }
            catch { return null; }
        }

        public static Resposta Atender(Requisicao req, string caminho)
        {
            if (caminho.StartsWith("notas/") && req.Metodo == "GET") return Visualizar(caminho.Substring(6));
            string token = Token(req);
            if (token == null) return ErroJson(401, "nao_autorizado", "Token de acesso não informado ou inválido (HTTP Basic)");
            if (caminho == "v2/nfse" && req.Metodo == "POST") return Enviar(req, token);
            if (caminho.StartsWith("v2/nfse/"))
            {
                string referencia = caminho.Substring(8);
                ProcessarPendentes();
                if (!E.Focus.TryGetValue(referencia, out var nota) || nota.Token != token)
                    return ErroJson(404, "nao_encontrado", "Nota fiscal não encontrada");
                if (req.Metodo == "GET") return Json(Situacao(nota, req));
                if (req.Metodo == "DELETE") return Cancelar(req, nota);
            }
            return ErroJson(404, "nao_encontrado", "Recurso não encontrado: " + req.Metodo + " /" + caminho);
        }

        static Resposta Enviar(Requisicao req, string token)
        {
            string referencia = req.Query["ref"];
            if (string.IsNullOrWhiteSpace(referencia)) return ErroJson(400, "requisicao_invalida", "Parâmetro ref não informado");
            JObject nfse;
            try { nfse = JObject.Parse(req.Texto); }
            catch (Exception e) { return ErroJson(400, "requisicao_invalida", "JSON inválido: " + e.Message); }
            string cnpj = Util.SoDigitos((string)nfse.SelectToken("prestador.cnpj"));
            if (!Util.CnpjValido(cnpj)) return ErroJson(400, "requisicao_invalida", "CNPJ do prestador (prestador.cnpj) inválido ou não informado");
            if (E.Focus.TryGetValue(referencia, out var antiga) && antiga.Token == token)
            {
                ProcessarPendentes();
                if (antiga.Status == "autorizado") return ErroJson(422, "nfe_autorizada", "Nota fiscal já autorizada");
                if (antiga.Status == "cancelado") return ErroJson(422, "nfe_cancelada", "Nota fiscal já cancelada");
                if (antiga.Status == "processando_autorizacao") return ErroJson(422, "em_processamento", "Nota fiscal em processamento");
            }
            else if (antiga != null)
                return ErroJson(422, "referencia_em_uso", "A referência já foi usada por outro emitente");
            E.Focus[referencia] = new NotaFocus
            {
                Ref = referencia, Token = token, Cnpj = cnpj, Json = nfse.ToString(Formatting.None),
                Status = "processando_autorizacao", Recebido = Programa.Agora,
            };
            ProcessarPendentes();
            return Json(new { cnpj_prestador = cnpj, @ref = referencia, status = "processando_autorizacao" }, 202);
        }

        static string S(JObject o, string caminho) => o.SelectToken(caminho)?.ToString();
        static decimal D(JObject o, string caminho) =>
            decimal.TryParse(S(o, caminho)?.Replace(",", "."), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
        static string V(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Autoriza (ou recusa) as notas cujo prazo de processamento (--atraso-nfse) já passou.</summary>
        static void ProcessarPendentes()
        {
            foreach (var nota in E.Focus.Values.Where(n => n.Status == "processando_autorizacao").ToList())
            {
                // Authorization happens only when a later request triggers this pass after the
                // fixed delay, and only the four checks below can refuse a note. The real service
                // passes the note to the municipality, whose own validation decides the outcome.
                if ((Programa.Agora - nota.Recebido).TotalSeconds < Programa.AtrasoNfse) continue;
                var j = JObject.Parse(nota.Json);
                var erros = new List<Dictionary<string, string>>();
                void erro(string c, string m) => erros.Add(new Dictionary<string, string> { ["codigo"] = c, ["mensagem"] = m, ["correcao"] = null });
                if (D(j, "servico.valor_servicos") <= 0) erro("E18", "O valor dos serviços deverá ser superior a R$0,00 (zero)");
                if (string.IsNullOrWhiteSpace(S(j, "servico.discriminacao"))) erro("E41", "O campo discriminação dos serviços não foi preenchido.");
                if (string.IsNullOrWhiteSpace(S(j, "tomador.razao_social"))) erro("E118", "Campo razão social do tomador não informado");
                string doc = Util.SoDigitos(S(j, "tomador.cnpj") ?? S(j, "tomador.cpf"));
                if (doc.Length == 14 && !Util.CnpjValido(doc)) erro("E47", "CPF/CNPJ do tomador inválido");
                if (erros.Count > 0) { nota.Status = "erro_autorizacao"; nota.Erros = erros; continue; }
                Emitir(nota, j);
            }
        }

        static void Emitir(NotaFocus nota, JObject j)
        {
            var agora = Programa.Agora;
            long numero = NfseMunicipal.ProximoNumero(nota.Cnpj);
            // The verification code is the first nine hex digits of a SHA-1 over CNPJ, number and
            // JSON, so the same input and number always give the same code. On the real service
            // this code is issued by the municipality.
            string codigo = Util.Sha1Hex(nota.Cnpj + "|" + numero + "|" + nota.Json).Substring(0, 9);
            string cnpjTomador = Util.SoDigitos(S(j, "tomador.cnpj")), cpfTomador = Util.SoDigitos(S(j, "tomador.cpf"));
            XElement A(string n, params object[] c) => new XElement(a + n, c);
            XElement Opc(string n, string v) => string.IsNullOrEmpty(v) ? null : A(n, v);
            decimal vs = D(j, "servico.valor_servicos");
            decimal liquido = vs - D(j, "servico.valor_pis") - D(j, "servico.valor_cofins") - D(j, "servico.valor_inss")
                - D(j, "servico.valor_ir") - D(j, "servico.valor_csll") - D(j, "servico.outras_retencoes")
                - D(j, "servico.valor_iss_retido") - D(j, "servico.desconto_incondicionado") - D(j, "servico.desconto_condicionado");
            var nfse = A("Nfse", A("InfNfse", new XAttribute("Id", "Nfse" + numero),
                A("Numero", numero.ToString()), A("CodigoVerificacao", codigo), A("DataEmissao", agora.ToString("yyyy-MM-dd'T'HH:mm:ss")),
                A("IdentificacaoRps", A("Numero", S(j, "numero_rps") ?? nota.Ref), A("Serie", S(j, "serie_rps") ?? "1"), A("Tipo", "1")),
                Opc("DataEmissaoRps", S(j, "data_emissao")),
                Opc("NaturezaOperacao", S(j, "natureza_operacao")),
                Opc("RegimeEspecialTributacao", S(j, "regime_especial_tributacao")),
                A("OptanteSimplesNacional", (bool?)j.SelectToken("optante_simples_nacional") == true ? "1" : "2"),
                Opc("OutrasInformacoes", S(j, "informacoes_adicionais_contribuinte")),
                A("Servico",
                    A("Valores", A("ValorServicos", V(vs)), A("ValorDeducoes", V(D(j, "servico.valor_deducoes"))),
                        A("ValorPis", V(D(j, "servico.valor_pis"))), A("ValorCofins", V(D(j, "servico.valor_cofins"))),
                        A("ValorInss", V(D(j, "servico.valor_inss"))), A("ValorIr", V(D(j, "servico.valor_ir"))),
                        A("ValorCsll", V(D(j, "servico.valor_csll"))), A("IssRetido", S(j, "servico.iss_retido")?.ToLowerInvariant() == "true" ? "1" : "2"),
                        A("ValorIss", V(D(j, "servico.valor_iss"))), A("ValorIssRetido", V(D(j, "servico.valor_iss_retido"))),
                        A("OutrasRetencoes", V(D(j, "servico.outras_retencoes"))), A("BaseCalculo", V(D(j, "servico.base_calculo"))),
                        A("Aliquota", S(j, "servico.aliquota") ?? "0.00"), A("ValorLiquidoNfse", V(liquido)),
                        A("DescontoIncondicionado", V(D(j, "servico.desconto_incondicionado"))),
                        A("DescontoCondicionado", V(D(j, "servico.desconto_condicionado")))),
                    Opc("ItemListaServico", S(j, "servico.item_lista_servico")), Opc("CodigoCnae", S(j, "servico.codigo_cnae")),
                    Opc("CodigoTributacaoMunicipio", S(j, "servico.codigo_tributario_municipio")),
                    A("Discriminacao", S(j, "servico.discriminacao")), Opc("CodigoMunicipio", S(j, "servico.codigo_municipio"))),
                A("PrestadorServico", A("IdentificacaoPrestador", A("Cnpj", nota.Cnpj), Opc("InscricaoMunicipal", S(j, "prestador.inscricao_municipal")))),
                A("TomadorServico",
                    A("IdentificacaoTomador", A("CpfCnpj", cnpjTomador.Length > 0 ? A("Cnpj", cnpjTomador) : A("Cpf", cpfTomador)),
                        Opc("InscricaoMunicipal", S(j, "tomador.inscricao_municipal"))),
                    Opc("RazaoSocial", S(j, "tomador.razao_social")),
                    A("Endereco", Opc("Endereco", S(j, "tomador.endereco.logradouro")), Opc("Numero", S(j, "tomador.endereco.numero")),
                        Opc("Complemento", S(j, "tomador.endereco.complemento")), Opc("Bairro", S(j, "tomador.endereco.bairro")),
                        Opc("CodigoMunicipio", S(j, "tomador.endereco.codigo_municipio")), Opc("Uf", S(j, "tomador.endereco.uf")),
                        Opc("Cep", S(j, "tomador.endereco.cep"))),
                    A("Contato", Opc("Telefone", S(j, "tomador.telefone")), Opc("Email", S(j, "tomador.email")))),
                A("OrgaoGerador", A("CodigoMunicipio", S(j, "prestador.codigo_municipio") ?? ""), A("Uf", ""))));
            E.NotasServico.Add(new NotaServico
            {
                Origem = "focus", Cnpj = nota.Cnpj, InscricaoMunicipal = S(j, "prestador.inscricao_municipal"), Numero = numero,
                CodigoVerificacao = codigo, DataEmissao = Programa.DataHora(agora), RpsNumero = S(j, "numero_rps") ?? nota.Ref,
                RpsSerie = S(j, "serie_rps") ?? "1", RpsTipo = "1", Protocolo = "focus:" + nota.Ref,
                XmlNfse = nfse.ToString(SaveOptions.DisableFormatting),
            });
            nota.Numero = numero;
            nota.Status = "autorizado";
            nota.CaminhoXml = "/arquivos/" + nota.Cnpj + "/" + agora.ToString("yyyyMM") + "/XMLsNFSe/" + nota.Cnpj + "-" + Uri.EscapeDataString(nota.Ref) + "-nfse.xml";
        }

        static NotaServico NotaDe(NotaFocus n) => E.NotasServico.FirstOrDefault(x => x.Cnpj == n.Cnpj && x.Numero == n.Numero && x.Origem == "focus");

        static object Situacao(NotaFocus n, Requisicao req)
        {
            var j = JObject.Parse(n.Json);
            var r = new Dictionary<string, object>
            {
                ["cnpj_prestador"] = n.Cnpj, ["ref"] = n.Ref, ["numero_rps"] = S(j, "numero_rps") ?? n.Ref,
                ["serie_rps"] = S(j, "serie_rps") ?? "1", ["tipo_rps"] = "RPS", ["status"] = n.Status,
            };
            if (n.Status == "erro_autorizacao") r["erros"] = n.Erros;
            var nota = NotaDe(n);
            if (nota != null)
            {
                string url = "http://" + req.Url.Authority + "/focus/notas/" + Uri.EscapeDataString(n.Ref);
                r["numero"] = nota.Numero.ToString();
                r["codigo_verificacao"] = nota.CodigoVerificacao;
                r["data_emissao"] = nota.DataEmissao;
                r["url"] = url;
                r["url_danfse"] = url;
                r["caminho_xml_nota_fiscal"] = n.CaminhoXml;
                if (n.CaminhoXmlCancelamento != null) r["caminho_xml_cancelamento"] = n.CaminhoXmlCancelamento;
            }
            return r;
        }

        static Resposta Cancelar(Requisicao req, NotaFocus n)
        {
            string justificativa = null;
            if (req.Corpo.Length > 0)
            {
                try { justificativa = (string)JObject.Parse(req.Texto)["justificativa"]; }
                catch { return ErroJson(400, "requisicao_invalida", "JSON inválido"); }
                if (justificativa != null && (justificativa.Length < 15 || justificativa.Length > 255))
                    return ErroJson(400, "requisicao_invalida", "A justificativa deve ter de 15 a 255 caracteres");
            }
            if (n.Status == "cancelado") return ErroJson(422, "nfe_cancelada", "Nota fiscal já cancelada");
            if (n.Status != "autorizado") return ErroJson(422, "nfe_nao_autorizada", "Nota fiscal não autorizada não pode ser cancelada");
            var nota = NotaDe(n);
            var agora = Programa.Agora;
            nota.Cancelada = true;
            nota.XmlCancelamento = new XElement(a + "NfseCancelamento",
                new XElement(a + "Confirmacao", new XAttribute("Id", "Cancelamento" + n.Cnpj + nota.Numero),
                    new XElement(a + "Pedido", new XElement(a + "InfPedidoCancelamento",
                        new XElement(a + "IdentificacaoNfse", new XElement(a + "Numero", nota.Numero), new XElement(a + "Cnpj", n.Cnpj)),
                        new XElement(a + "CodigoCancelamento", "1"),
                        justificativa == null ? null : new XElement(a + "MotivoCancelamento", justificativa))),
                    new XElement(a + "InfConfirmacaoCancelamento", new XElement(a + "Sucesso", "true"),
                        new XElement(a + "DataHora", agora.ToString("yyyy-MM-dd'T'HH:mm:ss"))))).ToString(SaveOptions.DisableFormatting);
            n.Status = "cancelado";
            n.CaminhoXmlCancelamento = n.CaminhoXml.Replace("-nfse.xml", "-nfse-can.xml");
            return Json(new { status = "cancelado", caminho_xml_cancelamento = n.CaminhoXmlCancelamento });
        }

        /// <summary>GET /arquivos/… (ou /focus/arquivos/…): o XML da NFS-e ou do cancelamento.</summary>
        public static Resposta Arquivo(Requisicao req, string caminho)
        {
            ProcessarPendentes();
            string c = "/" + caminho;
            foreach (var n in E.Focus.Values)
            {
                var nota = NotaDe(n);
                if (nota == null) continue;
                if (Uri.UnescapeDataString(n.CaminhoXml) == c)
                    return Resposta.Xml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + NfseMunicipal.ComplNfse(nota).ToString(SaveOptions.DisableFormatting));
                if (n.CaminhoXmlCancelamento != null && Uri.UnescapeDataString(n.CaminhoXmlCancelamento) == c)
                    return Resposta.Xml("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + nota.XmlCancelamento);
            }
            return ErroJson(404, "nao_encontrado", "Arquivo não encontrado");
        }

        static Resposta Visualizar(string referencia)
        {
            referencia = Uri.UnescapeDataString(referencia);
            if (!E.Focus.TryGetValue(referencia, out var n) || NotaDe(n) == null) return Resposta.Texto("NFS-e não encontrada", 404);
            var nota = NotaDe(n);
            var html = "<html><head><meta charset=\"utf-8\"><title>NFS-e " + nota.Numero + "</title></head><body><h1>NFS-e " + nota.Numero
                + "</h1><p>Prestador: " + nota.Cnpj + "</p><p>Código de verificação: " + nota.CodigoVerificacao + "</p><p>Emissão: "
                + nota.DataEmissao + "</p><p>Situação: " + n.Status + "</p></body></html>";
            // The url and url_danfse returned by Situacao lead to this minimal HTML page on this
            // server, not to the municipality's DANFSE as on the real service.
            return new Resposta { TipoConteudo = "text/html; charset=utf-8", Corpo = Encoding.UTF8.GetBytes(html) };
        }
    }
}
