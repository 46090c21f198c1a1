// Stand-in: o web service municipal de NFS-e (modelo ABRASF 1.00) que o programa não pode alcançar
// aqui. POST <base>/nfse/<serviço> com a mensagem ABRASF (sem envelope SOAP): RecepcionarLoteRps,
// ConsultarSituacaoLoteRps, ConsultarLoteRps, ConsultarNfsePorRps, CancelarNfse. Confere a assinatura
// do lote e do pedido de cancelamento, gera as NFS-e (número sequencial por prestador, código de
// verificação calculado do RPS) com os dados do RPS recebido, e guarda tudo no estado.
// As NFS-e vão em ListaNfse/ComplNfse/Nfse/InfNfse (ComplNfse, como o programa lê), sem prefixos.
// GET <base>/nfse/xml/<cnpj>/<numero> devolve o XML de uma NFS-e emitida (para url_xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Servidores
{
    public static class NfseMunicipal
    {
        public const string Ns = "http://www.abrasf.org.br/ABRASF/arquivos/nfse.xsd";
        static readonly XNamespace a = Ns;
        static Estado E => Programa.Estado;

        static XElement A(string nome, params object[] conteudo) => new XElement(a + nome, conteudo);
        static string Saida(XElement e) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + e.ToString(SaveOptions.DisableFormatting);
        static string DataHora(DateTimeOffset d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss");

        public static Resposta Atender(Requisicao req, string servico)
        {
            // Pending lots are processed only when a request arrives here, at the start of each
            // request and again right after a lot is stored. A lot is processed only once
            // Programa.AtrasoNfse seconds have passed since it was received. With a delay of 0,
            // the elapsed 0 is not below 0, so RecepcionarLoteRps already returns a processed lot.
            // A real ABRASF server processes lots on its own, independently of incoming calls.
            ProcessarLotesPendentes();
            if (req.Metodo == "GET" && servico.StartsWith("xml/"))
                return BaixarXml(servico.Substring(4));
            if (req.Metodo != "POST") return Resposta.Texto("Serviço NFS-e stand-in: envie a mensagem ABRASF por POST.", 405);
            string raizResposta = servico switch
            {
                "RecepcionarLoteRps" => "EnviarLoteRpsResposta",
                "ConsultarSituacaoLoteRps" => "ConsultarSituacaoLoteRpsResposta",
                "ConsultarLoteRps" => "ConsultarLoteRpsResposta",
                "ConsultarNfsePorRps" => "ConsultarNfseRpsResposta",
                "CancelarNfse" => "CancelarNfseResposta",
                _ => null,
            };
            if (raizResposta == null) return Resposta.Texto("Serviço NFS-e desconhecido: " + servico, 404);
            XmlDocument doc;
            try { doc = Util.LerXml(req.Texto); }
            catch (Exception e) { return Erro(raizResposta, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "XML mal formado: " + e.Message); }
            XElement r;
            switch (servico)
            {
                case "RecepcionarLoteRps": r = Recepcionar(doc); break;
                case "ConsultarSituacaoLoteRps": r = ConsultarSituacao(doc); break;
                case "ConsultarLoteRps": r = ConsultarLote(doc); break;
                case "ConsultarNfsePorRps": r = ConsultarPorRps(doc); break;
                default: r = Cancelar(doc); break;
            }
            return Resposta.Xml(Saida(r));
        }

        static Resposta Erro(string raiz, string codigo, string mensagem, string correcao) =>
            Resposta.Xml(Saida(A(raiz, Lista(new MensagemNfse { Codigo = codigo, Mensagem = mensagem, Correcao = correcao }))));

        static XElement Lista(params MensagemNfse[] ms) =>
            A("ListaMensagemRetorno", ms.Select(m => A("MensagemRetorno", A("Codigo", m.Codigo), A("Mensagem", m.Mensagem),
                string.IsNullOrEmpty(m.Correcao) ? null : A("Correcao", m.Correcao))));

        static XElement Falha(string raiz, string codigo, string mensagem, string correcao = null) =>
            A(raiz, Lista(new MensagemNfse { Codigo = codigo, Mensagem = mensagem, Correcao = correcao }));

        // Leitura tolerante: por nome local (o ABRASF 1.00 usa um só namespace, mas há provedores com outro).
        static XmlElement F(XmlNode pai, string nome) => pai?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == nome);
        static string T(XmlNode pai, params string[] caminho)
        {
            XmlNode n = pai;
            foreach (var c in caminho) { n = F(n, c); if (n == null) return null; }
            return n.InnerText.Trim();
        }
        static IEnumerable<XmlElement> Assinaturas(XmlDocument d) => d.GetElementsByTagName("Signature", Util.NsDsig).OfType<XmlElement>().ToList();

        /// <summary>Confere todas as assinaturas do documento; devolve a mensagem de erro, ou null.</summary>
        static string ConferirAssinaturas(XmlDocument doc, string idObrigatorio, out Assinatura principal)
        {
            principal = null;
            foreach (var sig in Assinaturas(doc))
            {
                var ass = Assinatura.Conferir(doc, sig, null);
                if (!ass.Valida) return "Assinatura digital inválida (" + ass.Referencia + "): " + ass.Erro;
                if (idObrigatorio != null && ass.Referencia == "#" + idObrigatorio) principal = ass;
                principal = principal ?? (idObrigatorio == null ? ass : null);
            }
            if (idObrigatorio != null && principal == null) return "Assinatura digital ausente: assine o elemento de Id " + idObrigatorio;
            return null;
        }

        // ------------------------------------------------------------------ RecepcionarLoteRps
        static XElement Recepcionar(XmlDocument doc)
        {
            const string raiz = "EnviarLoteRpsResposta";
            var envio = doc.DocumentElement;
            var loteEl = F(envio, "LoteRps");
            if (envio.LocalName != "EnviarLoteRpsEnvio" || loteEl == null)
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Envie EnviarLoteRpsEnvio/LoteRps.");
            string numeroLote = T(loteEl, "NumeroLote"), cnpj = T(loteEl, "Cnpj"), im = T(loteEl, "InscricaoMunicipal");
            string idLote = loteEl.GetAttribute("Id");
            if (string.IsNullOrEmpty(numeroLote)) return Falha(raiz, "E88", "Número de lote não informado", "Informe o número do lote.");
            if (string.IsNullOrEmpty(cnpj)) return Falha(raiz, "E46", "CNPJ do prestador não informado", "Informe o CNPJ do prestador.");
            if (!Util.CnpjValido(cnpj)) return Falha(raiz, "E44", "CNPJ do prestador inválido", "Informe o número do CNPJ correto do prestador.");
            string erroAss = ConferirAssinaturas(doc, string.IsNullOrEmpty(idLote) ? "(LoteRps sem atributo Id)" : idLote, out var ass);
            if (erroAss != null) return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", erroAss);
            var rps = F(loteEl, "ListaRps")?.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Rps").Select(e => F(e, "InfRps")).ToList()
                      ?? new List<XmlElement>();
            if (rps.Count == 0 || rps.Any(x => x == null))
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "ListaRps/Rps/InfRps ausente.");
            if (T(loteEl, "QuantidadeRps") != rps.Count.ToString())
                return Falha(raiz, "E69", "Quantidade de RPS incorreta", "Informe a quantidade de RPS correta (" + rps.Count + ").");
            var chaves = rps.Select(x => ChaveRps(cnpj, T(x, "IdentificacaoRps", "Numero"), T(x, "IdentificacaoRps", "Serie"), T(x, "IdentificacaoRps", "Tipo"))).ToList();
            if (chaves.Distinct().Count() != chaves.Count)
                return Falha(raiz, "E71", "RPS em duplicidade no arquivo enviado.", "Remova do arquivo o registro de RPS excedente.");

            var agora = Programa.Agora;
            var lote = new LoteRps
            {
                Protocolo = agora.ToString("yyyy") + (++E.SequenciaProtocoloNfse).ToString("D11"),
                NumeroLote = numeroLote, Cnpj = cnpj, InscricaoMunicipal = im, DataRecebimento = DataHora(agora), Recebido = agora,
                Titular = Util.TitularDoCertificado(ass?.Certificado), Situacao = 2,
                Rps = rps.Select(x => x.OuterXml).ToList(),
            };
            E.LotesRps[lote.Protocolo] = lote;
            ProcessarLotesPendentes();
            return A(raiz, A("NumeroLote", numeroLote), A("DataRecebimento", lote.DataRecebimento), A("Protocolo", lote.Protocolo));
        }

        static string ChaveRps(string cnpj, string numero, string serie, string tipo) =>
            cnpj + "|" + (numero ?? "").TrimStart('0') + "|" + (serie ?? "").Trim() + "|" + (tipo ?? "").Trim();

        static decimal Valor(XElement pai, string nome) =>
            decimal.TryParse(pai?.Elements().FirstOrDefault(e => e.Name.LocalName == nome)?.Value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

        /// <summary>Processa os lotes cujo prazo de processamento (--atraso-nfse) já passou.</summary>
        static void ProcessarLotesPendentes()
        {
            foreach (var lote in E.LotesRps.Values.Where(l => !l.Processado).ToList())
            {
                if ((Programa.Agora - lote.Recebido).TotalSeconds < Programa.AtrasoNfse) continue;
                var erros = new List<MensagemNfse>();
                var infs = lote.Rps.Select(x => Copiar(XElement.Parse(x))).ToList();
                foreach (var inf in infs)
                {
                    var ident = Elem(inf, "IdentificacaoRps");
                    string numero = Txt(ident, "Numero"), serie = Txt(ident, "Serie"), tipo = Txt(ident, "Tipo");
                    string rotulo = " [RPS " + numero + " série " + serie + " tipo " + tipo + "]";
                    string cnpjRps = Txt(Elem(inf, "Prestador"), "Cnpj");
                    var servico = Elem(inf, "Servico");
                    if (string.IsNullOrEmpty(numero)) erros.Add(new MensagemNfse { Codigo = "E11", Mensagem = "Número do RPS não informado" + rotulo, Correcao = "Informe o número do RPS" });
                    if (string.IsNullOrEmpty(serie)) erros.Add(new MensagemNfse { Codigo = "E150", Mensagem = "Série do RPS não informada" + rotulo, Correcao = "Informe a série do RPS." });
                    if (tipo != "1" && tipo != "2" && tipo != "3") erros.Add(new MensagemNfse { Codigo = "E13", Mensagem = "Campo tipo do RPS inválido." + rotulo, Correcao = "Utilize 1 (RPS), 2 (Nota Fiscal Conjugada) ou 3 (Cupom)." });
                    if (cnpjRps != lote.Cnpj) erros.Add(new MensagemNfse { Codigo = "E159", Mensagem = "CNPJ do prestador especificado no lote não confere com o prestador informado no RPS." + rotulo, Correcao = "Informe corretamente o CNPJ do prestador no lote e no RPS." });
                    var existente = E.NotasServico.FirstOrDefault(n => ChaveRps(n.Cnpj, n.RpsNumero, n.RpsSerie, n.RpsTipo) == ChaveRps(lote.Cnpj, numero, serie, tipo));
                    if (existente != null) erros.Add(new MensagemNfse { Codigo = "E10", Mensagem = "RPS já informado." + rotulo + " [NFS-e " + existente.Numero + "]", Correcao = "Para essa Inscrição Municipal/CNPJ já existe um RPS informado com o mesmo número, série e tipo." });
                    if (Valor(Elem(servico, "Valores"), "ValorServicos") <= 0) erros.Add(new MensagemNfse { Codigo = "E18", Mensagem = "O valor dos serviços deverá ser superior a R$0,00 (zero)" + rotulo, Correcao = "Não é permitido envio de valor de serviços igual a zero." });
                    if (string.IsNullOrWhiteSpace(Txt(servico, "Discriminacao"))) erros.Add(new MensagemNfse { Codigo = "E41", Mensagem = "O campo discriminação dos serviços não foi preenchido." + rotulo, Correcao = "Preencha a discriminação dos serviços." });
                }
                lote.Processado = true;
                if (erros.Count > 0) { lote.Erros = erros; lote.Situacao = 3; continue; }
                for (int i = 0; i < infs.Count; i++)
                    lote.Notas.Add(Emitir(lote, infs[i], lote.Rps[i]).Numero);
                lote.Situacao = 4;
            }
        }

        static XElement Elem(XElement pai, string nome) => pai?.Elements(a + nome).FirstOrDefault();
        static string Txt(XElement pai, string nome) => Elem(pai, nome)?.Value.Trim();

        /// <summary>Cópia profunda trazendo os elementos para o namespace ABRASF, sem prefixos (a assinatura fica como está).</summary>
        static XElement Copiar(XElement e) => e.Name.NamespaceName == Util.NsDsig ? new XElement(e) :
            new XElement(a + e.Name.LocalName,
                e.Attributes().Where(x => !x.IsNamespaceDeclaration).Select(x => new XAttribute(x.Name.LocalName, x.Value)),
                e.Nodes().Select(n => n is XElement f ? (object)Copiar(f) : n is XText t ? new XText(t.Value) : null));

        public static long ProximoNumero(string cnpj)
        {
            E.SequenciaNfse.TryGetValue(cnpj, out long n);
            E.SequenciaNfse[cnpj] = ++n;
            return n;
        }

        static NotaServico Emitir(LoteRps lote, XElement inf, string infOriginal)
        {
            var agora = Programa.Agora;
            long numero = ProximoNumero(lote.Cnpj);
            string codigo = Util.Sha1Hex(lote.Cnpj + "|" + numero + "|" + infOriginal).Substring(0, 9);
            var ident = Elem(inf, "IdentificacaoRps");
            var servico = Elem(inf, "Servico");
            var valores = Elem(servico, "Valores");
            if (valores != null && Elem(valores, "ValorLiquidoNfse") == null)
            {
                decimal liquido = Valor(valores, "ValorServicos") - Valor(valores, "ValorPis") - Valor(valores, "ValorCofins")
                    - Valor(valores, "ValorInss") - Valor(valores, "ValorIr") - Valor(valores, "ValorCsll") - Valor(valores, "OutrasRetencoes")
                    - Valor(valores, "ValorIssRetido") - Valor(valores, "DescontoIncondicionado") - Valor(valores, "DescontoCondicionado");
                var antes = new[] { "Aliquota", "BaseCalculo", "OutrasRetencoes", "ValorIssRetido", "ValorIss", "IssRetido", "ValorCsll",
                    "ValorIr", "ValorInss", "ValorCofins", "ValorPis", "ValorDeducoes", "ValorServicos" }
                    .Select(n => Elem(valores, n)).FirstOrDefault(x => x != null);
                var novo = A("ValorLiquidoNfse", liquido.ToString("0.00", CultureInfo.InvariantCulture));
                if (antes != null) antes.AddAfterSelf(novo); else valores.Add(novo);
            }
            var prestadorRps = Elem(inf, "Prestador");
            var tomador = Elem(inf, "Tomador");
            string dataRps = Txt(inf, "DataEmissao");
            var nfse = A("Nfse",
                A("InfNfse", new XAttribute("Id", "Nfse" + numero),
                    A("Numero", numero.ToString()), A("CodigoVerificacao", codigo), A("DataEmissao", DataHora(agora)),
                    ident, dataRps == null ? null : A("DataEmissaoRps", dataRps),
                    Elem(inf, "NaturezaOperacao"), Elem(inf, "RegimeEspecialTributacao"), Elem(inf, "OptanteSimplesNacional"),
                    Elem(inf, "IncentivadorCultural"),
                    A("Competencia", (dataRps != null && dataRps.Length >= 10 ? dataRps.Substring(0, 10) : agora.ToString("yyyy-MM-dd")) + "T00:00:00"),
                    Elem(inf, "OutrasInformacoes"),
                    servico,
                    A("PrestadorServico",
                        A("IdentificacaoPrestador", A("Cnpj", lote.Cnpj), string.IsNullOrEmpty(lote.InscricaoMunicipal) ? null : A("InscricaoMunicipal", lote.InscricaoMunicipal)),
                        string.IsNullOrEmpty(lote.Titular) ? null : A("RazaoSocial", lote.Titular)),
                    tomador == null ? null : A("TomadorServico", tomador.Elements()),
                    Elem(inf, "IntermediarioServico"),
                    A("OrgaoGerador", A("CodigoMunicipio", Txt(servico, "CodigoMunicipio") ?? ""),
                        A("Uf", Txt(Elem(Elem(inf, "Tomador"), "Endereco"), "Uf") ?? "")),
                    Elem(inf, "ConstrucaoCivil")));
            var nota = new NotaServico
            {
                Origem = "abrasf", Cnpj = lote.Cnpj, InscricaoMunicipal = lote.InscricaoMunicipal, Numero = numero,
                CodigoVerificacao = codigo, DataEmissao = DataHora(agora), RpsNumero = Txt(ident, "Numero"),
                RpsSerie = Txt(ident, "Serie"), RpsTipo = Txt(ident, "Tipo"), Protocolo = lote.Protocolo,
                XmlNfse = nfse.ToString(SaveOptions.DisableFormatting),
            };
            E.NotasServico.Add(nota);
            return nota;
        }

        public static XElement ComplNfse(NotaServico n) =>
            A("ComplNfse", XElement.Parse(n.XmlNfse), n.XmlCancelamento == null ? null : XElement.Parse(n.XmlCancelamento));

        static LoteRps AcharLote(XmlDocument doc, out XElement falha, string raiz)
        {
            falha = null;
            string protocolo = T(doc.DocumentElement, "Protocolo"), cnpj = T(doc.DocumentElement, "Prestador", "Cnpj");
            string erroAss = ConferirAssinaturas(doc, null, out _);
            if (erroAss != null) { falha = Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", erroAss); return null; }
            if (string.IsNullOrEmpty(cnpj)) { falha = Falha(raiz, "E46", "CNPJ do prestador não informado", "Informe o CNPJ do prestador."); return null; }
            if (!E.LotesRps.TryGetValue(protocolo ?? "", out var lote) || lote.Cnpj != cnpj)
            {
                falha = Falha(raiz, "E86", "Número do protocolo de recebimento do lote inexistente na base de dados",
                    "Confira se o lote foi enviado e informe o número correto do protocolo de recebimento.");
                return null;
            }
            return lote;
        }

        // ------------------------------------------------------------------ ConsultarSituacaoLoteRps
        static XElement ConsultarSituacao(XmlDocument doc)
        {
            const string raiz = "ConsultarSituacaoLoteRpsResposta";
            if (doc.DocumentElement.LocalName != "ConsultarSituacaoLoteRpsEnvio")
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Envie ConsultarSituacaoLoteRpsEnvio.");
            var lote = AcharLote(doc, out var falha, raiz);
            if (lote == null) return falha;
            return A(raiz, A("NumeroLote", lote.NumeroLote), A("Situacao", lote.Situacao.ToString()));
        }

        // ------------------------------------------------------------------ ConsultarLoteRps
        static XElement ConsultarLote(XmlDocument doc)
        {
            const string raiz = "ConsultarLoteRpsResposta";
            if (doc.DocumentElement.LocalName != "ConsultarLoteRpsEnvio")
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Envie ConsultarLoteRpsEnvio.");
            var lote = AcharLote(doc, out var falha, raiz);
            if (lote == null) return falha;
            if (!lote.Processado)
                return Falha(raiz, "E92", "Esse RPS foi enviado para a nossa base de dados, mas ainda não foi processado", "Faça uma nova consulta mais tarde.");
            if (lote.Situacao == 3) return A(raiz, Lista(lote.Erros.ToArray()));
            return A(raiz, A("ListaNfse", lote.Notas.Select(n => ComplNfse(E.NotasServico.First(x => x.Cnpj == lote.Cnpj && x.Numero == n)))));
        }

        // ------------------------------------------------------------------ ConsultarNfsePorRps
        static XElement ConsultarPorRps(XmlDocument doc)
        {
            const string raiz = "ConsultarNfseRpsResposta";
            var r = doc.DocumentElement;
            if (r.LocalName != "ConsultarNfseRpsEnvio" && r.LocalName != "ConsultarNfsePorRpsEnvio")
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Envie ConsultarNfseRpsEnvio.");
            string erroAss = ConferirAssinaturas(doc, null, out _);
            if (erroAss != null) return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", erroAss);
            string numero = T(r, "IdentificacaoRps", "Numero"), serie = T(r, "IdentificacaoRps", "Serie"), tipo = T(r, "IdentificacaoRps", "Tipo");
            string cnpj = T(r, "Prestador", "Cnpj");
            if (string.IsNullOrEmpty(numero)) return Falha(raiz, "E11", "Número do RPS não informado", "Informe o número do RPS");
            if (string.IsNullOrEmpty(cnpj)) return Falha(raiz, "E46", "CNPJ do prestador não informado", "Informe o CNPJ do prestador.");
            string chave = ChaveRps(cnpj, numero, serie, tipo);
            var nota = E.NotasServico.FirstOrDefault(n => ChaveRps(n.Cnpj, n.RpsNumero, n.RpsSerie, n.RpsTipo) == chave);
            if (nota != null) return A(raiz, ComplNfse(nota));
            bool pendente = E.LotesRps.Values.Any(l => l.Cnpj == cnpj && !l.Processado && l.Rps.Any(x =>
            {
                var inf = Util.LerXml(x).DocumentElement;
                return ChaveRps(cnpj, T(inf, "IdentificacaoRps", "Numero"), T(inf, "IdentificacaoRps", "Serie"), T(inf, "IdentificacaoRps", "Tipo")) == chave;
            }));
            if (pendente)
                return Falha(raiz, "E92", "Esse RPS foi enviado para a nossa base de dados, mas ainda não foi processado", "Faça uma nova consulta mais tarde.");
            return Falha(raiz, "E4", "Esse RPS não foi enviado para a nossa base de dados", "Envie o RPS para emissão da NFS-e.");
        }

        // ------------------------------------------------------------------ CancelarNfse
        static XElement Cancelar(XmlDocument doc)
        {
            const string raiz = "CancelarNfseResposta";
            var r = doc.DocumentElement;
            var pedido = F(r, "Pedido");
            var inf = F(pedido, "InfPedidoCancelamento");
            if (r.LocalName != "CancelarNfseEnvio" || inf == null)
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Envie CancelarNfseEnvio/Pedido/InfPedidoCancelamento.");
            string id = inf.GetAttribute("Id");
            string erroAss = ConferirAssinaturas(doc, string.IsNullOrEmpty(id) ? "(InfPedidoCancelamento sem atributo Id)" : id, out _);
            if (erroAss != null) return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", erroAss);
            string numero = T(inf, "IdentificacaoNfse", "Numero"), cnpj = T(inf, "IdentificacaoNfse", "Cnpj");
            if (string.IsNullOrEmpty(numero)) return Falha(raiz, "E77", "Número da NFS-e não informado", "Informe o número da NFS-e.");
            if (string.IsNullOrEmpty(cnpj)) return Falha(raiz, "E46", "CNPJ do prestador não informado", "Informe o CNPJ do prestador.");
            if (string.IsNullOrEmpty(T(inf, "CodigoCancelamento")))
                return Falha(raiz, "E160", "Arquivo enviado fora da estrutura do arquivo XML de entrada.", "Informe o CodigoCancelamento.");
            long.TryParse(numero, out long n);
            var nota = E.NotasServico.FirstOrDefault(x => x.Cnpj == cnpj && x.Numero == n);
            if (nota == null)
                return Falha(raiz, "E78", "Número da NFS-e inexistente na base de dados para o prestador de serviço pesquisado", "Informe o número correto da NFS-e.");
            if (nota.Cancelada)
                return Falha(raiz, "E79", "Essa NFS-e já está cancelada", "Confira e informe novamente os dados da NFS-e que deseja cancelar.");
            var confirmacao = A("Confirmacao", new XAttribute("Id", "Cancelamento" + cnpj + nota.Numero),
                Copiar(XElement.Parse(pedido.OuterXml, LoadOptions.PreserveWhitespace)),
                A("InfConfirmacaoCancelamento", A("Sucesso", "true"), A("DataHora", DataHora(Programa.Agora))));
            nota.Cancelada = true;
            nota.XmlCancelamento = A("NfseCancelamento", confirmacao).ToString(SaveOptions.DisableFormatting);
            return A(raiz, A("Cancelamento", new XElement(confirmacao)));
        }

        // ------------------------------------------------------------------ XML para download (url_xml)
        static Resposta BaixarXml(string resto)
        {
            var partes = resto.Split('/');
            if (partes.Length == 2 && long.TryParse(partes[1].Replace(".xml", ""), out long numero))
            {
                var nota = E.NotasServico.FirstOrDefault(x => x.Cnpj == partes[0] && x.Numero == numero);
                if (nota != null) return Resposta.Xml(Saida(ComplNfse(nota)));
            }
            return Resposta.Texto("NFS-e não encontrada: " + resto, 404);
        }
    }
}
