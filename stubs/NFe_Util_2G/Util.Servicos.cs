// Stand-in da biblioteca NFe_Util_2G: web services da SEFAZ. Cada serviço monta a mensagem oficial (consStatServ, enviNFe,
// consReciNFe, consSitNFe, envEvento, inutNFe, eventoCTe), assina quando o leiaute pede, faz POST (UTF-8, text/xml, sem
// envelope SOAP) em SefazUrl + "nfe/<serviço>" (ou "cte/evento") e preenche os argumentos ref a partir da resposta.
// SefazUrl vem do App.config (padrão http://127.0.0.1:18080/sefaz/). Proxy, usuário, senha e licença são só repassados.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace NFe_Util_2G
{
    public partial class Util
    {
        const int ErroLocal = 999;

        static string UrlSefaz()
        {
            string url = null;
            try { url = ConfigurationManager.AppSettings["SefazUrl"]; } catch { }
            if (string.IsNullOrWhiteSpace(url)) url = "http://127.0.0.1:18080/sefaz/";
            return url.EndsWith("/") ? url : url + "/";
        }

        // Resposta de um POST: o texto XML e o documento lido (null quando não é XML), ou o erro de comunicação.
        class Resposta
        {
            public string Texto = "";
            public XmlDocument Doc;
            public string Erro;
            public string V(string nome, XmlNode dentro = null)
            {
                XmlNode raiz = dentro ?? Doc;
                if (raiz == null) return "";
                XmlNode n = raiz is XmlDocument d ? d.GetElementsByTagName(nome).Cast<XmlNode>().FirstOrDefault()
                    : ((XmlElement)raiz).GetElementsByTagName(nome).Cast<XmlNode>().FirstOrDefault();
                return n?.InnerText ?? "";
            }
            public int CStat(XmlNode dentro = null) { int c; return int.TryParse(V("cStat", dentro), out c) ? c : ErroLocal; }
        }

        /// <summary>
        /// Every service goes to the single SefazUrl base, whatever siglaWS, siglaUF or tpAmb say.
        /// The body is a bare XML message with no SOAP 1.2 envelope and no TLS client certificate;
        /// nomeCertificado is used only to sign events and inutilização. The SEFAZ web services sit
        /// at separate endpoints for each authorizer and environment, and they require that
        /// envelope and the taxpayer's certificate on the connection.
        /// </summary>
        static Resposta Postar(string servico, string xml, string proxy, string usuario, string senha)
        {
            var r = new Resposta();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(UrlSefaz() + servico);
                req.Method = "POST";
                req.ContentType = "text/xml; charset=utf-8";
                req.Timeout = 120000;
                req.Proxy = string.IsNullOrWhiteSpace(proxy) ? null
                    : new WebProxy(proxy, true) { Credentials = string.IsNullOrEmpty(usuario) ? null : new NetworkCredential(usuario, senha) };
                byte[] corpo = Encoding.UTF8.GetBytes(xml);
                req.ContentLength = corpo.Length;
                using (Stream s = req.GetRequestStream()) s.Write(corpo, 0, corpo.Length);
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex) when (ex.Response != null) { resp = (HttpWebResponse)ex.Response; }
                using (resp)
                using (var leitor = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    r.Texto = leitor.ReadToEnd();
                try
                {
                    r.Doc = new XmlDocument { XmlResolver = null };
                    r.Doc.LoadXml(r.Texto);
                }
                catch (XmlException)
                {
                    r.Doc = null;
                    r.Erro = "Resposta do web service não é XML (HTTP " + (int)resp.StatusCode + "): " + r.Texto;
                }
            }
            catch (Exception ex)
            {
                r.Erro = "Falha de comunicação com o web service " + UrlSefaz() + servico + ": " + ex.Message;
            }
            return r;
        }

        static string Msg(Resposta r, XmlNode dentro = null) => r.Erro ?? (r.V("cStat", dentro) + " - " + r.V("xMotivo", dentro));
        static string SemDeclaracao(string xml) => Regex.Replace(xml ?? "", @"^\s*<\?xml[^>]*\?>", "");

        // Texto de um elemento da resposta como veio (ex.: o protNFe da nota, o retEvento), com versao como 1º atributo.
        static string Trecho(string texto, string elemento, string contendo)
        {
            int i = 0;
            while ((i = texto.IndexOf("<" + elemento, i, StringComparison.Ordinal)) >= 0)
            {
                int f = texto.IndexOf("</" + elemento + ">", i, StringComparison.Ordinal);
                if (f < 0) break;
                string t = texto.Substring(i, f + elemento.Length + 3 - i);
                if (contendo == null || t.Contains(contendo))
                {
                    Match m = Regex.Match(t, "^<" + elemento + "(\\s[^>]*)?>");
                    string atributos = m.Groups[1].Value;
                    Match versao = Regex.Match(atributos, "\\sversao=\"[^\"]*\"");
                    if (versao.Success && !atributos.TrimStart().StartsWith("versao="))
                        t = "<" + elemento + versao.Value + atributos.Replace(versao.Value, "") + ">" + t.Substring(m.Length);
                    return t;
                }
                i = f;
            }
            return "";
        }

        // Monta, assina e devolve o documento do evento.
        static XmlDocument Assina(string xml, string elemento, string nomeCertificado, out string erro)
        {
            X509Certificate2 cert = AchaCertificado(nomeCertificado, out erro);
            if (cert == null) return null;
            XmlDocument doc = CarregaXml(xml);
            try
            {
                AssinaElemento(doc, (XmlElement)doc.GetElementsByTagName(elemento)[0], cert);
                return doc;
            }
            catch (Exception ex)
            {
                erro = "Falha ao assinar o " + elemento + ": " + ex.Message;
                return null;
            }
        }

        static string Ambiente(int tpAmb) => (tpAmb == 1 ? 1 : 2).ToString();

        #region Status, lote, recibo, consulta
        /// <summary>Status do serviço (consStatServ). ref 6 cStat, ref 7 XML de resposta, ref 8 texto do status.</summary>
        public int ConsultaStatus2G(string siglaWS, string siglaUF, int tpAmb, string nomeCertificado, string versao, ref string cStat,
            ref string xmlRetorno, ref string mensagem, string proxy, string usuario, string senha)
        {
            string cUF = CodigoUF(siglaUF);
            if (cUF == "") cUF = CodigoUF(siglaWS);
            string xml = Declaracao + "<consStatServ xmlns=\"" + NsNFe + "\" versao=\"" + versao + "\">" + T("tpAmb", Ambiente(tpAmb)) + T("cUF", cUF)
                + T("xServ", "STATUS") + "</consStatServ>";
            Resposta r = Postar("nfe/status", xml, proxy, usuario, senha);
            int c = r.Doc == null ? ErroLocal : r.CStat();
            cStat = c.ToString();
            xmlRetorno = r.Doc == null ? "" : r.Texto;
            mensagem = Msg(r) + (r.Doc != null && r.V("tMed") != "" ? " (tempo médio " + r.V("tMed") + "s)" : "");
            return c;
        }

        int EnviaLote(string lote, ref string cStat, ref string xMotivo, ref string nRec, ref string dhRecbto, ref string versao,
            string proxy, string usuario, string senha)
        {
            Resposta r = Postar("nfe/autorizacao", lote, proxy, usuario, senha);
            int c = r.Doc == null ? ErroLocal : r.CStat();
            cStat = c.ToString();
            xMotivo = r.Erro ?? r.V("xMotivo");
            nRec = c == 103 ? r.V("nRec") : "";
            dhRecbto = r.V("dhRecbto");
            versao = r.Doc?.DocumentElement.GetAttribute("versao") ?? "";
            return c;
        }

        /// <summary>Envia o lote enviNFe (leiaute 2.00). Devolve o cStat (103 = lote recebido); ref 8 nRec, ref 9 dhRecbto.</summary>
        public int EnviaLote2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string lote, ref string cStat,
            ref string xMotivo, ref string nRec, ref string dhRecbto, ref string versaoRetorno, string proxy, string usuario, string senha,
            string licenca) =>
            EnviaLote(lote, ref cStat, ref xMotivo, ref nRec, ref dhRecbto, ref versaoRetorno, proxy, usuario, senha);

        /// <summary>Envia o lote enviNFe (3.10/4.00; indSinc do próprio lote). Devolve o cStat (103 = recebido).</summary>
        public int EnviaLoteV3(string siglaWS, int tpAmb, string nomeCertificado, string versao, string lote, int compactar,
            ref string cStat, ref string xMotivo, ref string nRec, ref string dhRecbto, ref string versaoRetorno, string proxy,
            string usuario, string senha, string licenca) =>
            EnviaLote(lote, ref cStat, ref xMotivo, ref nRec, ref dhRecbto, ref versaoRetorno, proxy, usuario, senha);

        Resposta ConsultaRecibo(int tpAmb, string versao, string nRec, string proxy, string usuario, string senha) =>
            Postar("nfe/retautorizacao", Declaracao + "<consReciNFe xmlns=\"" + NsNFe + "\" versao=\"" + versao + "\">" + T("tpAmb", Ambiente(tpAmb))
                + T("nRec", nRec) + "</consReciNFe>", proxy, usuario, senha);

        string BuscaLote(int tpAmb, string versao, ref string ambiente, ref int cStat, ref string mensagem, string nRec, ref string chaves,
            ref string dhRecbto, string proxy, string usuario, string senha)
        {
            Resposta r = ConsultaRecibo(tpAmb, versao, nRec, proxy, usuario, senha);
            cStat = r.Doc == null ? ErroLocal : r.CStat();
            mensagem = Msg(r);
            ambiente = r.V("tpAmb");
            dhRecbto = r.V("dhRecbto");
            chaves = r.Doc == null ? "" : string.Join(",", r.Doc.GetElementsByTagName("chNFe").Cast<XmlNode>().Select(n => n.InnerText));
            return r.Doc == null ? r.Erro : r.Texto;
        }

        /// <summary>Consulta o recibo do lote (2.00). ref 6: 104 processado, 105 em processamento, outro = erro; devolve o XML de resposta.</summary>
        public string BuscaLote2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string ambiente, ref int cStat,
            ref string mensagem, string nRec, ref string chaves, ref string dhRecbto, string proxy, string usuario, string senha) =>
            BuscaLote(tpAmb, versao, ref ambiente, ref cStat, ref mensagem, nRec, ref chaves, ref dhRecbto, proxy, usuario, senha);

        /// <summary>Consulta o recibo do lote (3.10/4.00); como BuscaLote2G.</summary>
        public string BuscaLoteV3(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string ambiente, ref int cStat,
            ref string mensagem, string nRec, ref string chaves, ref string dhRecbto, string proxy, string usuario, string senha) =>
            BuscaLote(tpAmb, versao, ref ambiente, ref cStat, ref mensagem, nRec, ref chaves, ref dhRecbto, proxy, usuario, senha);

        /// <summary>Resultado de uma nota do lote: consulta o recibo (arg 4) e pega o protNFe da chave da NF-e assinada (ref 3).
        /// ref 9 cStat da nota (100 autorizada; 110/205/301/302 denegada; 6444 nota fora do recibo ou recibo não localizado); ref 8 protNFe (precedido da
        /// declaração XML); ref 10 "cStat - xMotivo"; ref 11 nProt; ref 12 dhRecbto; ref 7 resposta inteira; ref 13 digVal;
        /// ref 14 xMotivo.</summary>
        public string BuscaNFe2G(string siglaWS, int tpAmb, ref string xmlNFe, string nRec, string nomeCertificado, string versao,
            ref string xmlRetorno, ref string protNFe, ref int cStat, ref string mensagem, ref string nProt, ref string dhRecbto,
            ref string digVal, ref string xMotivo, string proxy, string usuario, string senha, string licenca)
        {
            Match id = Regex.Match(xmlNFe ?? "", "Id=\"NFe(\\d{44})\"");
            if (!id.Success)
            {
                cStat = 6444;
                mensagem = xMotivo = "A NF-e informada não tem chave de acesso (infNFe/@Id).";
                return "";
            }
            string chave = id.Groups[1].Value;
            if (string.IsNullOrWhiteSpace(nRec))
            {
                cStat = 6444;
                mensagem = xMotivo = "Lote sem recibo; consulte a NF-e pela chave " + chave + ".";
                return "";
            }
            string v = Regex.Match(xmlNFe, "<infNFe[^>]*versao=\"([^\"]+)\"").Groups[1].Value;
            Resposta r = ConsultaRecibo(tpAmb, v == "" ? versao : v, nRec, proxy, usuario, senha);
            xmlRetorno = r.Texto;
            if (r.Doc != null && r.CStat() == 106)
            {
                cStat = 6444;
                mensagem = xMotivo = Msg(r) + " (recibo " + nRec + "); consulte a NF-e pela chave " + chave + ".";
                protNFe = "";
                return xmlRetorno;
            }
            if (r.Doc == null || r.CStat() != 104)
            {
                cStat = r.Doc == null ? ErroLocal : r.CStat();
                mensagem = xMotivo = Msg(r);
                protNFe = "";
                return xmlRetorno;
            }
            XmlNode prot = r.Doc.GetElementsByTagName("protNFe").Cast<XmlNode>()
                .FirstOrDefault(p => ((XmlElement)p).GetElementsByTagName("chNFe").Cast<XmlNode>().Any(c => c.InnerText == chave));
            if (prot == null)
            {
                cStat = 6444;
                mensagem = xMotivo = "A NF-e " + chave + " não consta do recibo " + nRec + ".";
                protNFe = "";
                return xmlRetorno;
            }
            cStat = r.CStat(prot);
            xMotivo = r.V("xMotivo", prot);
            mensagem = cStat + " - " + xMotivo;
            nProt = r.V("nProt", prot);
            dhRecbto = r.V("dhRecbto", prot);
            digVal = r.V("digVal", prot);
            protNFe = Declaracao + Trecho(r.Texto, "protNFe", "<chNFe>" + chave + "</chNFe>");
            return xmlRetorno;
        }

        /// <summary>Consulta a situação da NF-e pela chave (consSitNFe). Devolve o cStat (100 autorizada, 101 cancelada, ...);
        /// ref 5 XML enviado, ref 6 XML de resposta, ref 7 "cStat - xMotivo".</summary>
        public int ConsultaNF2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string xmlEnviado, ref string xmlRetorno,
            ref string mensagem, string chave, string proxy, string usuario, string senha)
        {
            xmlEnviado = Declaracao + "<consSitNFe xmlns=\"" + NsNFe + "\" versao=\"" + versao + "\">" + T("tpAmb", Ambiente(tpAmb))
                + T("xServ", "CONSULTAR") + T("chNFe", Dig(chave)) + "</consSitNFe>";
            Resposta r = Postar("nfe/consulta", xmlEnviado, proxy, usuario, senha);
            xmlRetorno = r.Doc == null ? "" : r.Texto;
            mensagem = Msg(r);
            return r.Doc == null ? ErroLocal : r.CStat();
        }
        #endregion

        #region Eventos e inutilização
        static string Hora(string dataEvento)
        {
            DateTime? d = LerData(dataEvento);
            return DataHora(d ?? DateTime.Now);
        }

        // Evento de NF-e (envEvento 1.00): assina infEvento, envia e devolve o procEventoNFe quando registrado (135/136/155),
        // senão a resposta. cStat = do retEvento (ou do lote, sem retEvento).
        string EventoNFe(int tpAmb, string nomeCertificado, string tpEvento, string chave, int nSeq, string idLote, string dhEvento,
            string detalhe, ref string xmlRetorno, ref string xMotivo, ref int cStat, ref string mensagemLote, ref string nProt,
            ref string dhRegEvento, string proxy, string usuario, string senha)
        {
            chave = Dig(chave);
            string idEvento = "ID" + tpEvento + chave + nSeq.ToString("00");
            string doc = chave.Length == 44 ? chave.Substring(6, 14) : "";
            string evento = "<evento xmlns=\"" + NsNFe + "\" versao=\"1.00\"><infEvento Id=\"" + idEvento + "\">"
                + T("cOrgao", chave.Length >= 2 ? chave.Substring(0, 2) : "") + T("tpAmb", Ambiente(tpAmb))
                + (doc.StartsWith("000") ? T("CPF", doc.Substring(3)) : T("CNPJ", doc)) + T("chNFe", chave) + T("dhEvento", Hora(dhEvento))
                + T("tpEvento", tpEvento) + T("nSeqEvento", nSeq.ToString()) + T("verEvento", "1.00")
                + "<detEvento versao=\"1.00\">" + detalhe + "</detEvento></infEvento></evento>";
            string erro;
            XmlDocument assinado = Assina(evento, "infEvento", nomeCertificado, out erro);
            if (assinado == null)
            {
                cStat = ErroLocal;
                xMotivo = mensagemLote = erro;
                xmlRetorno = "";
                return "";
            }
            string eventoAssinado = assinado.DocumentElement.OuterXml;
            string env = Declaracao + "<envEvento xmlns=\"" + NsNFe + "\" versao=\"1.00\">" + T("idLote", string.IsNullOrWhiteSpace(idLote) ? "1" : idLote)
                + eventoAssinado + "</envEvento>";
            Resposta r = Postar("nfe/evento", env, proxy, usuario, senha);
            mensagemLote = Msg(r);
            XmlNode ret = r.Doc?.GetElementsByTagName("retEvento").Cast<XmlNode>().FirstOrDefault();
            cStat = r.Doc == null ? ErroLocal : r.CStat(ret);
            xMotivo = r.Erro ?? r.V("xMotivo", ret);
            nProt = ret == null ? "" : r.V("nProt", ret);
            dhRegEvento = ret == null ? "" : r.V("dhRegEvento", ret);
            xmlRetorno = r.Texto;
            if (ret == null || (cStat != 135 && cStat != 136 && cStat != 155)) return "";
            return Declaracao + "<procEventoNFe xmlns=\"" + NsNFe + "\" versao=\"1.00\">" + eventoAssinado + Trecho(r.Texto, "retEvento", null) + "</procEventoNFe>";
        }

        static string DetCancelamento(string nProt, string xJust) =>
            T("descEvento", "Cancelamento") + T("nProt", Dig(nProt)) + T("xJust", xJust);

        /// <summary>Cancelamento por evento 110111. ref 7 cStat (135 = registrado), ref 5 procEventoNFe (ou a resposta, em erro),
        /// ref 6 xMotivo, ref 8 "cStat - xMotivo" do lote, ref 13 nProt, ref 14 dhRegEvento. Arg 12 = data/hora do evento.</summary>
        public string CancelaNFEvento(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string xmlRetorno,
            ref string xMotivo, ref int cStat, ref string mensagem, string chave, string nProtNFe, string xJust, string dataEvento,
            ref string nProt, ref string dhRegEvento, string proxy, string usuario, string senha, string licenca)
        {
            string proc = EventoNFe(tpAmb, nomeCertificado, "110111", chave, 1, "1", dataEvento, DetCancelamento(nProtNFe, xJust), ref xmlRetorno,
                ref xMotivo, ref cStat, ref mensagem, ref nProt, ref dhRegEvento, proxy, usuario, senha);
            if (proc != "") xmlRetorno = proc;
            return proc;
        }

        /// <summary>Cancelamento (leiautes anteriores): o mesmo evento 110111 com a hora atual.</summary>
        public string CancelaNF2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string xmlRetorno, ref string xMotivo,
            ref int cStat, ref string mensagem, string chave, string nProtNFe, string xJust, ref string nProt, ref string dhRegEvento,
            string proxy, string usuario, string senha, string licenca) =>
            CancelaNFEvento(siglaWS, tpAmb, nomeCertificado, versao, ref xmlRetorno, ref xMotivo, ref cStat, ref mensagem, chave, nProtNFe, xJust,
                "", ref nProt, ref dhRegEvento, proxy, usuario, senha, licenca);

        const string CondicaoUsoCCe = "A Carta de Correcao e disciplinada pelo paragrafo 1o-A do art. 7o do Convenio S/N, de 15 de dezembro de 1970 "
            + "e pode ser utilizada para regularizacao de erro ocorrido na emissao de documento fiscal, desde que o erro nao esteja relacionado "
            + "com: I - as variaveis que determinam o valor do imposto tais como: base de calculo, aliquota, diferenca de preco, quantidade, "
            + "valor da operacao ou da prestacao; II - a correcao de dados cadastrais que implique mudanca do remetente ou do destinatario; "
            + "III - a data de emissao ou de saida.";

        /// <summary>Carta de correção (evento 110110): args 9 chave, 10 xCorrecao, 11 idLote, 12 nSeqEvento, 13 data/hora do evento
        /// (vazio = agora). ref 7 cStat (135 = registrada), ref 5 XML de resposta, ref 6 "cStat - xMotivo" do lote, ref 8 xMotivo,
        /// ref 14 nProt, ref 15 dhRegEvento. Devolve o procEventoNFe.</summary>
        public string EnviaCCe2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string xmlRetorno, ref string mensagem,
            ref int cStat, ref string xMotivo, string chave, string xCorrecao, int idLote, int nSeqEvento, string dataEvento, ref string nProt,
            ref string dhRegEvento, string proxy, string usuario, string senha, string licenca)
        {
            string det = T("descEvento", "Carta de Correcao") + T("xCorrecao", xCorrecao) + T("xCondUso", CondicaoUsoCCe);
            return EventoNFe(tpAmb, nomeCertificado, "110110", chave, nSeqEvento < 1 ? 1 : nSeqEvento, idLote.ToString(), dataEvento, det,
                ref xmlRetorno, ref xMotivo, ref cStat, ref mensagem, ref nProt, ref dhRegEvento, proxy, usuario, senha);
        }

        /// <summary>Inutilização de numeração (inutNFe assinado). Args 9 cUF (ou código IBGE), 10 ano, 11 CNPJ, 12 modelo, 13 série,
        /// 14 número inicial, 15 final, 16 justificativa. ref 7 cStat (102 = homologada), ref 5 resposta, ref 6 xMotivo,
        /// ref 8 "cStat - xMotivo", ref 17 nProt, ref 18 dhRecbto. Devolve o procInutNFe.</summary>
        public string InutilizaNroNF2G(string siglaWS, int tpAmb, string nomeCertificado, string versao, ref string xmlRetorno,
            ref string xMotivo, ref int cStat, ref string mensagem, string cUF, string ano, string CNPJ, string mod, string serie,
            string nNFIni, string nNFFin, string xJust, ref string nProt, ref string dhRecbto, string proxy, string usuario, string senha,
            string licenca)
        {
            string uf = Dig(cUF).Length >= 2 ? Dig(cUF).Substring(0, 2) : CodigoUF(siglaWS);
            string aa = Dig(ano);
            aa = aa.Length >= 2 ? aa.Substring(aa.Length - 2) : DateTime.Now.ToString("yy");
            string cnpj = Dig(CNPJ), md = Dig(mod).PadLeft(2, '0'), se = Dig(serie), ini = Dig(nNFIni), fim = Dig(nNFFin);
            if (fim == "") fim = ini;
            string v = versao == "2.00" || versao == "3.10" || versao == "4.00" ? versao : "4.00";
            string id = "ID" + uf + aa + cnpj.PadLeft(14, '0') + md + se.PadLeft(3, '0') + ini.PadLeft(9, '0') + fim.PadLeft(9, '0');
            string xml = "<inutNFe xmlns=\"" + NsNFe + "\" versao=\"" + v + "\"><infInut Id=\"" + id + "\">" + T("tpAmb", Ambiente(tpAmb))
                + T("xServ", "INUTILIZAR") + T("cUF", uf) + T("ano", aa) + (cnpj.Length == 11 ? T("CPF", cnpj) : T("CNPJ", cnpj)) + T("mod", md)
                + T("serie", se) + T("nNFIni", ini) + T("nNFFin", fim) + T("xJust", xJust) + "</infInut></inutNFe>";
            string erro;
            XmlDocument assinado = Assina(xml, "infInut", nomeCertificado, out erro);
            if (assinado == null)
            {
                cStat = ErroLocal;
                xMotivo = mensagem = erro;
                xmlRetorno = "";
                return "";
            }
            string inut = assinado.DocumentElement.OuterXml;
            Resposta r = Postar("nfe/inutilizacao", Declaracao + inut, proxy, usuario, senha);
            cStat = r.Doc == null ? ErroLocal : r.CStat();
            xMotivo = r.Erro ?? r.V("xMotivo");
            mensagem = Msg(r);
            xmlRetorno = r.Texto;
            nProt = r.V("nProt");
            dhRecbto = r.V("dhRecbto");
            if (cStat != 102) return "";
            return Declaracao + "<procInutNFe xmlns=\"" + NsNFe + "\" versao=\"" + v + "\">" + inut + Trecho(r.Texto, "retInutNFe", null) + "</procInutNFe>";
        }

        /// <summary>Evento de CT-e 610110 "Prestação do Serviço em Desacordo" (eventoCTe 3.00 assinado, em SefazUrl + "cte/evento").
        /// Args 1 UF, 9 chave do CT-e, 10 CNPJ do tomador, 11 observação, 12 data/hora (vazio = agora). ref 7 cStat (135 = registrado),
        /// ref 5 resposta, ref 6 evento enviado, ref 8 "cStat - xMotivo", ref 13 nProt, ref 14 dhRegEvento. Devolve o procEventoCTe.</summary>
        public string EnviaPrestDesacordo(string siglaUF, int tpAmb, string nomeCertificado, string versao, ref string xmlRetorno,
            ref string xmlEnviado, ref int cStat, ref string mensagem, string chaveCTe, string CNPJ, string xObs, string dataEvento,
            ref string nProt, ref string dhRegEvento, string proxy, string usuario, string senha, string licenca)
        {
            string chave = Dig(chaveCTe);
            string v = string.IsNullOrWhiteSpace(versao) ? "3.00" : versao;
            string orgao = CodigoUF(siglaUF);
            if (orgao == "" && chave.Length >= 2) orgao = chave.Substring(0, 2);
            string doc = Dig(CNPJ);
            string xml = "<eventoCTe xmlns=\"" + NsCTe + "\" versao=\"" + v + "\"><infEvento Id=\"ID610110" + chave + "01\">" + T("cOrgao", orgao)
                + T("tpAmb", Ambiente(tpAmb)) + (doc.Length == 11 ? T("CPF", doc) : T("CNPJ", doc)) + T("chCTe", chave) + T("dhEvento", Hora(dataEvento))
                + T("tpEvento", "610110") + T("nSeqEvento", "1") + "<detEvento versaoEvento=\"" + v + "\"><evPrestDesacordo>"
                + T("descEvento", "Prestação do Serviço em Desacordo") + T("indDesacordoOper", "1") + T("xObs", xObs)
                + "</evPrestDesacordo></detEvento></infEvento></eventoCTe>";
            string erro;
            XmlDocument assinado = Assina(xml, "infEvento", nomeCertificado, out erro);
            if (assinado == null)
            {
                cStat = ErroLocal;
                mensagem = erro;
                xmlEnviado = xml;
                xmlRetorno = "";
                return "";
            }
            string evento = assinado.DocumentElement.OuterXml;
            xmlEnviado = Declaracao + evento;
            Resposta r = Postar("cte/evento", xmlEnviado, proxy, usuario, senha);
            cStat = r.Doc == null ? ErroLocal : r.CStat();
            mensagem = Msg(r);
            xmlRetorno = r.Texto;
            nProt = r.V("nProt");
            dhRegEvento = r.V("dhRegEvento");
            if (cStat != 135 && cStat != 136) return "";
            return Declaracao + "<procEventoCTe xmlns=\"" + NsCTe + "\" versao=\"" + v + "\">" + evento + Trecho(r.Texto, "retEventoCTe", null) + "</procEventoCTe>";
        }
        #endregion
    }
}
