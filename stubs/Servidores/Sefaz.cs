// Stand-in: os web services da SEFAZ (NF-e layout 4.00 e CT-e 3.00) que o programa não pode alcançar
// aqui. Recebe a mensagem XML real (sem envelope SOAP) em POST <base>/sefaz/<serviço> e responde a
// mensagem de retorno real, calculada do que recebeu: confere a assinatura XML-DSig de cada documento
// e evento, o dígito (módulo 11) da chave e que a chave é a do documento, numera recibos e protocolos
// e guarda a situação de cada chave (autorizada, cancelada, eventos, números inutilizados).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Servidores
{
    public static class Sefaz
    {
        public const string NsNFe = "http://www.portalfiscal.inf.br/nfe";
        public const string NsCTe = "http://www.portalfiscal.inf.br/cte";
        const string VerAplic = "SVRS-STANDIN-1.0";
        static readonly XNamespace xn = NsNFe, xc = NsCTe;
        static Estado E => Programa.Estado;
        static string TpAmb => Programa.Ambiente.ToString();

        static XElement N(string nome, params object[] conteudo) => new XElement(xn + nome, conteudo);
        static XElement C(string nome, params object[] conteudo) => new XElement(xc + nome, conteudo);
        static XElement Bruto(string xml) => XElement.Parse(xml, LoadOptions.PreserveWhitespace);
        static string Saida(XElement e) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + e.ToString(SaveOptions.DisableFormatting);

        public static Resposta Atender(Requisicao req, string servico)
        {
            if (req.Metodo != "POST")
                return Resposta.Texto("Serviço SEFAZ stand-in: envie a mensagem XML por POST.", 405);
            XmlDocument doc = null;
            string erroXml = null;
            try { doc = Util.LerXml(req.Texto); }
            catch (Exception e) { erroXml = e.Message; }
            if (req.Corpo.Length > 500 * 1024)
                return Resposta.Xml(Saida(Rejeicao(servico, "214", "Rejeição: Tamanho da mensagem excedeu o limite estabelecido 500KB")));
            if (doc == null)
                return Resposta.Xml(Saida(Rejeicao(servico, "243", "Rejeição: XML Mal Formado [" + erroXml + "]")));
            XElement r;
            switch (servico)
            {
                case "nfe/status": r = Status(doc.DocumentElement); break;
                case "nfe/autorizacao": r = Autorizacao(doc.DocumentElement); break;
                case "nfe/retautorizacao": r = RetAutorizacao(doc.DocumentElement); break;
                case "nfe/consulta": r = ConsultaNFe(doc.DocumentElement); break;
                case "nfe/evento": r = EventoNFe(doc.DocumentElement); break;
                case "nfe/inutilizacao": r = Inutilizacao(doc.DocumentElement); break;
                case "cte/os": r = CTeOS(doc.DocumentElement); break;
                case "cte/consulta": r = ConsultaCTe(doc.DocumentElement); break;
                case "cte/evento": r = EventoCTe(doc.DocumentElement); break;
                default: return Resposta.Texto("Serviço SEFAZ desconhecido: " + servico, 404);
            }
            return Resposta.Xml(Saida(r));
        }

        /// <summary>Resposta de rejeição da mensagem inteira (XML mal formado, fora do schema).</summary>
        static XElement Rejeicao(string servico, string cStat, string xMotivo, string cUF = "43")
        {
            string dh = Programa.DataHora(Programa.Agora);
            switch (servico)
            {
                case "nfe/status": return N("retConsStatServ", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh));
                case "nfe/autorizacao": return N("retEnviNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh));
                case "nfe/retautorizacao": return N("retConsReciNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic), N("nRec", ""), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh));
                case "nfe/consulta": return N("retConsSitNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh));
                case "nfe/evento": return N("retEnvEvento", new XAttribute("versao", "1.00"), N("idLote", "0"), N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cOrgao", cUF), N("cStat", cStat), N("xMotivo", xMotivo));
                case "nfe/inutilizacao": return N("retInutNFe", new XAttribute("versao", "4.00"), N("infInut", N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh)));
                case "cte/os": return C("retCTeOS", new XAttribute("versao", "3.00"), C("tpAmb", TpAmb), C("cUF", cUF), C("verAplic", VerAplic), C("cStat", cStat), C("xMotivo", xMotivo));
                case "cte/consulta": return C("retConsSitCTe", new XAttribute("versao", "3.00"), C("tpAmb", TpAmb), C("verAplic", VerAplic), C("cStat", cStat), C("xMotivo", xMotivo), C("cUF", cUF));
                case "cte/evento": return C("retEventoCTe", new XAttribute("versao", "3.00"), C("infEvento", C("tpAmb", TpAmb), C("verAplic", VerAplic), C("cOrgao", cUF), C("cStat", cStat), C("xMotivo", xMotivo)));
                default: return N("retorno", N("cStat", cStat), N("xMotivo", xMotivo));
            }
        }

        static bool Raiz(XmlElement r, string nome, string ns) => r != null && r.LocalName == nome && r.NamespaceURI == ns;
        static string T(XmlNode pai, params string[] caminho) => Util.Texto(pai, NsNFe, caminho);
        static string TC(XmlNode pai, params string[] caminho) => Util.Texto(pai, NsCTe, caminho);

        // ------------------------------------------------------------------ NF-e: status
        static XElement Status(XmlElement r)
        {
            if (!Raiz(r, "consStatServ", NsNFe)) return Rejeicao("nfe/status", "215", "Rejeição: Falha no schema XML [consStatServ]");
            string cUF = T(r, "cUF") ?? "43";
            if (T(r, "tpAmb") != TpAmb) return Rejeicao("nfe/status", "252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento", cUF);
            return N("retConsStatServ", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                N("cStat", "107"), N("xMotivo", "Serviço em Operação"), N("cUF", cUF),
                N("dhRecbto", Programa.DataHora(Programa.Agora)), N("tMed", "1"));
        }

        // ------------------------------------------------------------------ NF-e: autorização (lote)
        static XElement Autorizacao(XmlElement r)
        {
            const string s = "nfe/autorizacao";
            if (!Raiz(r, "enviNFe", NsNFe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [enviNFe]");
            string versao = r.GetAttribute("versao");
            if (versao != "4.00" && versao != "3.10") return Rejeicao(s, "239", "Rejeição: Cabeçalho - Versão do arquivo XML não suportada [" + versao + "]");
            string idLote = T(r, "idLote");
            if (idLote == null || !Regex.IsMatch(idLote, "^[0-9]{1,15}$")) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [idLote]");
            string indSinc = T(r, "indSinc") ?? "0";
            var notas = Util.Filhos(r, "NFe", NsNFe);
            if (notas.Length == 0 || notas.Length > 50) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [quantidade de NFe: " + notas.Length + "]");
            string cUF = CufDe(notas[0]) ?? "43";
            if (indSinc == "1" && notas.Length > 1)
                return Rejeicao(s, "452", "Rejeição: Solicitada resposta síncrona para Lote com mais de uma NF-e (indSinc=1)", cUF);

            var agora = Programa.Agora;
            string dh = Programa.DataHora(agora);
            string nRec = E.NovoRecibo(cUF);
            var lote = new LoteSefaz { NRec = nRec, CUF = cUF, DhRecbto = dh, IdLote = idLote, Recebido = agora };
            foreach (var nfe in notas)
                lote.Protocolos.Add(ProcessarNFe(nfe, nRec, dh).ToString(SaveOptions.DisableFormatting));
            E.Recibos[nRec] = lote;

            if (indSinc == "1")
                return N("retEnviNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                    N("cStat", "104"), N("xMotivo", "Lote processado"), N("cUF", cUF), N("dhRecbto", dh),
                    lote.Protocolos.Select(Bruto));
            return N("retEnviNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                N("cStat", "103"), N("xMotivo", "Lote recebido com sucesso"), N("cUF", cUF), N("dhRecbto", dh),
                N("infRec", N("nRec", nRec), N("tMed", "1")));
        }

        static string CufDe(XmlElement nfe)
        {
            var id = Util.Filho(nfe, "infNFe", NsNFe)?.GetAttribute("Id") ?? "";
            if (Regex.IsMatch(id, "^NFe[0-9]{44}$")) return id.Substring(3, 2);
            return T(Util.Filho(nfe, "infNFe", NsNFe), "ide", "cUF");
        }

        /// <summary>Valida uma NF-e do lote e devolve o protNFe (autorização 100 ou rejeição).</summary>
        static XElement ProcessarNFe(XmlElement nfe, string nRec, string dh)
        {
            var inf = Util.Filho(nfe, "infNFe", NsNFe);
            string id = inf?.GetAttribute("Id") ?? "";
            string chave = Regex.IsMatch(id, "^NFe[0-9]{44}$") ? id.Substring(3) : Util.SoDigitos(id);
            string cStat, xMotivo, digVal = null;
            var ide = Util.Filho(inf, "ide", NsNFe);
            var emit = Util.Filho(inf, "emit", NsNFe);
            var ass = inf == null ? null : Assinatura.Conferir(nfe, id);
            string cnpjEmit = (T(emit, "CNPJ") ?? T(emit, "CPF") ?? "").PadLeft(14, '0');
            DocumentoFiscal existente = null, mesmoNumero = null;

            // The checks here cover only the key, the signature, the environment, the emitter's
            // CNPJ and duplicity; the real authorization service applies many further rules to the
            // note's contents (totals, tax fields, emitter registration), none of which are
            // checked here, so a note can be authorized here that the real service would reject.
            if (inf == null || ide == null || emit == null || !Regex.IsMatch(id, "^NFe[0-9]{44}$"))
                (cStat, xMotivo) = ("225", "Rejeição: Falha no Schema XML da NFe [infNFe/Id]");
            else if (!ass.Presente)
                (cStat, xMotivo) = ("225", "Rejeição: Falha no Schema XML da NFe [Signature ausente]");
            else if (!ass.Valida)
                (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado [" + ass.Erro + "]");
            else if (!Util.DigitoConfere(chave))
                (cStat, xMotivo) = ("253", "Rejeição: Digito Verificador da chave de acesso composta inválida");
            else if (ChaveDoDocumento(T(ide, "cUF"), T(ide, "dhEmi") ?? T(ide, "dEmi"), cnpjEmit, T(ide, "mod"), T(ide, "serie"),
                         T(ide, "nNF"), T(ide, "tpEmis"), T(ide, "cNF"), T(ide, "cDV")) != chave)
                (cStat, xMotivo) = ("502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            else if (T(ide, "tpAmb") != TpAmb)
                (cStat, xMotivo) = ("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            else if (cnpjEmit.Length == 14 && T(emit, "CNPJ") != null && !Util.CnpjValido(cnpjEmit))
                (cStat, xMotivo) = ("207", "Rejeição: CNPJ do emitente inválido");
            else if (Util.CnpjDoCertificado(ass.Certificado) is string cc && cc.Substring(0, 8) != cnpjEmit.Substring(0, 8))
                (cStat, xMotivo) = ("213", "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");
            else if (E.NFe.TryGetValue(chave, out existente))
                (cStat, xMotivo) = ("204", "Rejeição: Duplicidade de NF-e [nRec:" + existente.NRec + "]");
            else if ((mesmoNumero = E.NFe.Values.FirstOrDefault(d => d.Cnpj == cnpjEmit && d.Modelo == chave.Substring(20, 2)
                         && d.Serie == chave.Substring(22, 3) && d.Numero == chave.Substring(25, 9))) != null)
                (cStat, xMotivo) = ("539", "Rejeição: Duplicidade de NF-e, com diferença na Chave de Acesso [chNFe:" + mesmoNumero.Chave + "][nRec:" + mesmoNumero.NRec + "]");
            else if (Inutilizado(cnpjEmit, chave.Substring(20, 2), chave.Substring(22, 3), long.Parse(chave.Substring(25, 9))))
                (cStat, xMotivo) = ("206", "Rejeição: NF-e já está inutilizada na Base de dados da SEFAZ");
            else
                (cStat, xMotivo) = ("100", "Autorizado o uso da NF-e");

            string nProt = null;
            if (cStat == "100")
            {
                nProt = E.NovoProtocolo(chave.Substring(0, 2));
                digVal = ass.DigestValue;
            }
            else if (ass != null && ass.Valida) digVal = ass.DigestValue;
            var prot = N("protNFe", new XAttribute("versao", "4.00"),
                N("infProt", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    N("tpAmb", TpAmb), N("verAplic", VerAplic), N("chNFe", chave), N("dhRecbto", dh),
                    nProt == null ? null : N("nProt", nProt), digVal == null ? null : N("digVal", digVal),
                    N("cStat", cStat), N("xMotivo", xMotivo)));
            if (cStat == "100")
                E.NFe[chave] = new DocumentoFiscal
                {
                    Chave = chave, Modelo = chave.Substring(20, 2), Cnpj = cnpjEmit, Serie = chave.Substring(22, 3),
                    Numero = chave.Substring(25, 9), Situacao = "autorizado", NProt = nProt, DhRecbto = dh, DigVal = digVal,
                    NRec = nRec, XmlDocumento = nfe.OuterXml, XmlProtocolo = prot.ToString(SaveOptions.DisableFormatting),
                };
            return prot;
        }

        /// <summary>Monta a chave (com DV calculado) a partir dos campos do documento.</summary>
        static string ChaveDoDocumento(string cUF, string dhEmi, string cnpj, string mod, string serie, string numero,
            string tpEmis, string codigo, string cDV)
        {
            try
            {
                string aamm = dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2);
                string c43 = cUF.PadLeft(2, '0') + aamm + cnpj.PadLeft(14, '0') + mod.PadLeft(2, '0') + serie.PadLeft(3, '0')
                    + numero.PadLeft(9, '0') + tpEmis + codigo.PadLeft(8, '0');
                if (c43.Length != 43 || !Regex.IsMatch(c43, "^[0-9]{43}$")) return null;
                if (cDV != null && cDV != Util.DigitoChave(c43).ToString()) return c43 + cDV;
                return c43 + Util.DigitoChave(c43);
            }
            catch { return null; }
        }

        static bool Inutilizado(string cnpj, string mod, string serie, long numero) =>
            E.Inutilizacoes.Any(i => i.Cnpj == cnpj && i.Modelo == mod && MesmaSerie(i.Serie, serie) && numero >= i.Inicio && numero <= i.Fim);

        static bool MesmaSerie(string a, string b) => (a ?? "").TrimStart('0') == (b ?? "").TrimStart('0');

        // ------------------------------------------------------------------ NF-e: retorno do lote
        static XElement RetAutorizacao(XmlElement r)
        {
            const string s = "nfe/retautorizacao";
            if (!Raiz(r, "consReciNFe", NsNFe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [consReciNFe]");
            string nRec = T(r, "nRec") ?? "";
            if (T(r, "tpAmb") != TpAmb) return Rejeicao(s, "252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            string dh = Programa.DataHora(Programa.Agora);
            if (!E.Recibos.TryGetValue(nRec, out var lote))
                return N("retConsReciNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                    N("nRec", nRec), N("cStat", "106"), N("xMotivo", "Lote não localizado"),
                    N("cUF", nRec.Length >= 2 ? nRec.Substring(0, 2) : "43"), N("dhRecbto", dh));
            // A lot answers 105 for a fixed Programa.AtrasoSefaz seconds after it was received and
            // is processed after that; on the real service the processing time is not fixed.
            if ((Programa.Agora - lote.Recebido).TotalSeconds < Programa.AtrasoSefaz)
                return N("retConsReciNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                    N("nRec", nRec), N("cStat", "105"), N("xMotivo", "Lote em processamento"), N("cUF", lote.CUF), N("dhRecbto", dh));
            return N("retConsReciNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                N("nRec", nRec), N("cStat", "104"), N("xMotivo", "Lote processado"), N("cUF", lote.CUF), N("dhRecbto", lote.DhRecbto),
                lote.Protocolos.Select(Bruto));
        }

        // ------------------------------------------------------------------ NF-e: consulta situação
        static XElement ConsultaNFe(XmlElement r)
        {
            const string s = "nfe/consulta";
            if (!Raiz(r, "consSitNFe", NsNFe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [consSitNFe]");
            string chave = T(r, "chNFe") ?? "";
            string dh = Programa.DataHora(Programa.Agora);
            string cUF = chave.Length >= 2 ? chave.Substring(0, 2) : "43";
            XElement resp(string cStat, string xMotivo, params object[] resto) =>
                N("retConsSitNFe", new XAttribute("versao", "4.00"), N("tpAmb", TpAmb), N("verAplic", VerAplic),
                    N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF), N("dhRecbto", dh), N("chNFe", chave), resto);
            if (!Util.ChaveBemFormada(chave)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [chNFe]");
            if (T(r, "tpAmb") != TpAmb) return resp("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            if (!Util.DigitoConfere(chave)) return resp("236", "Rejeição: Chave de Acesso com dígito verificador inválido");
            if (!E.NFe.TryGetValue(chave, out var d)) return resp("217", "Rejeição: NF-e não consta na base de dados da SEFAZ");
            var eventos = d.Eventos.Select(ev => N("procEventoNFe", new XAttribute("versao", "1.00"), Bruto(ev.XmlEvento), Bruto(ev.XmlRetorno)));
            if (d.Situacao == "cancelado")
                return resp("101", "Cancelamento de NF-e homologado", Bruto(d.XmlProtocolo), eventos);
            return resp("100", "Autorizado o uso da NF-e", Bruto(d.XmlProtocolo), eventos);
        }

        // ------------------------------------------------------------------ NF-e: eventos (cancelamento, CC-e)
        static XElement EventoNFe(XmlElement r)
        {
            const string s = "nfe/evento";
            if (!Raiz(r, "envEvento", NsNFe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [envEvento]");
            string idLote = T(r, "idLote") ?? "";
            var eventos = Util.Filhos(r, "evento", NsNFe);
            if (!Regex.IsMatch(idLote, "^[0-9]{1,15}$") || eventos.Length == 0 || eventos.Length > 20)
                return Rejeicao(s, "215", "Rejeição: Falha no schema XML [idLote/evento]");
            foreach (var ev in eventos)
            {
                var inf = Util.Filho(ev, "infEvento", NsNFe);
                if (inf == null || T(inf, "chNFe") == null || T(inf, "tpEvento") == null || T(inf, "nSeqEvento") == null
                    || !int.TryParse(T(inf, "nSeqEvento"), out _) || Util.Filho(inf, "detEvento", NsNFe) == null)
                    return Rejeicao(s, "215", "Rejeição: Falha no schema XML [infEvento]");
            }
            string cOrgao = T(Util.Filho(eventos[0], "infEvento", NsNFe), "cOrgao") ?? "43";
            var retornos = eventos.Select(ProcessarEventoNFe).ToList();
            return N("retEnvEvento", new XAttribute("versao", "1.00"), N("idLote", idLote), N("tpAmb", TpAmb),
                N("verAplic", VerAplic), N("cOrgao", cOrgao), N("cStat", "128"), N("xMotivo", "Lote de Evento Processado"), retornos);
        }

        static XElement ProcessarEventoNFe(XmlElement ev)
        {
            var inf = Util.Filho(ev, "infEvento", NsNFe);
            string id = inf.GetAttribute("Id"), chave = T(inf, "chNFe"), tp = T(inf, "tpEvento");
            int nSeq = int.Parse(T(inf, "nSeqEvento"));
            string cOrgao = T(inf, "cOrgao") ?? (chave.Length >= 2 ? chave.Substring(0, 2) : "43");
            string cnpj = (T(inf, "CNPJ") ?? T(inf, "CPF") ?? "").PadLeft(14, '0');
            var det = Util.Filho(inf, "detEvento", NsNFe);
            var ass = Assinatura.Conferir(ev, id);
            string xEvento = tp == "110111" ? "Cancelamento registrado" : tp == "110110" ? "Carta de Correção registrada" : null;
            DocumentoFiscal d = null;
            string cStat, xMotivo;
            if (!ass.Presente) (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [Signature ausente]");
            else if (!ass.Valida) (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado [" + ass.Erro + "]");
            else if (id != "ID" + tp + chave + nSeq.ToString("D2"))
                (cStat, xMotivo) = ("572", "Rejeição: Erro Atributo ID do evento não corresponde a concatenação dos campos (\"ID\" + tpEvento + chNFe + nSeqEvento)");
            else if (T(inf, "tpAmb") != TpAmb) (cStat, xMotivo) = ("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            else if (xEvento == null) (cStat, xMotivo) = ("491", "Rejeição: O tpEvento informado inválido");
            else if (!Util.ChaveBemFormada(chave) || !Util.DigitoConfere(chave)) (cStat, xMotivo) = ("236", "Rejeição: Chave de Acesso com dígito verificador inválido");
            else if (T(inf, "CNPJ") != null && !Util.CnpjValido(cnpj)) (cStat, xMotivo) = ("489", "Rejeição: CNPJ informado inválido (DV ou zeros)");
            else if (cnpj != chave.Substring(6, 14)) (cStat, xMotivo) = ("574", "Rejeição: O autor do evento diverge do emissor da NF-e");
            else if (Util.CnpjDoCertificado(ass.Certificado) is string cc && cc.Substring(0, 8) != cnpj.Substring(0, 8))
                (cStat, xMotivo) = ("213", "Rejeição: CNPJ-Base do autor difere do CNPJ-Base do Certificado Digital");
            else if (!E.NFe.TryGetValue(chave, out d)) (cStat, xMotivo) = ("494", "Rejeição: Chave de Acesso inexistente");
            else if (d.Eventos.Any(x => x.Id == id)) (cStat, xMotivo) = ("573", "Rejeição: Duplicidade de Evento");
            else if (tp == "110111" && d.Situacao == "cancelado")
                (cStat, xMotivo) = ("218", "Rejeição: NF-e já está cancelada na base de dados da SEFAZ [nProt:" + d.Eventos.Last(x => x.TpEvento == "110111").NProt + "]");
            else if (tp == "110111" && Util.Texto(det, NsNFe, "nProt") != d.NProt)
                (cStat, xMotivo) = ("222", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
            else if (tp == "110110" && d.Situacao != "autorizado") (cStat, xMotivo) = ("580", "Rejeição: O evento exige uma NF-e autorizada");
            else if (tp == "110110" && nSeq > 20) (cStat, xMotivo) = ("594", "Rejeição: O número de sequencia do evento informado é maior que o permitido");
            else if (tp == "110110" && d.Eventos.Where(x => x.TpEvento == "110110").Select(x => x.NSeq).DefaultIfEmpty(0).Max() >= nSeq)
                (cStat, xMotivo) = ("573", "Rejeição: Duplicidade de Evento [nSeqEvento deve ser maior que o último registrado]");
            else (cStat, xMotivo) = ("135", "Evento registrado e vinculado a NF-e");

            string dh = Programa.DataHora(Programa.Agora);
            string nProt = cStat == "135" ? E.NovoProtocolo(cOrgao) : null;
            var ret = N("retEvento", new XAttribute("versao", "1.00"),
                N("infEvento", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cOrgao", cOrgao), N("cStat", cStat), N("xMotivo", xMotivo),
                    N("chNFe", chave), N("tpEvento", tp), xEvento == null ? null : N("xEvento", xEvento), N("nSeqEvento", nSeq.ToString()),
                    N("dhRegEvento", dh), nProt == null ? null : N("nProt", nProt)));
            if (cStat == "135")
            {
                d.Eventos.Add(new EventoFiscal
                {
                    Id = id, TpEvento = tp, NSeq = nSeq, NProt = nProt, DhRegEvento = dh, Cnpj = cnpj,
                    XmlEvento = ev.OuterXml, XmlRetorno = ret.ToString(SaveOptions.DisableFormatting),
                });
                if (tp == "110111") d.Situacao = "cancelado";
            }
            return ret;
        }

        // ------------------------------------------------------------------ NF-e: inutilização
        static XElement Inutilizacao(XmlElement r)
        {
            const string s = "nfe/inutilizacao";
            if (!Raiz(r, "inutNFe", NsNFe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [inutNFe]");
            var inf = Util.Filho(r, "infInut", NsNFe);
            string id = inf?.GetAttribute("Id") ?? "", cUF = T(inf, "cUF") ?? "", ano = T(inf, "ano") ?? "",
                cnpj = T(inf, "CNPJ") ?? "", mod = T(inf, "mod") ?? "", serie = T(inf, "serie") ?? "",
                ini = T(inf, "nNFIni") ?? "", fim = T(inf, "nNFFin") ?? "";
            if (inf == null || !long.TryParse(ini, out long nIni) || !long.TryParse(fim, out long nFim)
                || !Regex.IsMatch(cUF, "^[0-9]{2}$") || !Regex.IsMatch(ano, "^[0-9]{2}$") || !Regex.IsMatch(cnpj, "^[0-9]{14}$")
                || !Regex.IsMatch(mod, "^[0-9]{2}$") || !Regex.IsMatch(serie, "^[0-9]{1,3}$"))
                return Rejeicao(s, "215", "Rejeição: Falha no schema XML [infInut]", Regex.IsMatch(cUF, "^[0-9]{2}$") ? cUF : "43");
            var ass = Assinatura.Conferir(r, id);
            string dh = Programa.DataHora(Programa.Agora);
            string cStat, xMotivo;
            if (!ass.Presente) (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [Signature ausente]");
            else if (!ass.Valida) (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado [" + ass.Erro + "]");
            else if (id != "ID" + cUF + ano + cnpj + mod + serie.PadLeft(3, '0') + ini.PadLeft(9, '0') + fim.PadLeft(9, '0'))
                (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [Id não corresponde aos campos de infInut]");
            else if (T(inf, "tpAmb") != TpAmb) (cStat, xMotivo) = ("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            else if (!Util.CnpjValido(cnpj)) (cStat, xMotivo) = ("489", "Rejeição: CNPJ informado inválido (DV ou zeros)");
            else if (Util.CnpjDoCertificado(ass.Certificado) is string cc && cc.Substring(0, 8) != cnpj.Substring(0, 8))
                (cStat, xMotivo) = ("213", "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");
            else if (nIni < 1 || nFim < nIni) (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [nNFIni maior que nNFFin]");
            else if (E.NFe.Values.Any(d => d.Cnpj == cnpj && d.Modelo == mod && MesmaSerie(d.Serie, serie)
                         && long.Parse(d.Numero) >= nIni && long.Parse(d.Numero) <= nFim))
                (cStat, xMotivo) = ("241", "Rejeição: Um número da faixa já foi utilizado");
            else if (E.Inutilizacoes.Any(i => i.Cnpj == cnpj && i.Modelo == mod && MesmaSerie(i.Serie, serie) && i.Inicio <= nFim && nIni <= i.Fim))
                (cStat, xMotivo) = ("256", "Rejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ");
            else (cStat, xMotivo) = ("102", "Inutilização de número homologado");

            string nProt = cStat == "102" ? E.NovoProtocolo(cUF) : null;
            var ret = N("retInutNFe", new XAttribute("versao", "4.00"),
                N("infInut", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    N("tpAmb", TpAmb), N("verAplic", VerAplic), N("cStat", cStat), N("xMotivo", xMotivo), N("cUF", cUF),
                    N("ano", ano), N("CNPJ", cnpj), N("mod", mod), N("serie", serie), N("nNFIni", ini), N("nNFFin", fim),
                    N("dhRecbto", dh), nProt == null ? null : N("nProt", nProt)));
            if (nProt != null)
                E.Inutilizacoes.Add(new Inutilizacao
                {
                    Cnpj = cnpj, Modelo = mod, Serie = serie, Ano = ano, Inicio = nIni, Fim = nFim, NProt = nProt, DhRecbto = dh,
                    XmlRetorno = ret.ToString(SaveOptions.DisableFormatting),
                });
            return ret;
        }

        // ------------------------------------------------------------------ CT-e OS (síncrono)
        static XElement CTeOS(XmlElement r)
        {
            const string s = "cte/os";
            if (!Raiz(r, "CTeOS", NsCTe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [CTeOS]");
            string versao = r.GetAttribute("versao");
            if (versao != "3.00" && versao != "4.00") return Rejeicao(s, "239", "Rejeição: Versão do arquivo XML não suportada [" + versao + "]");
            var inf = Util.Filho(r, "infCte", NsCTe);
            string id = inf?.GetAttribute("Id") ?? "";
            var ide = Util.Filho(inf, "ide", NsCTe);
            var emit = Util.Filho(inf, "emit", NsCTe);
            if (inf == null || ide == null || emit == null || !Regex.IsMatch(id, "^CTe[0-9]{44}$"))
                return Rejeicao(s, "215", "Rejeição: Falha no schema XML [infCte/Id]");
            string chave = id.Substring(3), cUF = chave.Substring(0, 2);
            string cnpjEmit = (TC(emit, "CNPJ") ?? "").PadLeft(14, '0');
            var ass = Assinatura.Conferir(r, id);
            DocumentoFiscal existente = null, mesmoNumero = null;
            string cStat, xMotivo;
            if (!ass.Presente) (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [Signature ausente]");
            else if (!ass.Valida) (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado [" + ass.Erro + "]");
            else if (!Util.DigitoConfere(chave)) (cStat, xMotivo) = ("253", "Rejeição: Digito Verificador da chave de acesso composta inválida");
            else if (ChaveDoDocumento(TC(ide, "cUF"), TC(ide, "dhEmi"), cnpjEmit, TC(ide, "mod"), TC(ide, "serie"), TC(ide, "nCT"),
                         TC(ide, "tpEmis"), TC(ide, "cCT"), TC(ide, "cDV")) != chave)
                (cStat, xMotivo) = ("502", "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            else if (chave.Substring(20, 2) != "67") (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [mod deve ser 67 no CT-e OS]");
            else if (TC(ide, "tpAmb") != TpAmb) (cStat, xMotivo) = ("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            else if (!Util.CnpjValido(cnpjEmit)) (cStat, xMotivo) = ("207", "Rejeição: CNPJ do emitente inválido");
            else if (Util.CnpjDoCertificado(ass.Certificado) is string cc && cc.Substring(0, 8) != cnpjEmit.Substring(0, 8))
                (cStat, xMotivo) = ("213", "Rejeição: CNPJ-Base do Emitente difere do CNPJ-Base do Certificado Digital");
            else if (E.CTe.TryGetValue(chave, out existente))
                (cStat, xMotivo) = ("204", "Rejeição: Duplicidade de CT-e [nProt:" + existente.NProt + "][dhAut:" + existente.DhRecbto + "]");
            else if ((mesmoNumero = E.CTe.Values.FirstOrDefault(d => d.Cnpj == cnpjEmit && d.Modelo == "67"
                         && d.Serie == chave.Substring(22, 3) && d.Numero == chave.Substring(25, 9))) != null)
                (cStat, xMotivo) = ("539", "Rejeição: Duplicidade de CT-e, com diferença na Chave de Acesso [chCTe:" + mesmoNumero.Chave + "]");
            else (cStat, xMotivo) = ("100", "Autorizado o uso do CT-e");

            string dh = Programa.DataHora(Programa.Agora);
            string nProt = cStat == "100" ? E.NovoProtocolo(cUF) : null;
            string digVal = ass.Valida ? ass.DigestValue : null;
            var prot = C("protCTe", new XAttribute("versao", versao),
                C("infProt", nProt == null ? null : new XAttribute("Id", "CTe" + nProt),
                    C("tpAmb", TpAmb), C("verAplic", VerAplic), C("chCTe", chave), C("dhRecbto", dh),
                    nProt == null ? null : C("nProt", nProt), digVal == null ? null : C("digVal", digVal),
                    C("cStat", cStat), C("xMotivo", xMotivo)));
            if (cStat == "100")
                E.CTe[chave] = new DocumentoFiscal
                {
                    Chave = chave, Modelo = "67", Cnpj = cnpjEmit, Serie = chave.Substring(22, 3), Numero = chave.Substring(25, 9),
                    Situacao = "autorizado", NProt = nProt, DhRecbto = dh, DigVal = digVal, XmlDocumento = r.OuterXml,
                    XmlProtocolo = prot.ToString(SaveOptions.DisableFormatting),
                };
            return C("retCTeOS", new XAttribute("versao", versao), C("tpAmb", TpAmb), C("cUF", cUF), C("verAplic", VerAplic),
                C("cStat", cStat), C("xMotivo", xMotivo), prot);
        }

        // ------------------------------------------------------------------ CT-e: consulta situação
        static XElement ConsultaCTe(XmlElement r)
        {
            const string s = "cte/consulta";
            if (!Raiz(r, "consSitCTe", NsCTe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [consSitCTe]");
            string chave = TC(r, "chCTe") ?? "";
            if (!Util.ChaveBemFormada(chave)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [chCTe]");
            string cUF = chave.Substring(0, 2);
            XElement resp(string cStat, string xMotivo, params object[] resto) =>
                C("retConsSitCTe", new XAttribute("versao", "3.00"), C("tpAmb", TpAmb), C("verAplic", VerAplic),
                    C("cStat", cStat), C("xMotivo", xMotivo), C("cUF", cUF), resto);
            if (TC(r, "tpAmb") != TpAmb) return resp("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            if (!Util.DigitoConfere(chave)) return resp("236", "Rejeição: Chave de Acesso com dígito verificador inválido");
            if (!E.CTe.TryGetValue(chave, out var d)) return resp("217", "Rejeição: CT-e não consta na base de dados da SEFAZ");
            var eventos = d.Eventos.Select(ev => C("procEventoCTe", new XAttribute("versao", "3.00"), Bruto(ev.XmlEvento), Bruto(ev.XmlRetorno)));
            if (d.Situacao == "cancelado")
                return resp("101", "Cancelamento de CT-e homologado", Bruto(d.XmlProtocolo), eventos);
            return resp("100", "Autorizado o uso do CT-e", Bruto(d.XmlProtocolo), eventos);
        }

        // ------------------------------------------------------------------ CT-e: eventos (cancelamento, desacordo)
        static XElement EventoCTe(XmlElement r)
        {
            const string s = "cte/evento";
            if (!Raiz(r, "eventoCTe", NsCTe)) return Rejeicao(s, "215", "Rejeição: Falha no schema XML [eventoCTe]");
            var inf = Util.Filho(r, "infEvento", NsCTe);
            string id = inf?.GetAttribute("Id") ?? "", chave = TC(inf, "chCTe") ?? "", tp = TC(inf, "tpEvento") ?? "";
            if (inf == null || !int.TryParse(TC(inf, "nSeqEvento"), out int nSeq) || Util.Filho(inf, "detEvento", NsCTe) == null)
                return Rejeicao(s, "215", "Rejeição: Falha no schema XML [infEvento]");
            string cOrgao = TC(inf, "cOrgao") ?? "43";
            string cnpj = (TC(inf, "CNPJ") ?? TC(inf, "CPF") ?? "").PadLeft(14, '0');
            var det = Util.Filho(inf, "detEvento", NsCTe);
            var ass = Assinatura.Conferir(r, id);
            string xEvento = tp == "110111" ? "Cancelamento registrado" : tp == "110112" ? "Encerramento registrado" : tp == "610110" ? "Prestação do Serviço em Desacordo registrada" : null;
            DocumentoFiscal d = null;
            bool doEmissor = tp == "110111" || tp == "110112";   // cancelamento e encerramento: só do emitente de um CT-e autorizado aqui
            E.EventosCTeExternos.TryGetValue(chave, out var externos);
            bool duplicado(string i) => (E.CTe.TryGetValue(chave, out var x) && x.Eventos.Any(v => v.Id == i)) || (externos?.Any(v => v.Id == i) ?? false);
            string cStat, xMotivo;
            if (!ass.Presente) (cStat, xMotivo) = ("215", "Rejeição: Falha no schema XML [Signature ausente]");
            else if (!ass.Valida) (cStat, xMotivo) = ("297", "Rejeição: Assinatura difere do calculado [" + ass.Erro + "]");
            else if (id != "ID" + tp + chave + nSeq.ToString("D3") && id != "ID" + tp + chave + nSeq.ToString("D2"))
                (cStat, xMotivo) = ("572", "Rejeição: Erro Atributo ID do evento não corresponde a concatenação dos campos (\"ID\" + tpEvento + chCTe + nSeqEvento)");
            else if (TC(inf, "tpAmb") != TpAmb) (cStat, xMotivo) = ("252", "Rejeição: Ambiente informado diverge do Ambiente de recebimento");
            else if (xEvento == null) (cStat, xMotivo) = ("491", "Rejeição: O tpEvento informado inválido");
            else if (!Util.ChaveBemFormada(chave) || !Util.DigitoConfere(chave))
                (cStat, xMotivo) = ("236", "Rejeição: Chave de Acesso com dígito verificador inválido");
            else if (chave.Substring(20, 2) != "57" && chave.Substring(20, 2) != "67")
                (cStat, xMotivo) = ("236", "Rejeição: Chave de Acesso inválida [modelo " + chave.Substring(20, 2) + " não é de CT-e]");
            else if (TC(inf, "CNPJ") != null && !Util.CnpjValido(cnpj)) (cStat, xMotivo) = ("489", "Rejeição: CNPJ informado inválido (DV ou zeros)");
            else if (Util.CnpjDoCertificado(ass.Certificado) is string cc && cc.Substring(0, 8) != cnpj.Substring(0, 8))
                (cStat, xMotivo) = ("213", "Rejeição: CNPJ-Base do autor difere do CNPJ-Base do Certificado Digital");
            else if (duplicado(id)) (cStat, xMotivo) = ("631", "Rejeição: Duplicidade de evento");
            else if (doEmissor && !E.CTe.TryGetValue(chave, out d)) (cStat, xMotivo) = ("217", "Rejeição: CT-e não consta na base de dados da SEFAZ");
            else if (doEmissor && cnpj != chave.Substring(6, 14)) (cStat, xMotivo) = ("574", "Rejeição: O autor do evento diverge do emissor do CT-e");
            else if (doEmissor && d.Situacao == "cancelado") (cStat, xMotivo) = ("218", "Rejeição: CT-e já está cancelado na base de dados da SEFAZ");
            else if (doEmissor && d.Situacao == "encerrado") (cStat, xMotivo) = ("219", "Rejeição: CT-e já está encerrado na base de dados da SEFAZ");
            else if (doEmissor && Util.Texto(Util.Descendente(det, tp == "110111" ? "evCancCTe" : "evEncCTe", NsCTe), NsCTe, "nProt") != d.NProt)
                (cStat, xMotivo) = ("222", "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
            else (cStat, xMotivo) = ("135", "Evento registrado e vinculado a CT-e");

            string dh = Programa.DataHora(Programa.Agora);
            string nProt = cStat == "135" ? E.NovoProtocolo(cOrgao) : null;
            var ret = C("retEventoCTe", new XAttribute("versao", r.GetAttribute("versao") is string v && v != "" ? v : "3.00"),
                C("infEvento", nProt == null ? null : new XAttribute("Id", "ID" + nProt),
                    C("tpAmb", TpAmb), C("verAplic", VerAplic), C("cOrgao", cOrgao), C("cStat", cStat), C("xMotivo", xMotivo),
                    C("chCTe", chave), C("tpEvento", tp), xEvento == null ? null : C("xEvento", xEvento), C("nSeqEvento", nSeq.ToString()),
                    C("dhRegEvento", dh), nProt == null ? null : C("nProt", nProt)));
            if (cStat == "135")
            {
                var evento = new EventoFiscal
                {
                    Id = id, TpEvento = tp, NSeq = nSeq, NProt = nProt, DhRegEvento = dh, Cnpj = cnpj,
                    XmlEvento = r.OuterXml, XmlRetorno = ret.ToString(SaveOptions.DisableFormatting),
                };
                if (E.CTe.TryGetValue(chave, out d))
                {
                    d.Eventos.Add(evento);
                    if (doEmissor) d.Situacao = tp == "110111" ? "cancelado" : "encerrado";
                }
                else
                {
                    if (externos == null) E.EventosCTeExternos[chave] = externos = new List<EventoFiscal>();
                    externos.Add(evento);
                }
            }
            return ret;
        }
    }
}
