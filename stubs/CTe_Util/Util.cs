// Stand-in da biblioteca CTe_Util (componente fiscal de terceiros para o CT-e OS, modelo 67, leiaute 3.00):
// classe Util com só os membros que o programa 001 chama. Os construtores montam os grupos XML do CT-e OS
// a partir dos argumentos; a chave leva o dígito módulo 11; as transmissões assinam (XML-DSig) e enviam a
// mensagem ao SEFAZ stand-in (appSetting SefazUrl) e preenchem os argumentos ref/out com a resposta.
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace CTe_Util
{
    public class Util
    {
        public Util() { }

        const string NsCTe = "http://www.portalfiscal.inf.br/cte";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        #region Apoio
        static string T(string nome, string v) => "<" + nome + ">" + Assinatura.Esc(v) + "</" + nome + ">";
        static string E(string nome, string v) => string.IsNullOrWhiteSpace(v) ? "" : T(nome, v);
        static string N(double v, int casas = 2) => v.ToString("F" + casas, Inv);
        static string EN(string nome, double v, int casas = 2) => v == 0 ? "" : T(nome, N(v, casas));
        static string G(string nome, string conteudo) => string.IsNullOrEmpty(conteudo) ? "" : "<" + nome + ">" + conteudo + "</" + nome + ">";
        static string Digitos(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

        /// <summary>Data/hora no formato UTC do leiaute (AAAA-MM-DDThh:mm:ssTZD); aceita também dd/mm/aaaa hh:mm:ss.</summary>
        static string DataHora(string v)
        {
            v = (v ?? "").Trim();
            if (v.Length == 0 || v.Contains("T")) return v;
            return DateTime.TryParse(v, new CultureInfo("pt-BR"), DateTimeStyles.None, out var d)
                ? d.ToString("yyyy-MM-dd'T'HH:mm:ss", Inv) + "-03:00" : v;
        }

        static string Url(string servico) => Assinatura.Url("SefazUrl", "http://127.0.0.1:18080/sefaz/", servico);

        static string Agora() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", Inv);

        static int Mod11(string numeros)
        {
            int soma = 0, peso = 2;
            for (int i = numeros.Length - 1; i >= 0; i--)
            {
                soma += (numeros[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
        #endregion

        #region Chave, certificado e QR Code
        /// <summary>Chave de 44 dígitos: cUF, AAMM, CNPJ, mod, série, nCT, tpEmis, cCT (8) e cDV (módulo 11).
        /// out pcCT = código numérico (8 dígitos) usado, out pcDV = dígito, out chave. Devolve 0 quando certo.</summary>
        public int CriaChaveCTeNovo(string cUF, string ano, string mes, string cnpj, string modelo, string serie, string numero,
            string tpEmis, string codigoNumerico, out string msgErro, out string pcCT, out string pcDV, out string chave)
        {
            msgErro = pcCT = pcDV = chave = "";
            string a = Digitos(ano), cct = Digitos(codigoNumerico);
            if (cct.Length == 0) cct = new Random().Next(1, 99999999).ToString();
            var partes = new[]
            {
                ("cUF", Digitos(cUF), 2), ("ano", a.Length > 2 ? a.Substring(a.Length - 2) : a, 2), ("mês", Digitos(mes), 2),
                ("CNPJ", Digitos(cnpj), 14), ("modelo", Digitos(modelo), 2), ("série", Digitos(serie), 3),
                ("número", Digitos(numero), 9), ("tpEmis", Digitos(tpEmis), 1), ("código numérico", cct.Length > 8 ? cct.Substring(cct.Length - 8) : cct, 8),
            };
            var erros = partes.Where(p => p.Item2.Length == 0 || p.Item2.Length > p.Item3).Select(p => p.Item1).ToList();
            if (erros.Count > 0)
            {
                msgErro = "Dados inválidos para a chave do CT-e: " + string.Join(", ", erros);
                return 1;
            }
            string semDv = string.Concat(partes.Select(p => p.Item2.PadLeft(p.Item3, '0')));
            int dv = Mod11(semDv);
            pcCT = semDv.Substring(35, 8);
            pcDV = dv.ToString();
            chave = semDv + dv;
            return 0;
        }

        /// <summary>Dados do certificado do repositório "My" do usuário.</summary>
        public void PegaDadosCertificado(ref string nomeCertificado, out string subject, out string titular, out string cnpj,
            out string numeroSerie, out string emissor, out string validoDe, out string validoAte)
        {
            subject = titular = cnpj = numeroSerie = emissor = validoDe = validoAte = "";
            X509Certificate2 c;
            try { c = Assinatura.Certificado(nomeCertificado); } catch { c = null; }
            if (c == null) return;
            string cn = c.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            int p = cn.LastIndexOf(':');
            nomeCertificado = cn;
            subject = c.Subject;
            titular = p >= 0 ? cn.Substring(0, p) : cn;
            cnpj = p >= 0 ? cn.Substring(p + 1) : "";
            numeroSerie = c.SerialNumber;
            emissor = c.Issuer;
            validoDe = c.NotBefore.ToString("dd/MM/yyyy HH:mm:ss");
            validoAte = c.NotAfter.ToString("dd/MM/yyyy HH:mm:ss");
        }

        /// <summary>Grupo infCTeSupl com o texto do QR Code (URL?chCTe=...&amp;tpAmb=...); ref conteudoQrCode = esse texto.</summary>
        public string infCTeSupl(string urlQrCode, string chave, int tpAmb, string nomeCertificado, ref string conteudoQrCode, ref int qrId, ref string msgErro)
        {
            conteudoQrCode = urlQrCode.Trim() + "?chCTe=" + chave + "&tpAmb=" + tpAmb;
            qrId = 0;
            msgErro = "";
            return "<infCTeSupl>" + T("qrCodCTe", conteudoQrCode) + "</infCTeSupl>";
        }
        #endregion

        #region Construtores do leiaute CT-e OS 3.00
        public string ideCTeOS(int cUF, int cCT, string CFOP, string natOp, int mod, int serie, int nCT, string dhEmi, int tpImp,
            int tpEmis, int cDV, int tpAmb, int tpCTe, int procEmi, string verProc, string cMunEnv, string xMunEnv, string UFEnv,
            string modal, int tpServ, int indIEToma, string cMunIni, string xMunIni, string UFIni, string cMunFim, string xMunFim,
            string UFFim, string infPercurso, string dhCont, string xJust)
        {
            return "<ide>" + T("cUF", cUF.ToString("00")) + T("cCT", cCT.ToString("00000000")) + T("CFOP", CFOP) + T("natOp", natOp)
                + T("mod", mod.ToString()) + T("serie", serie.ToString()) + T("nCT", nCT.ToString()) + T("dhEmi", DataHora(dhEmi))
                + T("tpImp", tpImp.ToString()) + T("tpEmis", tpEmis.ToString()) + T("cDV", cDV.ToString()) + T("tpAmb", tpAmb.ToString())
                + T("tpCTe", tpCTe.ToString()) + T("procEmi", procEmi.ToString()) + T("verProc", verProc) + T("cMunEnv", cMunEnv)
                + T("xMunEnv", xMunEnv) + T("UFEnv", UFEnv) + T("modal", (modal ?? "").Trim().PadLeft(2, '0')) + T("tpServ", tpServ.ToString())
                + T("indIEToma", indIEToma.ToString()) + E("cMunIni", cMunIni) + E("xMunIni", xMunIni) + E("UFIni", UFIni)
                + E("cMunFim", cMunFim) + E("xMunFim", xMunFim) + E("UFFim", UFFim) + (infPercurso ?? "")
                + E("dhCont", DataHora(dhCont)) + E("xJust", xJust) + "</ide>";
        }

        public string infPercurso(string UFPer) => "<infPercurso>" + T("UFPer", UFPer) + "</infPercurso>";

        public string emitente300(string CNPJ, string IE, string IEST, string xNome, string xFant, string xLgr, string nro, string xCpl,
            string xBairro, string cMun, string xMun, string CEP, string UF, string fone)
        {
            return "<emit>" + T("CNPJ", Digitos(CNPJ)) + T("IE", IE) + E("IEST", IEST) + T("xNome", xNome) + E("xFant", xFant)
                + "<enderEmit>" + T("xLgr", xLgr) + T("nro", nro) + E("xCpl", xCpl) + T("xBairro", xBairro) + T("cMun", cMun)
                + T("xMun", xMun) + E("CEP", Digitos(CEP)) + T("UF", UF) + E("fone", Digitos(fone)) + "</enderEmit></emit>";
        }

        public string tomadorCTeOS(string CNPJ, string CPF, string IE, string xNome, string xFant, string fone, string xLgr, string nro,
            string xCpl, string xBairro, string cMun, string xMun, string CEP, string UF, string cPais, string xPais, string email)
        {
            string doc = Digitos(CNPJ).Length > 0 ? T("CNPJ", Digitos(CNPJ)) : T("CPF", Digitos(CPF));
            return "<toma>" + doc + E("IE", IE) + T("xNome", xNome) + E("xFant", xFant) + E("fone", Digitos(fone))
                + "<enderToma>" + T("xLgr", xLgr) + T("nro", nro) + E("xCpl", xCpl) + T("xBairro", xBairro) + T("cMun", cMun)
                + T("xMun", xMun) + E("CEP", Digitos(CEP)) + T("UF", UF) + E("cPais", cPais) + E("xPais", xPais) + "</enderToma>"
                + E("email", email) + "</toma>";
        }

        public string obsCont(string xCampo, string xTexto) =>
            string.IsNullOrWhiteSpace(xTexto) ? "" : "<ObsCont xCampo=\"" + Assinatura.Esc(xCampo) + "\">" + T("xTexto", xTexto) + "</ObsCont>";

        public string obsFisco(string xCampo, string xTexto) =>
            string.IsNullOrWhiteSpace(xTexto) ? "" : "<ObsFisco xCampo=\"" + Assinatura.Esc(xCampo) + "\">" + T("xTexto", xTexto) + "</ObsFisco>";

        /// <summary>Grupo compl; fluxo e Entrega chegam como fragmentos XML prontos.</summary>
        public string compl(string xCaracAd, string xCaracSer, string xEmi, string fluxo, string entrega, string origCalc,
            string destCalc, string xObs, string obsCont, string obsFisco)
        {
            return G("compl", E("xCaracAd", xCaracAd) + E("xCaracSer", xCaracSer) + E("xEmi", xEmi) + (fluxo ?? "") + (entrega ?? "")
                + E("origCalc", origCalc) + E("destCalc", destCalc) + E("xObs", xObs) + (obsCont ?? "") + (obsFisco ?? ""));
        }

        public string vPrest(double vTPrest, double vRec, string comp) =>
            "<vPrest>" + T("vTPrest", N(vTPrest)) + T("vRec", N(vRec)) + (comp ?? "") + "</vPrest>";

        public string ICMSUFFim(double vBCUFFim, double pFCPUFFim, double pICMSUFFim, double pICMSInter, double pICMSInterPart,
            double vFCPUFFim, double vICMSUFFim, double vICMSUFIni)
        {
            return "<ICMSUFFim>" + T("vBCUFFim", N(vBCUFFim)) + T("pFCPUFFim", N(pFCPUFFim)) + T("pICMSUFFim", N(pICMSUFFim))
                + T("pICMSInter", N(pICMSInter)) + T("pICMSInterPart", N(pICMSInterPart)) + T("vFCPUFFim", N(vFCPUFFim))
                + T("vICMSUFFim", N(vICMSUFFim)) + T("vICMSUFIni", N(vICMSUFIni)) + "</ICMSUFFim>";
        }

        public string InfTribFed(double vPIS, double vCOFINS, double vIR, double vINSS, double vCSLL) =>
            G("infTribFed", EN("vPIS", vPIS) + EN("vCOFINS", vCOFINS) + EN("vIR", vIR) + EN("vINSS", vINSS) + EN("vCSLL", vCSLL));

        // Grupo imp: ICMS (o grupo ICMSOutraUF, quando vier, substitui o do CST), vTotTrib, ICMSUFFim, infTribFed.
        static string Imp(string icms, string icmsOutraUF, double vTotTrib, string icmsUFFim, string infTribFed) =>
            "<imp><ICMS>" + (string.IsNullOrEmpty(icmsOutraUF) ? icms : icmsOutraUF) + "</ICMS>" + EN("vTotTrib", vTotTrib)
            + (icmsUFFim ?? "") + (infTribFed ?? "") + "</imp>";

        public string ImpICMS00CTeOS(string CST, double vBC, double pICMS, double vICMS, double vTotTrib, string icmsOutraUF,
            string icmsUFFim, string infTribFed) =>
            Imp("<ICMS00>" + T("CST", CST) + T("vBC", N(vBC)) + T("pICMS", N(pICMS)) + T("vICMS", N(vICMS)) + "</ICMS00>",
                icmsOutraUF, vTotTrib, icmsUFFim, infTribFed);

        public string ImpICMS45CTeOS(string CST, double vTotTrib, string icmsOutraUF, string icmsUFFim, string infTribFed) =>
            Imp("<ICMS45>" + T("CST", CST) + "</ICMS45>", icmsOutraUF, vTotTrib, icmsUFFim, infTribFed);

        public string ImpICMS60CTeOS(string CST, double vBCSTRet, double pICMSSTRet, double vICMSSTRet, double vCred, double vTotTrib,
            string icmsOutraUF, string icmsUFFim, string infTribFed) =>
            Imp("<ICMS60>" + T("CST", CST) + T("vBCSTRet", N(vBCSTRet)) + T("vICMSSTRet", N(vICMSSTRet)) + T("pICMSSTRet", N(pICMSSTRet))
                + EN("vCred", vCred) + "</ICMS60>", icmsOutraUF, vTotTrib, icmsUFFim, infTribFed);

        public string ImpICMS90CTeOS(string CST, double pRedBC, double vBC, double pICMS, double vICMS, double vCred, double vTotTrib,
            string icmsOutraUF, string icmsUFFim, string infTribFed) =>
            Imp("<ICMS90>" + T("CST", CST) + EN("pRedBC", pRedBC) + T("vBC", N(vBC)) + T("pICMS", N(pICMS)) + T("vICMS", N(vICMS))
                + EN("vCred", vCred) + "</ICMS90>", icmsOutraUF, vTotTrib, icmsUFFim, infTribFed);

        public string ImpICMSSNCTeOS(double vTotTrib, string icmsOutraUF, string icmsUFFim, string infTribFed) =>
            Imp("<ICMSSN>" + T("CST", "90") + T("indSN", "1") + "</ICMSSN>", icmsOutraUF, vTotTrib, icmsUFFim, infTribFed);

        public string infQ(string cUnid, string tpMed, double qCarga) =>
            "<infQ>" + E("cUnid", cUnid) + E("tpMed", tpMed) + T("qCarga", N(qCarga, 4)) + "</infQ>";

        public string infCarga300(double vCarga, string proPred, string xOutCat, string infQ, double vCargaAverb) =>
            "<infCarga>" + EN("vCarga", vCarga) + T("proPred", proPred) + E("xOutCat", xOutCat) + (infQ ?? "")
            + EN("vCargaAverb", vCargaAverb) + "</infCarga>";

        /// <summary>Documento NF-e referenciado; o 4º argumento (unidades de carga/transporte) entra como fragmento.</summary>
        public string infNFe_2G(string chave, string PIN, DateTime dPrev, string unidades) =>
            "<infNFe>" + T("chave", Digitos(chave)) + E("PIN", PIN) + (dPrev == DateTime.MinValue ? "" : T("dPrev", dPrev.ToString("yyyy-MM-dd", Inv)))
            + (unidades ?? "") + "</infNFe>";

        public string seg(int respSeg, string xSeg, string nApol, string nAver, double vCarga) =>
            "<seg>" + T("respSeg", respSeg.ToString()) + E("xSeg", xSeg) + E("nApol", nApol) + E("nAver", nAver) + EN("vCarga", vCarga) + "</seg>";

        /// <summary>Modal rodoviário do CT-e (1º argumento: versão do modal).</summary>
        public string rod300(string versaoModal, string RNTRC, string occ) => "<rodo>" + T("RNTRC", RNTRC) + (occ ?? "") + "</rodo>";

        public string dup(string nDup, DateTime dVenc, double vDup) =>
            "<dup>" + E("nDup", nDup) + T("dVenc", dVenc.ToString("yyyy-MM-dd", Inv)) + T("vDup", N(vDup)) + "</dup>";

        public string cobr(string nFat, double vOrig, double vDesc, double vLiq, string dups)
        {
            string fat = string.IsNullOrWhiteSpace(nFat) && vOrig == 0 && vLiq == 0 ? ""
                : "<fat>" + E("nFat", nFat) + T("vOrig", N(vOrig)) + T("vDesc", N(vDesc)) + T("vLiq", N(vLiq)) + "</fat>";
            return G("cobr", fat + (dups ?? ""));
        }

        public string infServico(string xDescServ, string qCarga) =>
            "<infServico>" + T("xDescServ", xDescServ) + (string.IsNullOrWhiteSpace(qCarga) ? "" : "<infQ>" + T("qCarga", qCarga) + "</infQ>") + "</infServico>";

        public string segCTeOS(string respSeg, string xSeg, string nApol) =>
            "<seg>" + T("respSeg", respSeg) + E("xSeg", xSeg) + E("nApol", nApol) + "</seg>";

        public string infFretamento(string tpFretamento, string dhViagem) =>
            "<infFretamento>" + T("tpFretamento", tpFretamento) + (tpFretamento == "1" ? E("dhViagem", DataHora(dhViagem)) : "") + "</infFretamento>";

        /// <summary>Modal rodoviário do CT-e OS: TAF ou NroRegEstadual, veículo (fragmento) e infFretamento.</summary>
        public string rodOS_2018002(string versaoModal, string TAF, string NroRegEstadual, string veic, string infFretamento) =>
            "<rodoOS>" + (string.IsNullOrWhiteSpace(TAF) ? E("NroRegEstadual", NroRegEstadual) : T("TAF", TAF)) + (veic ?? "")
            + (infFretamento ?? "") + "</rodoOS>";

        /// <summary>Grupo infCTeNorm: infServico, documentos referenciados, seg, infModal (rodoOS), cobr.</summary>
        public string infCTeOSNormNT201702(string infServico, string infDocRef, string seg, string rodoOS, string infVeic,
            string infEntrega, string cobr)
        {
            return "<infCTeNorm>" + (infServico ?? "") + (infDocRef ?? "") + (seg ?? "")
                + "<infModal versaoModal=\"3.00\">" + (rodoOS ?? "") + "</infModal>" + (infVeic ?? "") + (infEntrega ?? "")
                + (cobr ?? "") + "</infCTeNorm>";
        }

        public string infRespTec(string CNPJ, string xContato, string email, string fone, string idCSRT, string hashCSRT) =>
            "<infRespTec>" + T("CNPJ", Digitos(CNPJ)) + T("xContato", xContato) + T("email", email) + T("fone", Digitos(fone))
            + E("idCSRT", idCSRT) + E("hashCSRT", hashCSRT) + "</infRespTec>";

        /// <summary>Documento CT-e OS (não assinado); tomador "0" ou vazio = sem grupo toma.</summary>
        public string CTeOS_v3a(string versao, string chave, string ide, string compl, string emit, string toma, string vPrest,
            string imp, string infCTeNorm, string autXML, string infRespTec, string infCTeSupl)
        {
            if (toma == "0") toma = "";
            return "<CTeOS xmlns=\"" + NsCTe + "\" versao=\"" + versao + "\"><infCte Id=\"CTe" + chave + "\" versao=\"" + versao + "\">"
                + ide + compl + emit + toma + vPrest + imp + infCTeNorm + autXML + infRespTec + "</infCte>" + infCTeSupl + "</CTeOS>";
        }
        #endregion

        #region Web services
        static string Proc(string raiz, string versao, XmlNode documento, XmlNode resposta) =>
            "<" + raiz + " xmlns=\"" + NsCTe + "\" versao=\"" + versao + "\">" + documento.OuterXml + resposta.OuterXml + "</" + raiz + ">";

        /// <summary>Assina o CT-e OS (infCte), envia a cte/os (síncrono) e lê o retCTeOS. Devolve o cteOSProc quando cStat = 100.</summary>
        public string EnviaCTeOS(string siglaWS, string versao, string nomeCertificado, string xml, ref string erro, ref string xMotivo,
            ref int cStat, ref string reciboRetorno, ref string xmlRetorno, ref string protocolo, ref string dhRecbto,
            string proxy, string usuario, string senha, string licenca)
        {
            erro = xMotivo = reciboRetorno = protocolo = dhRecbto = "";
            cStat = 0;
            xmlRetorno = xml ?? "";
            try
            {
                var doc = Assinatura.Ler(xml);
                var cert = Assinatura.Certificado(nomeCertificado);
                if (cert == null) throw new Exception("Certificado digital não encontrado: " + nomeCertificado);
                Assinatura.Assinar(Assinatura.Elemento(doc, "infCte"), doc.DocumentElement, cert);
                xmlRetorno = doc.DocumentElement.OuterXml;
                var ret = Assinatura.Ler(Assinatura.Enviar(Url("cte/os"), xmlRetorno, proxy, usuario, senha));
                var prot = Assinatura.Elemento(ret, "protCTe");
                var inf = prot != null ? prot : ret.DocumentElement;
                int.TryParse(Assinatura.Valor(inf, "cStat"), out cStat);
                xMotivo = Assinatura.Valor(inf, "xMotivo");
                protocolo = Assinatura.Valor(inf, "nProt");
                dhRecbto = Assinatura.Valor(inf, "dhRecbto");
                reciboRetorno = protocolo.Length > 0 ? protocolo : Assinatura.Valor(ret, "cStat") + " " + Assinatura.Valor(ret, "xMotivo");
                return cStat == 100 ? Proc("cteOSProc", doc.DocumentElement.GetAttribute("versao"), doc.DocumentElement, prot) : "";
            }
            catch (Exception e)
            {
                erro = e.Message;
                xMotivo = "Falha no envio do CT-e OS: " + e.Message;
                return "";
            }
        }

        /// <summary>Consulta a situação do CT-e cuja chave está no XML assinado (ref 4). Devolve o cStat;
        /// em 100: out xmlRetorno = cteOSProc, out nProt, out dhRecbto.</summary>
        public int BuscaCTe(string siglaWS, int tpAmb, string siglaUF, ref string xmlAssinado, ref string recibo, out string xmlRetorno,
            out string nProt, out string dhRecbto, string nomeCertificado, string versao, out string erro, out string erroFornecedor,
            out string rejeicao, string proxy, string usuario, string senha, string licenca)
        {
            xmlRetorno = nProt = dhRecbto = erro = erroFornecedor = rejeicao = "";
            try
            {
                var doc = Assinatura.Ler(xmlAssinado);
                string chave = Assinatura.Elemento(doc, "infCte")?.GetAttribute("Id").Replace("CTe", "") ?? "";
                if (chave.Length != 44) throw new Exception("Chave do CT-e não encontrada no XML assinado");
                string cons = "<consSitCTe xmlns=\"" + NsCTe + "\" versao=\"" + versao + "\">" + T("tpAmb", tpAmb.ToString())
                    + T("xServ", "CONSULTAR") + T("chCTe", chave) + "</consSitCTe>";
                var ret = Assinatura.Ler(Assinatura.Enviar(Url("cte/consulta"), cons, proxy, usuario, senha));
                int.TryParse(Assinatura.Valor(ret.DocumentElement, "cStat"), out int cStat);
                string xMotivo = Assinatura.Valor(ret.DocumentElement, "xMotivo");
                var prot = Assinatura.Elemento(ret, "protCTe");
                erroFornecedor = xMotivo;
                rejeicao = cStat + " - " + xMotivo;
                if (prot != null)
                {
                    nProt = Assinatura.Valor(prot, "nProt");
                    dhRecbto = Assinatura.Valor(prot, "dhRecbto");
                }
                if (cStat == 100 && prot != null)
                    xmlRetorno = Proc("cteOSProc", doc.DocumentElement.GetAttribute("versao"), doc.DocumentElement, prot);
                return cStat;
            }
            catch (Exception e)
            {
                erro = e.Message;
                erroFornecedor = "Falha na consulta do CT-e: " + e.Message;
                rejeicao = "Falha na consulta do CT-e";
                return 0;
            }
        }

        /// <summary>Evento de cancelamento (110111) assinado, enviado a cte/evento. out cStat (135 = registrado);
        /// devolve o procEventoCTe quando registrado. out nProtEvento / dhRegEvento do retorno.</summary>
        public string CancelaCTEvento(string siglaWS, int tpAmb, string nomeCertificado, string versao, out string xmlEvento,
            out string xmlRetorno, out int cStat, out string erro, string chave, string nProt, string xJust, string cnpjAutor,
            out string nProtEvento, out string dhRegEvento, string proxy, string usuario, string senha, string licenca)
        {
            xmlEvento = xmlRetorno = "";
            return Evento("110111", "Cancelamento", "evCancCTe", T("nProt", nProt) + T("xJust", xJust), tpAmb, nomeCertificado, versao,
                chave, cnpjAutor, ref xmlEvento, ref xmlRetorno, out cStat, out erro, out nProtEvento, out dhRegEvento, proxy, usuario, senha);
        }

        /// <summary>Evento de encerramento (110112) do CT-e autorizado: protocolo, data (AAAA-MM-DD) e UF/município (IBGE)
        /// do descarregamento. Como o cancelamento: out cStat 135 = registrado e devolve o procEventoCTe.</summary>
        public string EncerraCTEvento(string siglaWS, int tpAmb, string nomeCertificado, string versao, string chave, string nProt,
            string dtEnc, string cUF, string cMun, out int cStat, out string nProtEvento, out string dhRegEvento,
            string proxy, string usuario, string senha, string licenca)
        {
            string xmlEvento = "", xmlRetorno = "";
            return Evento("110112", "Encerramento", "evEncCTe", T("nProt", nProt) + T("dtEnc", dtEnc) + T("cUF", cUF) + T("cMun", cMun),
                tpAmb, nomeCertificado, versao, chave, "", ref xmlEvento, ref xmlRetorno, out cStat, out _, out nProtEvento, out dhRegEvento,
                proxy, usuario, senha);
        }

        static string Evento(string tpEvento, string descEvento, string grupo, string campos, int tpAmb, string nomeCertificado,
            string versao, string chave, string cnpjAutor, ref string xmlEvento, ref string xmlRetorno, out int cStat, out string erro,
            out string nProtEvento, out string dhRegEvento, string proxy, string usuario, string senha)
        {
            erro = nProtEvento = dhRegEvento = "";
            cStat = 0;
            try
            {
                chave = Digitos(chave);
                if (chave.Length != 44) throw new Exception("Chave do CT-e inválida: " + chave);
                string cnpj = Digitos(cnpjAutor).Length > 0 ? Digitos(cnpjAutor) : chave.Substring(6, 14);
                string evento = "<eventoCTe xmlns=\"" + NsCTe + "\" versao=\"" + versao + "\"><infEvento Id=\"ID" + tpEvento + chave + "001\">"
                    + T("cOrgao", chave.Substring(0, 2)) + T("tpAmb", tpAmb.ToString()) + T("CNPJ", cnpj) + T("chCTe", chave)
                    + T("dhEvento", Agora()) + T("tpEvento", tpEvento) + T("nSeqEvento", "1")
                    + "<detEvento versaoEvento=\"" + versao + "\"><" + grupo + ">" + T("descEvento", descEvento) + campos
                    + "</" + grupo + "></detEvento></infEvento></eventoCTe>";
                var doc = Assinatura.Ler(evento);
                var cert = Assinatura.Certificado(nomeCertificado);
                if (cert == null) throw new Exception("Certificado digital não encontrado: " + nomeCertificado);
                Assinatura.Assinar(Assinatura.Elemento(doc, "infEvento"), doc.DocumentElement, cert);
                xmlEvento = doc.DocumentElement.OuterXml;
                xmlRetorno = Assinatura.Enviar(Url("cte/evento"), xmlEvento, proxy, usuario, senha);
                var ret = Assinatura.Ler(xmlRetorno);
                int.TryParse(Assinatura.Valor(ret.DocumentElement, "cStat"), out cStat);
                erro = cStat + " - " + Assinatura.Valor(ret.DocumentElement, "xMotivo");
                nProtEvento = Assinatura.Valor(ret.DocumentElement, "nProt");
                dhRegEvento = Assinatura.Valor(ret.DocumentElement, "dhRegEvento");
                return cStat == 135 ? Proc("procEventoCTe", versao, doc.DocumentElement, ret.DocumentElement) : "";
            }
            catch (Exception e)
            {
                erro = "Falha no " + descEvento.ToLower() + " do CT-e: " + e.Message;
                return "";
            }
        }
        #endregion
    }
}
